/*
 * Talks to a local agent process over named pipes, and starts and watches that process while it
 * comes up. AgentControlClient sends one JSON line per command (STATUS, STOP, BROWSER_BOOTSTRAP)
 * over the control pipe and reads one JSON line back. Each request carries a 32-byte secret read
 * from a DPAPI-protected file, and any transport, crypto or parse failure becomes null.
 * AgentStartupProcess launches the agent with redirected output, keeps any recognised failure line
 * from stderr, and polls a caller-supplied status function until the agent is ready, exits or
 * times out. BrowserLaunch fetches a bootstrap URL, hands it to a browser starter and turns every
 * failure into one user-facing exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MarketRevisor.Launcher
{
    /// <summary>
    /// Snapshot of a STATUS reply; GetStatus builds one only after every field has passed
    /// validation.
    /// </summary>
    internal sealed class AgentStatus
    {
        internal AgentStatus(int pid, int port, string startedAt, string databaseState)
        {
            Pid = pid;
            Port = port;
            StartedAt = startedAt;
            DatabaseState = databaseState;
        }

        internal int Pid { get; private set; }
        internal int Port { get; private set; }
        internal string StartedAt { get; private set; }
        internal string DatabaseState { get; private set; }
    }

    internal sealed class AgentControlClient
    {
        /// <summary>
        /// Extra entropy passed to ProtectedData.Unprotect; the secret file decrypts only when the
        /// same bytes and the same Windows user were used to protect it.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MarketRevisor/AGENT_CONTROL/v1");
        private const int ProtocolVersion = 1;
        private const int ConnectTimeoutMs = 1500;
        private const int IoTimeoutMs = 2000;
        /// <summary>
        /// Cap on one reply line; ReadLine gives up with null once the reply grows past this size
        /// without a newline.
        /// </summary>
        private const int MaxResponseBytes = 4096;
        private readonly LauncherLogger _logger;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        internal AgentControlClient(LauncherLogger logger) { _logger = logger; }

        /// <summary>
        /// Returns null unless the reply has ok=true and a status object in which pid is positive,
        /// port is in 1..65535, and startedAt and databaseState are non-empty strings. A missing or
        /// non-numeric pid or port reads as 0 and fails the check. Callers treat null as "not
        /// ready".
        /// </summary>
        internal AgentStatus GetStatus()
        {
            var response = Send("STATUS");
            if (response == null || !ReadBoolean(response, "ok")) return null;
            object result;
            if (!response.TryGetValue("status", out result)) return null;
            var status = result as Dictionary<string, object>;
            if (status == null) return null;
            var pid = ReadInt(status, "pid");
            var port = ReadInt(status, "port");
            var startedAt = ReadString(status, "startedAt");
            var databaseState = ReadString(status, "databaseState");
            return pid <= 0 || port < 1 || port > 65535
                || String.IsNullOrEmpty(startedAt)
                || String.IsNullOrEmpty(databaseState)
                ? null
                : new AgentStatus(pid, port, startedAt, databaseState);
        }

        /// <summary>
        /// True only when a reply arrives with ok=true; it does not wait for the process to exit,
        /// which callers do through WaitUntilStopped.
        /// </summary>
        internal bool Stop()
        {
            var response = Send("STOP");
            return response != null && ReadBoolean(response, "ok");
        }

        internal string GetBrowserUrl(int expectedPort)
        {
            var response = Send("BROWSER_BOOTSTRAP");
            if (response == null || !ReadBoolean(response, "ok")) return null;
            object result;
            if (!response.TryGetValue("bootstrap", out result)) return null;
            var bootstrap = result as Dictionary<string, object>;
            if (bootstrap == null) return null;
            var port = ReadInt(bootstrap, "port");
            var token = ReadString(bootstrap, "token");
            if (port < 1 || port > 65535 || port != expectedPort || token == null
                || token.Length != 43 || !Regex.IsMatch(token, "^[A-Za-z0-9_-]{43}$"))
                return null;
            return "http://127.0.0.1:" + port + "/#bootstrap=" + token;
        }

        /// <summary>
        /// Treats the agent as alive only if the instance pipe accepts a connection within 250 ms;
        /// any exception, including a timeout, counts as not running.
        /// </summary>
        internal bool IsInstanceRunning()
        {
            try
            {
                using (var stream = new NamedPipeClientStream(".", LauncherPaths.AgentInstancePipeName,
                    PipeDirection.InOut, PipeOptions.None))
                {
                    stream.Connect(250);
                    return stream.IsConnected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Unprotects the secret and sends one JSON line {version, secret, command}, then reads one
        /// newline-terminated reply. Every failure returns null. Missing files, timeouts and IO or
        /// access errors stay silent, so a stopped agent is not logged on every poll; crypto and
        /// unexpected errors are logged. The protected and plain secret arrays and the request
        /// bytes are cleared in finally blocks.
        /// </summary>
        private Dictionary<string, object> Send(string command)
        {
            byte[] secret = null;
            try
            {
                if (!File.Exists(LauncherPaths.AgentControlSecretPath)) return null;
                var protectedSecret = File.ReadAllBytes(LauncherPaths.AgentControlSecretPath);
                try
                {
                    secret = ProtectedData.Unprotect(protectedSecret, Entropy,
                        DataProtectionScope.CurrentUser);
                }
                finally { Array.Clear(protectedSecret, 0, protectedSecret.Length); }
                // The secret must decrypt to exactly 32 bytes, so a truncated or replaced file
                // yields null rather than sending a wrong key.
                if (secret == null || secret.Length != 32) return null;
                var encodedSecret = Base64UrlEncode(secret);
                var payload = _json.Serialize(new Dictionary<string, object> {
                    { "version", ProtocolVersion }, { "secret", encodedSecret }, { "command", command }
                }) + "\n";
                using (var stream = new NamedPipeClientStream(".", LauncherPaths.AgentControlPipeName,
                    PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    stream.Connect(ConnectTimeoutMs);
                    // This check runs before any bytes are written, so the secret is written only
                    // to a pipe that passes PipePeerIdentity.IsCurrentUser.
                    if (!PipePeerIdentity.IsCurrentUser(stream))
                        return null;
                    var bytes = Encoding.UTF8.GetBytes(payload);
                    try
                    {
                        var task = stream.WriteAsync(bytes, 0, bytes.Length);
                        // The write is asynchronous so it can be bounded: if it has not finished
                        // within IoTimeoutMs, the method returns null instead of blocking.
                        if (!task.Wait(IoTimeoutMs)) return null;
                        stream.Flush();
                    }
                    finally { Array.Clear(bytes, 0, bytes.Length); }
                    string response = ReadLine(stream);
                    // An empty line or end of stream gives null; malformed JSON throws into the
                    // general catch, which logs and returns null.
                    return String.IsNullOrEmpty(response) ? null : _json.Deserialize<Dictionary<string, object>>(response);
                }
            }
            catch (TimeoutException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (CryptographicException) { _logger.Error("Не удалось прочитать защищённый канал управления Agent."); return null; }
            catch (Exception) { _logger.Error("Ошибка канала управления Agent."); return null; }
            finally { if (secret != null) Array.Clear(secret, 0, secret.Length); }
        }

        /// <summary>
        /// Reads one byte at a time, so nothing past the newline is consumed, and each read is
        /// bounded by IoTimeoutMs. Returns the text before the first '\n', or null on timeout or on
        /// end of stream before a newline. Because the check is &lt;=, 4096 bytes plus '\n' is
        /// accepted, while a 4097th byte ends the loop with null.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            var output = new MemoryStream();
            var one = new byte[1];
            try
            {
                while (output.Length <= MaxResponseBytes)
                {
                    var task = stream.ReadAsync(one, 0, 1);
                    if (!task.Wait(IoTimeoutMs)) return null;
                    int read = task.Result;
                    if (read == 0) break;
                    if (one[0] == '\n') return Encoding.UTF8.GetString(output.ToArray());
                    output.WriteByte(one[0]);
                }
                return null;
            }
            finally
            {
                one[0] = 0;
                output.Dispose();
            }
        }

        private static string Base64UrlEncode(byte[] value)
        {
            // Standard base64 made URL-safe by dropping '=' padding and mapping '+' to '-' and '/'
            // to '_'; 32 bytes give 44 characters with one '=', so 43 after trimming.
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static bool ReadBoolean(Dictionary<string, object> source, string key)
        {
            object value;
            // Only a real JSON true counts; the string "true" or the number 1 reads as false.
            return source.TryGetValue(key, out value) && value is bool && (bool)value;
        }

        private static int ReadInt(Dictionary<string, object> source, string key)
        {
            object value;
            if (!source.TryGetValue(key, out value) || value == null) return 0;
            // A missing, null or unconvertible value becomes 0, which every caller rejects as a
            // pid or port; Convert.ToInt32 also accepts numeric strings.
            try { return Convert.ToInt32(value); } catch { return 0; }
        }

        private static string ReadString(Dictionary<string, object> source, string key)
        {
            object value;
            return source.TryGetValue(key, out value) && value is string ? (string)value : null;
        }
    }

    /// <summary>
    /// Owns the agent Process while it starts up: the constructor starts it, and Dispose releases
    /// the Process handle without killing the agent.
    /// </summary>
    internal sealed class AgentStartupProcess : IDisposable
    {
        private readonly Process _process;
        private readonly Action<string> _logError;
        /// <summary>
        /// Completed when stderr reaches end of stream (null Data), so WaitForReady can give the
        /// last lines a moment to arrive after exit before reading the marker.
        /// </summary>
        private readonly TaskCompletionSource<bool> _stderrClosed = new TaskCompletionSource<bool>();
        /// <summary>
        /// Last stderr line that matched the startup-failure pattern; the stderr event thread
        /// writes it and WaitForReady reads it, hence the Interlocked calls.
        /// </summary>
        private string _failureMarker;

        internal AgentStartupProcess(ProcessStartInfo startInfo, Action<string> logError)
        {
            _logError = logError;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            _process = new Process();
            _process.StartInfo = startInfo;
            // stdout is redirected and drained into an empty handler so the child cannot stall on
            // a full output pipe.
            _process.OutputDataReceived += delegate { };
            _process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args)
            {
                var line = args.Data;
                if (line == null)
                {
                    _stderrClosed.TrySetResult(true);
                    return;
                }
                // Keeps only whole lines from the fixed stage and code vocabulary, so free-form
                // stderr text never reaches the log. A line ending in stage=DATABASE code=EACCES
                // is kept, but the same line with trailing text is not.
                if (Regex.IsMatch(line, "\\AIXTELIO_AGENT_START_FAILED stage="
                    + "(BOOTSTRAP|SINGLE_INSTANCE|RUNTIME_STATE|DATABASE|APPLICATION|SAVE_STATE|CONTROL)"
                    + " code=(EACCES|EADDRINUSE|ENOENT|MODULE_NOT_FOUND|ERR_MODULE_NOT_FOUND|ERR_DLOPEN_FAILED|START_FAILED)\\z"))
                    Interlocked.Exchange(ref _failureMarker, line);
            };
            // If start or BeginRead fails, the Process is disposed before rethrowing, because the
            // caller never receives an object it could dispose.
            try
            {
                if (!_process.Start())
                    throw new InvalidOperationException("Windows не запустил Agent IXTELIO.");
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }
            catch
            {
                _process.Dispose();
                throw;
            }
        }

        internal int Id { get { return _process.Id; } }

        /// <summary>
        /// Calls getStatus every pollMs until it returns non-null, or until shuttingDown() is true
        /// or timeoutMs passes, which both give null. Status is checked before exit, so a ready
        /// reply wins. If the process has exited, it waits up to 500 ms for stderr to close, logs
        /// the exit code and any marker, and throws.
        /// </summary>
        internal T WaitForReady<T>(Func<T> getStatus, Func<bool> shuttingDown, int timeoutMs, int pollMs) where T : class
        {
            var timer = Stopwatch.StartNew();
            while (!shuttingDown() && timer.ElapsedMilliseconds < timeoutMs)
            {
                var status = getStatus();
                if (status != null) return status;
                if (_process.HasExited)
                {
                    _stderrClosed.Task.Wait(500);
                    var message = "Agent завершился до READY. ExitCode=" + _process.ExitCode + ".";
                    var marker = Interlocked.CompareExchange(ref _failureMarker, null, null);
                    if (marker != null) message += " " + marker;
                    _logError(message);
                    throw new InvalidOperationException("Agent завершился до готовности (код " + _process.ExitCode + "). Подробности записаны в agent.log и launcher.log.");
                }
                Thread.Sleep(pollMs);
            }
            return null;
        }

        public void Dispose() { _process.Dispose(); }
    }

    internal static class BrowserLaunch
    {
        /// <summary>
        /// Any failure, including a null URL or a browser start error, is rethrown as one
        /// InvalidOperationException with a fixed message; the inner exception is dropped.
        /// </summary>
        internal static void Open(int port, Func<int, string> requestUrl, Action<string> startBrowser)
        {
            try
            {
                var url = requestUrl(port);
                if (url == null) throw new InvalidOperationException();
                startBrowser(url);
            }
            catch { throw new InvalidOperationException("Не удалось открыть локальный интерфейс IXTELIO. Запустите приложение снова."); }
        }
    }
}
