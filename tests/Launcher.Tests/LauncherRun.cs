/*
 * Runs the launcher as a separate mono process and observes it through its log. Start launches
 * Launcher.exe from the tests' folder or a given one. Log, Count and WaitForLog poll launcher.log,
 * and AgentPids and KillAgents take PIDs from its lines. Dispose asks for SHUTDOWN over the pipe,
 * kills the launcher if it stays, then kills each agent it logged. Tests run one at a time,
 * because they share one data folder, the pipe names and the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarketRevisor.Launcher
{
    // One launcher process as its users start it (mono Launcher.exe), with its data in a temporary folder.
    internal sealed class LauncherRun : IDisposable
    {
        internal const string BrowserFailed = "Не удалось открыть локальный интерфейс IXTELIO.";
        internal static readonly string InstallRoot = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The home folder is keyed by the test process id, so two test runs on one machine use
        /// different folders.
        /// </summary>
        private static readonly string Home = Path.Combine(Path.GetTempPath(), "ixtelio-tests-" + Process.GetCurrentProcess().Id);

        static LauncherRun()
        {
            // Mono reads the config folder, where ProtectedData keeps its keys, once per process:
            // the launcher and agent keep this process's, so both sides read the agent's secret.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // Started processes inherit these variables, so the launcher and agent resolve the
            // same folders as the tests.
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        }

        internal readonly Process Process;

        internal LauncherRun(string arguments, string installRoot = null)
        {
            // The data folder is emptied before each start, so log counts begin at zero.
            Reset();
            Process = Start(arguments, installRoot);
        }

        internal static string DataRoot { get { return Path.GetDirectoryName(LauncherPaths.LauncherLogPath); } }

        internal static void Reset()
        {
            if (Directory.Exists(DataRoot)) Directory.Delete(DataRoot, true);
        }

        internal static Process Start(string arguments, string installRoot = null)
        {
            return Process.Start(new ProcessStartInfo("mono",
                "\"" + Path.Combine(installRoot ?? InstallRoot, "Launcher.exe") + "\" " + arguments) { UseShellExecute = false });
        }

        internal static string Log
        {
            get { return File.Exists(LauncherPaths.LauncherLogPath) ? File.ReadAllText(LauncherPaths.LauncherLogPath) : ""; }
        }

        /// <summary>
        /// Counts literal, non-overlapping occurrences in the whole log.
        /// </summary>
        internal static int Count(string text) { return Regex.Matches(Log, Regex.Escape(text)).Count; }

        /// <summary>
        /// Polls every 200 ms until the text appears count times, for up to 60 s by default, and
        /// then returns the log. The timeout message carries the whole log.
        /// </summary>
        internal static string WaitForLog(string text, int count = 1, int timeoutMs = 60000)
        {
            var timer = Stopwatch.StartNew();
            while (Count(text) < count)
            {
                if (timer.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("launcher.log has no " + count + " x '" + text + "':\n" + Log);
                Thread.Sleep(200);
            }
            return Log;
        }

        internal static int[] AgentPids()
        {
            return Regex.Matches(Log, "Agent готов\\. PID (\\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        // Runs xdotool on this display; with --sync a search waits until the window shows.
        internal static bool XDoTool(string arguments, int timeoutMs = 20000)
        {
            using (var tool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // A tool that does not exit in time is killed and counts as a failure. Exit code 0
                // means, for a --sync search, that the window was found.
                if (!tool.WaitForExit(timeoutMs)) { tool.Kill(); return false; }
                return tool.ExitCode == 0;
            }
        }

        public void Dispose()
        {
            // SHUTDOWN is sent only while a launcher answers on its pipe. When none answers, or it
            // has not exited after 15 s, the process is killed.
            if (!Process.HasExited && LauncherIpc.Send("SHUTDOWN") != null) Process.WaitForExit(15000);
            if (!Process.HasExited) Process.Kill();
            Process.Dispose();
            KillAgents();
        }

        internal static void KillAgents()
        {
            // Agents are found by their hidden-start log lines, so they are killed even when the
            // launcher is gone. Agents already gone throw, and are skipped.
            foreach (Match started in Regex.Matches(Log, "Agent запущен скрыто\\. PID (\\d+)"))
                try { Process.GetProcessById(int.Parse(started.Groups[1].Value)).Kill(); } catch (Exception) { }
        }
    }
}
