/*
 * Confirms through Win32 calls that the process serving a connected pipe runs under the same
 * account as the caller. It gets the server's process id from the pipe handle, opens that process
 * for limited query, opens its token and compares the account names case-insensitively. Any failed
 * step yields false, and both opened handles are closed in finally blocks.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace MarketRevisor.Launcher
{
    internal static class PipePeerIdentity
    {
        /// <summary>
        /// Limited query on the process and query on its token are the only rights needed to read
        /// the owner.
        /// </summary>
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 0x0008;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        // True only when the process serving the pipe runs as the current user.
        internal static bool IsCurrentUser(NamedPipeClientStream stream)
        {
            uint processId;
            if (!GetNamedPipeServerProcessId(stream.SafePipeHandle, out processId)) return false;
            var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (process == IntPtr.Zero) return false;
            try
            {
                IntPtr token;
                // The token handle is closed in the inner finally, even when building either
                // identity throws.
                if (!OpenProcessToken(process, TokenQuery, out token)) return false;
                try
                {
                    // WindowsIdentity.User throws under Mono; Name works on both.
                    using (var owner = new WindowsIdentity(token))
                    using (var current = WindowsIdentity.GetCurrent())
                        return String.Equals(owner.Name, current.Name, StringComparison.OrdinalIgnoreCase);
                }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(process); }
        }
    }
}
