/*
 * Appends diagnostic entries, one JSON object per line, to the launcher's diagnostics file in the
 * data folder. A static lock keeps writes from several threads apart, and I/O or serialization
 * failures are swallowed so the caller carries on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MarketRevisor.Launcher
{
    internal static class LauncherDiagnostics
    {
        private static readonly object Sync = new object();
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        // One JSON line per entry, beside launcher.log, where the agent reads them.
        internal static void Record(string level, string area, string state, string code, Exception error = null)
        {
            // Time is UTC in round-trip ("o") form. The two error fields appear only when an
            // exception is passed, for example errorType "System.IO.FileNotFoundException".
            var entry = new Dictionary<string, object> {
                { "time", DateTime.UtcNow.ToString("o") }, { "level", level }, { "area", area },
                { "state", state }, { "code", code }
            };
            if (error != null)
            {
                entry["errorType"] = error.GetType().FullName;
                entry["errorMessage"] = error.Message;
            }
            try
            {
                lock (Sync)
                {
                    // Creating the folder first lets the first entry succeed on a profile where
                    // the data folder does not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(LauncherPaths.DiagnosticsPath));
                    File.AppendAllText(LauncherPaths.DiagnosticsPath, Json.Serialize(entry) + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
