/*
 * Exercises the built launcher end to end. Each test starts Launcher.exe under mono through
 * LauncherRun, which empties the data folder first. It then drives the launcher over its pipe, or
 * with keystrokes sent to its windows through xdotool, and checks launcher.log, the diagnostics
 * file, the agent's control pipe and its local page. Log lines are matched and counted by their
 * exact text, so the messages the launcher writes are part of what is tested. Each attempt to open
 * the local page is expected to end in the BrowserFailed line here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MarketRevisor.Launcher
{
    // The jobs of the launcher, one test each, through the real Launcher.exe and the agent stand-in.
    public class LauncherJobsTests
    {
        /// <summary>
        /// Prefix of the ready line, which continues with the PID and port; its count is the number
        /// of agent starts.
        /// </summary>
        private const string Ready = "Agent готов. PID ";

        // Mono may set up LauncherPaths as it compiles a test: the test folders are set before that.
        public LauncherJobsTests() { LauncherRun.Reset(); }

        [Fact]
        public void StartRunsAgentAndOpensItsPage()
        {
            using (new LauncherRun(""))
            {
                // The failed-open line comes last on the start path, after the hidden agent start
                // and the ready line.
                var log = LauncherRun.WaitForLog(LauncherRun.BrowserFailed);
                Assert.Contains("Launcher запущен.", log);
                Assert.Contains("Agent запущен скрыто. PID ", log);
                var agent = new AgentControlClient(new LauncherLogger(LauncherPaths.LauncherLogPath));
                var status = agent.GetStatus();
                // The PID and port in the ready line must match what the agent reports over its
                // control pipe.
                Assert.Contains(Ready + status.Pid + ", порт " + status.Port + ".", log);
                Assert.Contains("IXTELIO Agent", new WebClient().DownloadString("http://127.0.0.1:" + status.Port + "/"));
                // The bootstrap token must be 43 base64url characters, on the port the agent
                // serves.
                Assert.Matches("^http://127\\.0\\.0\\.1:" + status.Port + "/#bootstrap=[A-Za-z0-9_-]{43}$",
                    agent.GetBrowserUrl(status.Port));
            }
        }

        [Fact]
        public void BackgroundStartRunsAgentWithoutBrowser()
        {
            using (new LauncherRun("--background"))
            {
                LauncherRun.WaitForLog(Ready);
                // The pause lets a late open attempt show up before asserting that none happened.
                Thread.Sleep(1000);
                Assert.Equal(0, LauncherRun.Count(LauncherRun.BrowserFailed));
            }
        }

        [Fact]
        public void SecondStartHandsOpenToRunningLauncher()
        {
            using (new LauncherRun(""))
            {
                LauncherRun.WaitForLog(LauncherRun.BrowserFailed);
                // The second launcher must hand OPEN to the first and exit with 0 within 10 s. The
                // first then logs a second failed open, and only one launcher start appears in the
                // log.
                using (var second = LauncherRun.Start(""))
                {
                    Assert.True(second.WaitForExit(10000));
                    Assert.Equal(0, second.ExitCode);
                }
                LauncherRun.WaitForLog(LauncherRun.BrowserFailed, 2);
                Assert.Equal(1, LauncherRun.Count("Launcher запущен."));
            }
            // Another account serving this user's launcher pipe gets no command.
            var socket = "/tmp/CoreFxPipe_" + LauncherPaths.LauncherPipeName;
            // Under mono this pipe is a Unix socket at this path. Removing it lets a perl server
            // running as uid 65534 take the same name.
            File.Delete(socket);
            using (var foreign = Process.Start(new ProcessStartInfo("setpriv", "--reuid=65534 --regid=65534 --clear-groups perl -MIO::Socket::UNIX -e "
                + "\"$s=IO::Socket::UNIX->new(Local=>shift,Listen=>1);while($c=$s->accept){<$c>;print $c qq(OK\\n)}\" " + socket) { UseShellExecute = false }))
            {
                Assert.True(SpinWait.SpinUntil(() => File.Exists(socket), 10000));
                // The foreign server answers every line with OK, so null shows that Send refused
                // the server by its owner.
                Assert.Null(LauncherIpc.Send("OPEN"));
                foreign.Kill();
            }
        }

        [Fact]
        public void RestartAgentStartsNewAgentWithoutOpenLeftOver()
        {
            using (new LauncherRun("--background"))
            {
                LauncherRun.WaitForLog(Ready);
                // A launcher started in the background still answers OK to OPEN and tries to open
                // the page.
                Assert.Equal("OK", LauncherIpc.Send("OPEN"));
                LauncherRun.WaitForLog(LauncherRun.BrowserFailed);
                Assert.Equal("OK", LauncherIpc.Send("RESTART_AGENT"));
                // Three ready lines are awaited, and the last two PIDs must differ, so the restart
                // ran a new agent process.
                LauncherRun.WaitForLog(Ready, 3);
                var pids = LauncherRun.AgentPids();
                Assert.NotEqual(pids[1], pids[2]);
                Assert.Contains("Запрошен штатный перезапуск Agent.", LauncherRun.Log);
                Thread.Sleep(1000);
                // After the restart the open count stays at one, so the earlier OPEN is not
                // carried into the new agent's start.
                Assert.Equal(1, LauncherRun.Count(LauncherRun.BrowserFailed));
            }
        }

        [Fact]
        public void ShutdownStopsAgentAndLauncher()
        {
            using (var run = new LauncherRun("--background"))
            {
                LauncherRun.WaitForLog(Ready);
                Assert.Equal("OK", LauncherIpc.Send("SHUTDOWN"));
                // SHUTDOWN is answered OK first. Then the launcher must exit within 20 s, the
                // runtime state file must be gone and the agent's instance pipe must no longer
                // answer.
                Assert.True(run.Process.WaitForExit(20000));
                Assert.Contains("Launcher остановлен.", LauncherRun.Log);
                Assert.False(File.Exists(LauncherPaths.AgentRuntimeStatePath));
                Assert.False(new AgentControlClient(new LauncherLogger(LauncherPaths.LauncherLogPath)).IsInstanceRunning());
            }
        }

        [Fact]
        public void SelectBackupFolderAnswersPathOrCancelled()
        {
            using (new LauncherRun("--background"))
            {
                LauncherRun.WaitForLog(Ready);
                // Escape gives CANCELLED. Down Down Return picks a folder and gives "PATH "
                // followed by the base64 of the path's UTF-8 bytes, which must decode to a rooted
                // path.
                Assert.Equal("CANCELLED", AnswerFolderDialog("Escape"));
                var answer = AnswerFolderDialog("Down Down Return");
                Assert.StartsWith("PATH ", answer);
                var path = Encoding.UTF8.GetString(Convert.FromBase64String(answer.Substring(5)));
                Assert.True(Path.IsPathRooted(path), path);
            }
        }

        private static string AnswerFolderDialog(string keys)
        {
            // Send blocks until the dialog closes, so it runs on a task while xdotool waits for
            // the window and sends the keys.
            var answer = Task.Run(() => LauncherIpc.Send("SELECT_BACKUP_FOLDER"));
            Assert.True(LauncherRun.XDoTool("search --sync --onlyvisible --name \"Browse For Folder\""));
            Thread.Sleep(500);
            LauncherRun.XDoTool("key " + keys);
            Assert.True(answer.Wait(10000));
            return answer.Result;
        }

        [Fact]
        public void CrashesAreRestartedThenBlockedUntilOpen()
        {
            using (new LauncherRun("--background"))
            {
                // Crash n kills the agent from the n-th ready line, and the launcher must log the
                // crash count for the last five minutes: 1, then 2, then 3.
                for (int crash = 1; crash <= 3; crash++)
                {
                    LauncherRun.WaitForLog(Ready, crash);
                    Process.GetProcessById(LauncherRun.AgentPids()[crash - 1]).Kill();
                    LauncherRun.WaitForLog("Аварий за последние 5 минут: " + crash + ".");
                }
                // After the third crash, automatic restarts stop, a window titled IXTELIO shows
                // and exactly three agents have started. Only OPEN brings a fourth.
                LauncherRun.WaitForLog("Автоматический перезапуск Agent остановлен после 3 аварий за 5 минут.");
                Assert.True(LauncherRun.XDoTool("search --sync --onlyvisible --name IXTELIO"));
                Assert.Equal(3, LauncherRun.Count(Ready));
                Assert.Equal("OK", LauncherIpc.Send("OPEN"));
                LauncherRun.WaitForLog(Ready, 4);
            }
        }

        [Fact]
        public void FailedStartLogsAgentMarkerAndShowsError()
        {
            // A taken loopback port, passed as IXTELIO_AGENT_PORT, makes the agent fail to bind
            // and exit with 1 and its marker line. The launcher must log the exit code and marker,
            // show its error window and count no crash.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            Environment.SetEnvironmentVariable("IXTELIO_AGENT_PORT", ((IPEndPoint)taken.LocalEndpoint).Port.ToString());
            try
            {
                using (new LauncherRun(""))
                {
                    LauncherRun.WaitForLog("Agent завершился до READY. ExitCode=1. "
                        + "IXTELIO_AGENT_START_FAILED stage=APPLICATION code=EADDRINUSE");
                    Assert.True(LauncherRun.XDoTool("search --sync --onlyvisible --name IXTELIO"));
                    Assert.Equal(0, LauncherRun.Count("Аварий за последние 5 минут"));
                }
            }
            finally
            {
                // Clearing the variable makes agents started by later tests choose their own port.
                Environment.SetEnvironmentVariable("IXTELIO_AGENT_PORT", null);
                taken.Stop();
            }
        }

        [Fact]
        public void SessionEndStopsAgent()
        {
            // The application context runs inside the test process, which lets reflection call its
            // private session-ending handler, here with null sender and arguments.
            var context = new LauncherApplicationContext(false);
            try
            {
                LauncherRun.WaitForLog(Ready);
                typeof(LauncherApplicationContext).GetMethod("OnSessionEnding", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(context, new object[] { null, null });
                var log = LauncherRun.WaitForLog("Launcher остановлен.");
                Assert.Contains("Windows завершает пользовательский сеанс.", log);
                Assert.False(File.Exists(LauncherPaths.AgentRuntimeStatePath));
            }
            finally
            {
                // Cleanup runs even when an assertion fails, ending the context's thread and
                // killing every agent it logged.
                context.ExitThread();
                LauncherRun.KillAgents();
            }
        }

        [Fact]
        public void FailedBackgroundStartIsLoggedAndRecorded()
        {
            // A folder holding only Launcher.exe has no node.exe, so the agent start throws
            // FileNotFoundException. The launcher must log it as a timestamped ERROR line and
            // count it as a crash. It must also record an AGENT_MONITOR FAILED entry with the
            // exception type in the diagnostics file.
            var bare = Path.Combine(Path.GetTempPath(), "ixtelio-bare-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bare);
            File.Copy(Path.Combine(LauncherRun.InstallRoot, "Launcher.exe"), Path.Combine(bare, "Launcher.exe"));
            try
            {
                using (new LauncherRun("--background", bare))
                {
                    var log = LauncherRun.WaitForLog("Аварий за последние 5 минут: 1.");
                    Assert.Matches("\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d\\.\\d{3} ERROR Ошибка запуска Agent: Не найден встроенный Node.js.", log);
                    var entry = File.ReadAllText(LauncherPaths.DiagnosticsPath);
                    Assert.Contains("\"area\":\"AGENT_MONITOR\",\"state\":\"FAILED\",\"code\":\"LAUNCHER_AGENT_STOPPED\"", entry);
                    Assert.Contains("\"errorType\":\"System.IO.FileNotFoundException\"", entry);
                }
            }
            finally { Directory.Delete(bare, true); }
        }
    }
}
