/*
 * Program entry. Either flag, given alone, runs a headless check and sets the exit code: 0 for
 * pass, 1 for fail, 2 if it throws. Otherwise it prepares networking and WinForms rendering and
 * opens a single launcher window per session.
 */
using System;
using System.Windows.Forms;

internal static class SydaLio
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--diagnose-paths")
        {
            try
            {
                Environment.ExitCode = LauncherCore.DiagnoseExtractionPaths() ? 0 : 1;
            }
            catch
            {
                Environment.ExitCode = 2;
            }
            return;
        }
        if (args.Length == 1 && args[0] == "--diagnose-permissions")
        {
            try
            {
                Environment.ExitCode = PrerequisiteSession.Diagnose() ? 0 : 1;
            }
            catch
            {
                Environment.ExitCode = 2;
            }
            return;
        }
        DravilioTransfer.InitializeNetwork();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool created;
        // The Local\ prefix scopes the mutex to the current session. If created is false, another
        // launcher already owns it, so this instance shows a notice and exits.
        using (var once = new System.Threading.Mutex(true, @"Local\DravilioDevelopmentLauncherWindow", out created))
        {
            if (!created) { MessageBox.Show("SydaLio is already open.", "Dravilio"); return; }
            try { Application.Run(new LauncherWindow()); }
            catch (Exception)
            {
                MessageBox.Show("SydaLio could not start. Please reinstall the launcher or report this error. Your project and download cache are unchanged.",
                    "Dravilio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
