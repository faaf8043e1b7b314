/*
 * Appends plain-text lines to one log file: local time with milliseconds, then INFO or ERROR, then
 * the message. Writes are serialized by a lock and failures are swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace MarketRevisor.Launcher
{
    internal sealed class LauncherLogger
    {
        /// <summary>
        /// The lock belongs to the instance, so two loggers on the same path do not share it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly string _path;

        internal LauncherLogger(string path) { _path = path; }

        internal void Info(string message) { Write("INFO", message); }

        internal void Error(string message) { Write("ERROR", message); }

        private void Write(string level, string message)
        {
            try
            {
                lock (_sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level
                        + " " + message + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
