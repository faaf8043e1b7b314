/*
 * Windows Forms application context that keeps the agent alive for as long as the launcher runs.
 * It answers IPC commands (open, restart, shutdown, folder picker) and polls the agent every 5 s
 * on a timer. After three missed STATUS checks in a row it restarts the agent, and three crashes
 * within five minutes block automatic restarts until a manual request. Every start, stop and
 * restart goes through RunAgentOperation, which lets one operation run at a time on the thread
 * pool; the monitor skips its check while one is running. UI work is marshalled to the thread that
 * created the hidden dispatcher control, and shutdown stops the agent before leaving the message
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MarketRevisor.Launcher
{
    internal sealed class LauncherApplicationContext : ApplicationContext
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Presents a raw window handle as a dialog owner; the handle is neither owned nor released
        /// here.
        /// </summary>
        private sealed class WindowHandleOwner : IWin32Window
        {
            internal WindowHandleOwner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }

        /// <summary>
        /// Sliding window for RegisterCrash: only crashes newer than this count toward CrashLimit.
        /// </summary>
        private static readonly TimeSpan CrashWindow = TimeSpan.FromMinutes(5);
        private const int AgentStartupTimeoutMs = 60000;
        private const int AgentStartupPollMs = 500;
        private const int MonitorIntervalMs = 5000;
        /// <summary>
        /// Consecutive failed polls before recovery; at 5000 ms per tick this is about 15 s without
        /// a STATUS reply.
        /// </summary>
        private const int MissedChecksBeforeRestart = 3;
        private const int CrashLimit = 3;
        private readonly LauncherLogger _logger;
        private readonly AgentControlClient _agent;
        private readonly Queue<DateTime> _crashes = new Queue<DateTime>();
        private readonly LauncherIpc _ipc;
        private readonly Control _dispatcher;
        private readonly System.Threading.Timer _monitor;
        /// <summary>
        /// 1 while an agent operation is queued or running, otherwise 0; RunAgentOperation sets it
        /// by compare-exchange and resets it in its finally.
        /// </summary>
        private int _agentOperation;
        private int _missedChecks;
        /// <summary>
        /// Set by OPEN so that, when an operation is already running and the new request is
        /// dropped, the running EnsureAgent still opens the browser on success.
        /// </summary>
        private int _pendingOpen;
        /// <summary>
        /// A streak of missed checks registers a crash only when the agent had been seen healthy,
        /// so an agent that never came up is retried by the monitor without counting crashes.
        /// </summary>
        private bool _agentWasHealthy;
        private bool _restartBlocked;
        private volatile bool _shuttingDown;

        internal LauncherApplicationContext(bool openBrowser)
        {
            _logger = new LauncherLogger(LauncherPaths.LauncherLogPath);
            _agent = new AgentControlClient(_logger);
            // CreateControl forces the handle on the constructing thread, so pool threads can
            // marshal to it with Invoke and BeginInvoke.
            _dispatcher = new Control();
            _dispatcher.CreateControl();
            _ipc = new LauncherIpc(HandleIpcCommand, _logger);
            _ipc.Start();
            SystemEvents.SessionEnding += OnSessionEnding;
            // The first tick comes after 5 s and then every 5 s, each on a pool thread.
            _monitor = new System.Threading.Timer(MonitorAgent, null, MonitorIntervalMs, MonitorIntervalMs);
            _logger.Info("Launcher запущен.");
            // Start with the browser as a manual request, which shows errors in a message box;
            // otherwise recover silently and count failures as crashes.
            if (openBrowser)
                RunAgentOperation(delegate { EnsureAgent(true, true); });
            else
                RunAgentOperation(AutoRecoverAgent);
        }

        /// <summary>
        /// OPEN and RESTART_AGENT only queue work and reply OK at once; the work is dropped if
        /// another operation is running. SHUTDOWN runs on a pool thread, so OK returns before the
        /// agent stops. SELECT_BACKUP_FOLDER blocks until the dialog closes, and unknown commands
        /// also get OK.
        /// </summary>
        private string HandleIpcCommand(string command)
        {
            if (_shuttingDown) return "ERROR";
            if (command == "OPEN")
            {
                Interlocked.Exchange(ref _pendingOpen, 1);
                RunAgentOperation(delegate { EnsureAgent(true, true); });
            }
            else if (command == "RESTART_AGENT")
            {
                RunAgentOperation(RestartAgent);
            }
            else if (command == "SHUTDOWN")
            {
                ThreadPool.QueueUserWorkItem(delegate { Shutdown(false); });
            }
            else if (command == "SELECT_BACKUP_FOLDER")
            {
                return SelectBackupFolder();
            }
            return "OK";
        }

        /// <summary>
        /// Returns ERROR, CANCELLED, or "PATH " plus base64 of the UTF-8 full path, which keeps
        /// spaces and non-ASCII intact on one line. For example, C:\Backup gives "PATH
        /// QzpcQmFja3Vw".
        /// </summary>
        private string SelectBackupFolder()
        {
            string selectedPath = null;
            IntPtr foregroundWindow = GetForegroundWindow();
            try
            {
                // Invoke blocks the IPC thread until the modal dialog, running on the dispatcher
                // thread, closes.
                _dispatcher.Invoke((MethodInvoker)delegate
                {
                    using (var dialog = new FolderBrowserDialog())
                    {
                        dialog.Description = "Выберите дополнительную папку для резервных копий IXTELIO.";
                        dialog.ShowNewFolderButton = true;
                        // Bind the picker to the current Windows foreground
                        // window so it opens as that window's modal dialog.
                        var result = foregroundWindow == IntPtr.Zero
                            ? dialog.ShowDialog()
                            : dialog.ShowDialog(new WindowHandleOwner(foregroundWindow));
                        if (result == DialogResult.OK && !String.IsNullOrWhiteSpace(dialog.SelectedPath))
                            selectedPath = Path.GetFullPath(dialog.SelectedPath);
                    }
                });
            }
            catch (Exception exception)
            {
                _logger.Error("Не удалось открыть системный выбор папки: " + exception.Message);
                return "ERROR";
            }

            if (selectedPath == null) return "CANCELLED";
            byte[] pathBytes = Encoding.UTF8.GetBytes(selectedPath);
            try { return "PATH " + Convert.ToBase64String(pathBytes); }
            finally { Array.Clear(pathBytes, 0, pathBytes.Length); }
        }

        /// <summary>
        /// Skips while an operation runs, so a slow start is not counted as missed checks. For
        /// example, if a healthy agent vanishes, ticks at +5, +10 and +15 s miss, and the third
        /// tick resets the count and registers a crash. If the crash limit is not reached, it
        /// queues AutoRecoverAgent.
        /// </summary>
        private void MonitorAgent(object state)
        {
            if (_shuttingDown || Interlocked.CompareExchange(ref _agentOperation, 0, 0) != 0) return;
            var status = _agent.GetStatus();
            if (status != null)
            {
                _agentWasHealthy = true;
                _missedChecks = 0;
                return;
            }

            _missedChecks++;
            if (_missedChecks < MissedChecksBeforeRestart) return;
            _missedChecks = 0;

            if (_agentWasHealthy)
            {
                _agentWasHealthy = false;
                if (!RegisterCrash()) return;
            }
            // An agent never seen healthy skips RegisterCrash but is still recovered unless
            // restarts are blocked.
            if (!_restartBlocked)
                RunAgentOperation(AutoRecoverAgent);
        }

        /// <summary>
        /// Enqueues now and drops entries older than CrashWindow, then logs and records
        /// diagnostics. Returns true while fewer than 3 remain. For example, crashes at 0:00, 2:00
        /// and 4:30 give 3, so it sets _restartBlocked, shows a blocking message box and returns
        /// false.
        /// </summary>
        private bool RegisterCrash(Exception error = null)
        {
            var now = DateTime.UtcNow;
            _crashes.Enqueue(now);
            while (_crashes.Count > 0 && now - _crashes.Peek() > CrashWindow) _crashes.Dequeue();
            _logger.Error("Agent неожиданно остановлен. Аварий за последние 5 минут: " + _crashes.Count + ".");
            LauncherDiagnostics.Record("ERROR", "AGENT_MONITOR", "FAILED",
                "LAUNCHER_AGENT_STOPPED", error);
            if (_crashes.Count < CrashLimit) return true;
            _restartBlocked = true;
            _logger.Error("Автоматический перезапуск Agent остановлен после " + CrashLimit + " аварий за 5 минут.");
            ShowError("IXTELIO не удалось стабильно запустить. Автоматический перезапуск остановлен. Запустите IXTELIO вручную после устранения причины.");
            return false;
        }

        /// <summary>
        /// The silent path: a failure is logged and counted as a crash, and EnsureAgent does
        /// nothing while restarts are blocked.
        /// </summary>
        private void AutoRecoverAgent()
        {
            try { EnsureAgent(false, false); }
            catch (Exception error)
            {
                _logger.Error("Автоматический запуск Agent не удался: " + error.Message);
                RegisterCrash(error);
            }
        }

        /// <summary>
        /// There is no queue, so a request made during another operation or during shutdown is
        /// dropped, not deferred. Errors are logged and recorded, and the flag is cleared in
        /// finally, so a throwing operation cannot lock out later ones.
        /// </summary>
        private void RunAgentOperation(Action operation)
        {
            if (_shuttingDown || Interlocked.CompareExchange(ref _agentOperation, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    operation();
                }
                catch (Exception error)
                {
                    _logger.Error("Ошибка управления Agent: " + error.Message);
                    LauncherDiagnostics.Record("ERROR", "AGENT_OPERATION", "FAILED",
                        "LAUNCHER_AGENT_OPERATION_FAILED", error);
                }
                finally { Interlocked.Exchange(ref _agentOperation, 0); }
            });
        }

        /// <summary>
        /// A live STATUS reply skips startup. Otherwise automatic requests stop while blocked, and
        /// manual requests clear the block and the crash history. When the instance pipe shows an
        /// agent already alive, it waits for that agent instead of spawning a second; otherwise it
        /// spawns one and waits up to 60 s. Manual failures are shown to the user, and automatic
        /// ones are counted as crashes.
        /// </summary>
        private void EnsureAgent(bool openBrowser, bool manualRequest)
        {
            if (_shuttingDown) return;
            var status = _agent.GetStatus();
            if (status == null)
            {
                if (_restartBlocked && !manualRequest) return;
                if (manualRequest && _restartBlocked)
                {
                    _restartBlocked = false;
                    _crashes.Clear();
                }
                if (!_agent.IsInstanceRunning())
                {
                    try
                    {
                        // Disposing the wrapper releases only the process handle; the agent keeps
                        // running.
                        using (var startup = StartAgentProcess())
                            status = startup.WaitForReady(
                                () => _agent.GetStatus(),
                                () => _shuttingDown,
                                AgentStartupTimeoutMs,
                                AgentStartupPollMs);
                    }
                    catch (Exception error)
                    {
                        _logger.Error("Ошибка запуска Agent: " + error.Message);
                        if (manualRequest) ShowError(error.Message); else RegisterCrash(error);
                        return;
                    }
                }
                else
                {
                    status = WaitForAgent();
                }
            }

            if (status == null)
            {
                _logger.Error("Agent не подтвердил готовность за отведённое время.");
                if (manualRequest) ShowError("IXTELIO не удалось запустить. Подробности записаны в launcher.log.");
                else RegisterCrash();
                return;
            }

            _agentWasHealthy = true;
            _missedChecks = 0;
            _logger.Info("Agent готов. PID " + status.Pid + ", порт " + status.Port + ".");
            // The non-short-circuit | always consumes _pendingOpen, even when openBrowser is
            // already true, so the flag cannot linger and open the browser again on a later start.
            bool shouldOpenBrowser = openBrowser
                | Interlocked.Exchange(ref _pendingOpen, 0) == 1;
            if (shouldOpenBrowser) OpenBrowser(status.Port);
        }

        /// <summary>
        /// Runs NodeExecutable on the quoted entry script from InstallRoot with no window. A
        /// missing file throws FileNotFoundException, which EnsureAgent reports.
        /// </summary>
        private AgentStartupProcess StartAgentProcess()
        {
            if (!File.Exists(LauncherPaths.NodeExecutable))
                throw new FileNotFoundException("Не найден встроенный Node.js.", LauncherPaths.NodeExecutable);
            if (!File.Exists(LauncherPaths.AgentEntryPoint))
                throw new FileNotFoundException("Не найден Agent IXTELIO.", LauncherPaths.AgentEntryPoint);
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = LauncherPaths.NodeExecutable;
            startInfo.Arguments = Quote(LauncherPaths.AgentEntryPoint);
            startInfo.WorkingDirectory = LauncherPaths.InstallRoot;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            var process = new AgentStartupProcess(startInfo, _logger.Error);
            _logger.Info("Agent запущен скрыто. PID " + process.Id + ".");
            return process;
        }

        /// <summary>
        /// Same polling as WaitForReady but with no process to watch; used when another agent
        /// instance is already alive.
        /// </summary>
        private AgentStatus WaitForAgent()
        {
            var timer = Stopwatch.StartNew();
            while (!_shuttingDown && timer.ElapsedMilliseconds < AgentStartupTimeoutMs)
            {
                var status = _agent.GetStatus();
                if (status != null) return status;
                Thread.Sleep(AgentStartupPollMs);
            }
            return null;
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes inner quotes, so C:\App\agent.js
        /// becomes "C:\App\agent.js" and spaces stay in one argument.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        private void OpenBrowser(int port)
        {
            // A fresh bootstrap URL is requested on every open and started through the shell, so
            // the default browser handles it.
            BrowserLaunch.Open(
                port,
                value => _agent.GetBrowserUrl(value),
                url => Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }));
            _logger.Info("Открыт локальный интерфейс IXTELIO.");
        }

        /// <summary>
        /// Asks the agent to stop, waits up to 10 s, clears the crash history and the block, then
        /// starts through the manual path so errors are shown. It continues even if Stop failed or
        /// the wait timed out, in which case EnsureAgent may find the old agent still answering.
        /// </summary>
        private void RestartAgent()
        {
            if (_shuttingDown) return;
            _logger.Info("Запрошен штатный перезапуск Agent.");
            _agent.Stop();
            WaitUntilStopped(10000);
            _restartBlocked = false;
            _crashes.Clear();
            _agentWasHealthy = false;
            EnsureAgent(false, true);
        }

        /// <summary>
        /// The agent counts as stopped only when there is no STATUS reply, no runtime state file
        /// and no instance pipe. It checks every 250 ms and on timeout returns silently.
        /// </summary>
        private void WaitUntilStopped(int timeoutMs)
        {
            var timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < timeoutMs)
            {
                if (_agent.GetStatus() == null && !File.Exists(LauncherPaths.AgentRuntimeStatePath)
                    && !_agent.IsInstanceRunning()) return;
                Thread.Sleep(250);
            }
        }

        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            Shutdown(true);
        }

        /// <summary>
        /// A second call returns at once. The timer is stopped first so no new checks run, and it
        /// waits only when Stop was acknowledged. When the session is ending the message loop is
        /// left running; otherwise ExitThread is posted to the dispatcher thread, with
        /// Application.Exit if posting throws.
        /// </summary>
        private void Shutdown(bool sessionEnding)
        {
            if (_shuttingDown) return;
            _shuttingDown = true;
            _monitor.Change(Timeout.Infinite, Timeout.Infinite);
            _logger.Info(sessionEnding ? "Windows завершает пользовательский сеанс." : "Запрошено завершение Launcher.");
            try
            {
                if (_agent.Stop()) WaitUntilStopped(10000);
            }
            catch (Exception error) { _logger.Error("Agent не удалось штатно остановить: " + error.Message); }
            _logger.Info("Launcher остановлен.");
            if (!sessionEnding)
            {
                try { _dispatcher.BeginInvoke((MethodInvoker)ExitThread); }
                catch { Application.Exit(); }
            }
        }

        /// <summary>
        /// MessageBox.Show blocks the calling pool thread until dismissed, which keeps
        /// _agentOperation set when called inside an operation; failures to show are ignored.
        /// </summary>
        private static void ShowError(string text)
        {
            try { MessageBox.Show(text, "IXTELIO", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            catch { }
        }

        /// <summary>
        /// Marks shutdown so running loops end early, then disposes the timer, IPC and dispatcher,
        /// and detaches from SystemEvents, whose static event would otherwise keep holding this
        /// handler.
        /// </summary>
        protected override void ExitThreadCore()
        {
            _shuttingDown = true;
            _monitor.Dispose();
            _ipc.Dispose();
            _dispatcher.Dispose();
            SystemEvents.SessionEnding -= OnSessionEnding;
            base.ExitThreadCore();
        }
    }
}
