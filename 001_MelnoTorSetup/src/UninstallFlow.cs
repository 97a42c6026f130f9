using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelnoTor.Setup
{
    // The /uninstall mode of this same executable: Uninstall.exe and Apps & features
    // point here. It removes exactly what Setup recorded in install-manifest.txt,
    // the shortcuts and the Apps & features entry, and finally the folder itself.
    //
    // Settings and logs in the user profile are never deleted.
    internal static class UninstallFlow
    {
        /// <summary>
        /// The folder is taken from this executable's own path, not from the registry entry.
        /// </summary>
        public static void Run()
        {
            string folder = Path.GetDirectoryName(Application.ExecutablePath);
            string manifestPath = Path.Combine(folder, SetupInfo.ManifestName);

            // Without the record nothing is removed, not even the shortcuts or the registry entry.
            if (!File.Exists(manifestPath))
            {
                MessageBox.Show("No installation record was found in:\n" + folder,
                    "GartaNia Desktop Player Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (MessageBox.Show("Remove GartaNia Desktop Player 1.0.2 from this computer?" + "\n\n" +
                                "Your settings and logs in your user profile are kept.",
                    "GartaNia Desktop Player Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            if (Installer.IsAppRunning(folder))
            {
                MessageBox.Show("GartaNia Desktop Player is running. Close it and run Uninstall again.",
                    "GartaNia Desktop Player Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<string> failures = new List<string>();

            // ---- 1. every file the installation created ----
            foreach (string line in File.ReadAllLines(manifestPath))
            {
                // Any line other than "file|" or "link|", such as the header comment, is skipped.
                if (line.StartsWith("file|"))
                {
                    // 5 is the length of both "file|" and "link|".
                    string rel = line.Substring(5);
                    // Entries containing ".." are skipped, so deletion stays inside the folder.
                    if (rel.Contains("..")) continue;
                    string p = Path.Combine(folder, rel);
                    // Uninstall.exe is this running process: it is removed by the cleanup below.
                    if (string.Equals(rel, "Uninstall.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    // A failed delete is reported at the end and does not stop removal of the
                    // remaining files.
                    try { if (File.Exists(p)) File.Delete(p); }
                    catch (Exception ex) { failures.Add(rel + ": " + ex.Message); }
                }
                else if (line.StartsWith("link|"))
                {
                    Installer.TryDelete(line.Substring(5));
                }
            }

            // ---- 2. shortcuts, plus anything Setup always makes (cheap safety net) ----
            Installer.TryDelete(SetupInfo.DesktopShortcut);
            Installer.TryDelete(SetupInfo.StartMenuShortcut);
            try
            {
                // The Start menu folder is removed only when empty, so anything else placed there
                // survives.
                if (Directory.Exists(SetupInfo.StartMenuFolder) && Directory.GetFileSystemEntries(SetupInfo.StartMenuFolder).Length == 0)
                    Directory.Delete(SetupInfo.StartMenuFolder);
            }
            catch { }

            // ---- 3. Apps & features, so Windows stops listing the product ----
            try
            {
                using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // false: a missing key is not an error. This is the same 64-bit view that
                    // Install writes to.
                    hk.DeleteSubKeyTree(SetupInfo.UninstallKey, false);
                }
            }
            catch (Exception ex) { failures.Add("registry: " + ex.Message); }

            // ---- 4. the install manifest ----
            // The running uninstaller cannot delete itself: a background process does it
            // after this process exits.
            Installer.TryDelete(manifestPath);

            // Folders the installation created are removed only if they are now empty.
            foreach (string sub in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                // Deeper subfolders come first, so a parent that held only empty folders is empty
                // by its turn. Each is removed only if it is already empty.
                try { if (Directory.GetFileSystemEntries(sub).Length == 0) Directory.Delete(sub); }
                catch { }
            }

            // The cleanup below starts only after this message is closed.
            if (failures.Count == 0)
                MessageBox.Show("GartaNia Desktop Player was removed.", "GartaNia Desktop Player Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show("GartaNia Desktop Player was removed, but some items could not be deleted:\n\n" + string.Join("\n", failures.ToArray()),
                    "GartaNia Desktop Player Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // cmd: wait for this process to finish, remove the uninstaller, then the folder.
            // The working directory is moved out of the folder first so it is not held open.
            try
            {
                string safeWorkDir = Path.GetTempPath();
                Directory.SetCurrentDirectory(safeWorkDir);
                // TrimEnd makes GetDirectoryName return the parent even if the folder path ends
                // with a backslash.
                string parent = Path.GetDirectoryName(folder.TrimEnd('\\'));
                // Four pings wait about three seconds for this process to exit and release
                // Uninstall.exe. rmdir without /s removes a folder only when it is empty, and the
                // "MelnoTor" parent is removed the same way.
                string cleanup = "/c ping -n 4 127.0.0.1 >nul & del /f /q \"" + Application.ExecutablePath + "\""
                               + " & rmdir \"" + folder + "\""
                               + (parent != null && Path.GetFileName(parent).Equals(SetupInfo.Publisher, StringComparison.OrdinalIgnoreCase)
                                   ? " & rmdir \"" + parent + "\""
                                   : string.Empty);
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", cleanup);
                psi.CreateNoWindow = true;
                // CreateNoWindow only takes effect when UseShellExecute is false.
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.WorkingDirectory = safeWorkDir;
                Process.Start(psi);
            }
            catch { }
        }
    }
}
