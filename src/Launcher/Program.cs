using System;
using System.Windows.Forms;

namespace MarketRevisor.Launcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // A start with --background sends a null command, which only probes. So a second
            // background start exits without asking for anything.
            bool openBrowser = Array.IndexOf(args, "--background") < 0;
            // Under Mono neither a named Mutex nor a pipe server tells that another
            // launcher runs: ask the running one over its pipe.
            if (LauncherIpc.Send(openBrowser ? "OPEN" : null) != null) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherApplicationContext(openBrowser));
        }
    }
}
