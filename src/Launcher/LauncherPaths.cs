/*
 * Computes the file and pipe locations once, at type initialization. Binaries resolve relative to
 * the launcher's base directory, writable state lives under the user's local application data, and
 * pipe names carry the current user name.
 */
using System;
using System.IO;

namespace MarketRevisor.Launcher
{
    internal static class LauncherPaths
    {
        internal static readonly string InstallRoot = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string NodeExecutable = Path.Combine(InstallRoot, "node.exe");
        internal static readonly string AgentEntryPoint = Path.Combine(InstallRoot, "agent", "index.js");

        /// <summary>
        /// These values are static readonly, so the environment that decides the data folder must
        /// be set before the first use; changing it later has no effect in this process.
        /// </summary>
        private static readonly string DataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXTELIO");
        internal static readonly string LauncherLogPath = Path.Combine(DataRoot, "launcher.log");
        internal static readonly string DiagnosticsPath = Path.Combine(DataRoot, "launcher-diagnostics.jsonl");
        internal static readonly string AgentControlSecretPath = Path.Combine(DataRoot, "agent-control.key");
        internal static readonly string AgentRuntimeStatePath = Path.Combine(DataRoot, "agent-runtime.json");

        // Pipe names are per user: each user runs an own launcher and agent.
        private static readonly string PipePrefix = "MarketRevisor.IXTELIO." + Environment.UserName + ".";
        internal static readonly string AgentControlPipeName = PipePrefix + "AgentControl";
        internal static readonly string AgentInstancePipeName = PipePrefix + "AgentInstance";
        internal static readonly string LauncherPipeName = PipePrefix + "Launcher";
    }
}
