/*
 * Starts the setup program. It uses the executable's name and the arguments to choose between the
 * uninstaller and the install wizard, and shows any exception that escapes either one in an error
 * box.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace MelnoTor.Setup {
    /// <summary>
    /// Entry point of the installer. Run as Uninstall.exe or with /uninstall,
    /// the same executable runs the uninstaller.
    /// </summary>
    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Uninstall mode is chosen when the file is named Uninstall.exe or any argument is
            // /uninstall, both matched without regard to case.
            bool uninstall = String.Equals(Path.GetFileName(Application.ExecutablePath),
                                           "Uninstall.exe", StringComparison.OrdinalIgnoreCase);
            foreach (string a in args) {
                if (String.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase)) uninstall = true;
            }

            try {
                if (uninstall) UninstallFlow.Run();
                else Application.Run(new WizardForm());
            } catch (Exception ex) {
                MessageBox.Show("Setup failed unexpectedly:\n\n" + ex, SetupInfo.Product + " Setup",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
