/*
 * Runs a per-user command channel over a named pipe. Start launches a thread whose Listen loop
 * creates a server instance, waits for a client, hands the connection to a pool-thread Serve, and
 * then opens the next instance. Serve reads one UTF-8 line, passes it to the handler given at
 * construction and writes back its answer, or "ERROR" when the handler throws. The static Send is
 * the client side: it delivers a command, or only probes whether a launcher listens. Dispose sets
 * the flag the loop checks and disposes the last instance created.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace MarketRevisor.Launcher
{
    internal sealed class LauncherIpc : IDisposable
    {
        private const int ConnectTimeoutMs = 1000;
        /// <summary>
        /// Written without a BOM, so the peer's ReadLine sees the command as its first characters.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly Func<string, string> _handler;
        private readonly LauncherLogger _logger;
        private NamedPipeServerStream _listener;
        private volatile bool _disposed;

        internal LauncherIpc(Func<string, string> handler, LauncherLogger logger)
        {
            _handler = handler;
            _logger = logger;
        }

        internal void Start()
        {
            // This is a background thread, so a Listen still waiting for a client does not keep
            // the process alive.
            new Thread(Listen) { IsBackground = true, Name = "LauncherIpc" }.Start();
        }

        // Sends one command line and returns the answer line; null when no launcher of this user answers.
        // A null command only checks that a launcher listens.
        internal static string Send(string command)
        {
            try
            {
                using (var stream = new NamedPipeClientStream(".", LauncherPaths.LauncherPipeName, PipeDirection.InOut))
                {
                    stream.Connect(ConnectTimeoutMs);
                    // The server's account is checked before anything is written. A pipe of this
                    // name served by another account gets no command and is treated as if no
                    // launcher ran.
                    if (!PipePeerIdentity.IsCurrentUser(stream)) return null;
                    // Probe mode: the connection is made and the server verified, and the empty
                    // string tells the caller a launcher listens.
                    if (command == null) return String.Empty;
                    var writer = new StreamWriter(stream, Utf8);
                    writer.WriteLine(command);
                    writer.Flush();
                    return new StreamReader(stream, Utf8).ReadLine();
                }
            }
            catch (Exception) { return null; }
        }

        private void Listen()
        {
            while (!_disposed)
            {
                NamedPipeServerStream server = null;
                try
                {
                    // The maximum instance count lets a new instance be created while earlier
                    // connections are still being served.
                    server = new NamedPipeServerStream(LauncherPaths.LauncherPipeName, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    _listener = server;
                    server.WaitForConnection();
                    var connection = server;
                    // Clearing server hands ownership of the connection to Serve, so the finally
                    // below does not dispose a stream that is still in use.
                    server = null;
                    ThreadPool.QueueUserWorkItem(delegate { Serve(connection); });
                }
                catch (Exception error)
                {
                    // Failures after Dispose are expected from the disposed instance and are not
                    // logged; the loop then sees _disposed and ends.
                    if (!_disposed) _logger.Error("Ошибка канала Launcher: " + error.Message);
                }
                finally { if (server != null) server.Dispose(); }
            }
        }

        private void Serve(NamedPipeServerStream connection)
        {
            using (connection)
            {
                try
                {
                    var command = new StreamReader(connection, Utf8).ReadLine();
                    // A client that closes without sending a line, such as a probe from
                    // Send(null), gets no answer.
                    if (command == null) return;
                    string answer;
                    try { answer = _handler(command); }
                    catch (Exception error)
                    {
                        _logger.Error("Ошибка выполнения команды " + command + ": " + error.Message);
                        // A failing handler still yields a reply, and the listener goes on serving
                        // later commands.
                        answer = "ERROR";
                    }
                    var writer = new StreamWriter(connection, Utf8);
                    writer.WriteLine(answer);
                    writer.Flush();
                }
                catch (Exception error) { _logger.Error("Ошибка канала Launcher: " + error.Message); }
            }
        }

        public void Dispose()
        {
            _disposed = true;
            var listener = _listener;
            if (listener != null) listener.Dispose();
        }
    }
}
