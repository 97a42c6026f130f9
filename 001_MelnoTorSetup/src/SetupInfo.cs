/*
 * Holds the fixed product name, version, publisher, file names and uninstall registry path. From
 * these it builds the default install folder and the paths of the all-users Start menu and desktop
 * shortcuts. ExistingInstallFolder reads the InstallLocation value back from that uninstall key,
 * so Setup can offer the folder of an earlier install and note that it will update it.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace MelnoTor.Setup {
    /// <summary>Product constants shared by Setup and the uninstaller.</summary>
    internal static class SetupInfo {
        public const string Product = "GartaNia Desktop Player";
        public const string Version = "1.0.2";
        public const string Publisher = "MelnoTor";
        public const string ExeName = "GartaNiaDesktopPlayer.exe";
        /// <summary>
        /// The key under HKEY_LOCAL_MACHINE from which ExistingInstallFolder reads its
        /// InstallLocation value.
        /// </summary>
        public const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelnoTor.GartaNiaDesktopPlayer";
        /// <summary>
        /// ValidateFolder accepts a non-empty folder that contains this file, treating it as an
        /// earlier install.
        /// </summary>
        public const string ManifestName = "install-manifest.txt";
        public const string PayloadManifest = "PAYLOAD-MANIFEST.txt";

        /// <summary>Default install folder: %ProgramFiles%\MelnoTor\GartaNia Desktop Player</summary>
        public static string DefaultFolder {
            get {
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Example: C:\Program Files\MelnoTor\GartaNia Desktop Player on a typical
                // 64-bit system.
                return Path.Combine(Path.Combine(pf, Publisher), Product);
            }
        }

        /// <summary>All Programs folder for shortcuts.</summary>
        public static string StartMenuFolder {
            // Uses the all-users Programs folder, so the publisher-named shortcut folder appears
            // for every account on the machine.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Publisher); }
        }

        public static string StartMenuShortcut {
            get { return Path.Combine(StartMenuFolder, Product + ".lnk"); }
        }

        public static string DesktopShortcut {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Product + ".lnk");
            }
        }

        /// <summary>Install folder recorded in the uninstall registry key, if registered.</summary>
        public static string ExistingInstallFolder() {
            try {
                // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same
                // key instead of the redirected WOW6432Node copy.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey sub = key.OpenSubKey(UninstallKey)) {
                    // Returns null for a missing key, a missing, empty or non-string value, or any
                    // registry error, so callers need only a null check.
                    if (sub == null) return null;
                    string loc = sub.GetValue("InstallLocation") as string;
                    return string.IsNullOrEmpty(loc) ? null : loc;
                }
            } catch { return null; }
        }
    }
}
