/*
 * Installs the application from a zip embedded as a resource in the running executable. Each entry
 * is written to a staging file and swapped into place, with any old file kept as a backup, then
 * checked against SHA-256 hashes from a manifest inside the zip. After that it copies the running
 * executable as Uninstall.exe, writes an install manifest of files and shortcuts, creates
 * shortcuts through Shortcut.Create and writes an uninstall entry in the 64-bit HKLM registry
 * view. Three lists record what the run created or replaced, so the catch block can undo it before
 * rethrowing. Progress goes out through the ProgressReport callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelnoTor.Setup
{
    internal static class Installer
    {
        // ------------------------------------------------------------------
        // Running-instance check. Files of the application must not be both
        // overwritten and run, so Setup refuses while the player is running
        // from the selected folder.
        // ------------------------------------------------------------------
        public static bool IsAppRunning(string folder)
        {
            try
            {
                // GetFullPath turns a relative folder into the absolute form that
                // MainModule.FileName reports, so the two paths can be compared as strings.
                string target = Path.Combine(Path.GetFullPath(folder), SetupInfo.ExeName);
                bool running = false;
                // Only processes named like ExeName without its extension are examined, and a copy
                // running from another folder has a different module path, so it does not count.
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(SetupInfo.ExeName)))
                {
                    try
                    {
                        // MainModule throws for processes this one cannot inspect, and the inner
                        // catch skips them, so such a process never makes the result true.
                        if (string.Equals(p.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase))
                            running = true;
                    }
                    catch { /* 64-bit process or access denied - treat as not ours */ }
                    finally { p.Dispose(); }
                }
                // Any failure while listing processes ends up in the outer catch and returns
                // false, so the check does not block Setup.
                return running;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // Install. The payload files are copied first, then verified against
        // the PAYLOAD-MANIFEST.txt contained in the package, and only then are
        // shortcuts and the Apps & features entry created. Any failure rolls
        // back every change this run made: new files are deleted, a pre-existing
        // file that was replaced (e.g. by an upgrade) is restored from its
        // .setup-bak, and a folder that did not exist before is removed.
        // ------------------------------------------------------------------
        public static void Install(string folder, bool desktopShortcut, bool startMenuShortcut,
                                   ProgressReport report, CancelCheck cancelled)
        {
            // These three lists drive the rollback: createdNew paths are deleted, each replaced
            // pair moves its backup back over the original path, and allWritten staging files are
            // removed.
            List<string> createdNew = new List<string>();        // delete on rollback
            List<string[]> replaced = new List<string[]>();      // original path, backup copy: restore on rollback
            List<string> allWritten = new List<string>();        // staging files written
            // This is recorded before anything is created, because Directory.CreateDirectory below
            // makes the folder exist either way; only a folder that was absent here is deleted on
            // rollback.
            bool folderPreexisted = Directory.Exists(folder);

            try
            {
                report(0.01, "Reading the installation package…");

                // ---- package ----
                byte[] zip;
                // The resource is copied into a byte array, which the MemoryStream below wraps for
                // ZipArchive.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip"))
                {
                    if (s == null) throw new InvalidOperationException("This Setup.exe has no payload. Rebuild it with BUILD.ps1.");
                    using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); zip = ms.ToArray(); }
                }

                Directory.CreateDirectory(folder);

                // ---- extract, tracking every file ----
                List<string> extracted = new List<string>();
                Dictionary<string, string> payloadManifest = null;
                using (ZipArchive ar = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                {
                    // Uncompressed sizes are summed first so the copy loop can report progress by
                    // bytes across all entries together.
                    long total = 0; foreach (var e in ar.Entries) total += e.Length;
                    long done = 0;
                    foreach (var entry in ar.Entries)
                    {
                        // An entry with an empty Name or a trailing slash is a directory entry;
                        // folders are created as needed from file paths instead.
                        if (entry.Name.Length == 0 || entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                            entry.FullName.EndsWith("\\", StringComparison.Ordinal)) continue;
                        string rel = entry.FullName.Replace('/', '\\');
                        // A rooted or drive-qualified path would make Path.Combine drop the
                        // install folder, and a '..' segment could climb out of it, so such an
                        // entry aborts and triggers rollback. Any '..' substring is rejected,
                        // including a name like a..b.txt.
                        if (rel.Contains("..") || Path.IsPathRooted(rel) || rel.Contains(":"))
                            throw new InvalidDataException("Unsafe path in package: " + rel);

                        string dest = Path.Combine(folder, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Data goes to a .setup-tmp file first, so an existing file at dest stays
                        // untouched until the new copy is fully written.
                        string stage = dest + ".setup-tmp";
                        // The staging path is added before writing, so a partly written file is
                        // deleted on rollback; after the move below the path no longer exists and
                        // TryDelete skips it.
                        allWritten.Add(stage);

                        using (Stream input = entry.Open())
                        using (FileStream output = new FileStream(stage, FileMode.Create, FileAccess.Write))
                        {
                            byte[] buf = new byte[81920];
                            int n;
                            while ((n = input.Read(buf, 0, buf.Length)) > 0)
                            {
                                output.Write(buf, 0, n);
                                done += n;
                                // Copying fills 0.05 to 0.80 of the bar: with total 1000 and done
                                // 500 the fraction is 0.05 + 0.75 × 0.5 = 0.425. An archive whose
                                // entries total 0 bytes reports 0.80.
                                report(0.05 + 0.75 * (total > 0 ? (double)done / total : 1.0), "Copying " + rel + "…");
                            }
                        }

                        // put the finished file in place: remember what it replaces
                        if (File.Exists(dest))
                        {
                            string backup = dest + ".setup-bak";
                            // A leftover backup from an earlier run is removed first, because
                            // File.Move throws when its destination exists.
                            if (File.Exists(backup)) File.Delete(backup);
                            File.Move(dest, backup);
                            // The old file is moved aside before the staging file takes its name,
                            // and the pair is recorded so rollback can move it back.
                            replaced.Add(new[] { dest, backup });
                        }
                        else
                        {
                            createdNew.Add(dest);
                        }
                        File.Move(stage, dest);
                        extracted.Add(rel);
                        // The payload manifest is parsed from its installed copy, and the hashes
                        // are checked only after every entry has been extracted.
                        if (string.Equals(rel, SetupInfo.PayloadManifest, StringComparison.OrdinalIgnoreCase))
                            payloadManifest = ReadPayloadManifest(dest);
                    }
                }

                // This stays null when no entry's relative path equals PayloadManifest, and the
                // install then fails.
                if (payloadManifest == null)
                    throw new InvalidDataException("The package has no PAYLOAD-MANIFEST.txt; it cannot be verified.");

                // ---- verify copied files against the package's payload manifest ----
                int i = 0;
                foreach (var kv in payloadManifest)
                {
                    i++;
                    // Verification fills 0.80 to 0.88: with 4 manifest entries the second reports
                    // 0.80 + 0.08 × 2 / 4 = 0.84. Math.Max avoids dividing by zero for an empty
                    // manifest.
                    report(0.80 + 0.08 * i / Math.Max(1, payloadManifest.Count),
                           "Verifying " + kv.Key + "…");
                    string p = Path.Combine(folder, kv.Key);
                    if (!File.Exists(p)) throw new InvalidDataException("Missing after copy: " + kv.Key);
                    // Sha256 returns lowercase hex, and the comparison ignores case, so an
                    // uppercase hash in the manifest still matches. Only the files listed in the
                    // manifest are checked.
                    if (!string.Equals(Sha256(p), kv.Value, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Checksum mismatch: " + kv.Key + " (damaged download or package).");
                }

                // ---- must-have files are present ----
                if (!payloadManifest.ContainsKey(SetupInfo.ExeName) ||
                    !payloadManifest.ContainsKey("libmp3lame.dll"))
                    throw new InvalidDataException("The package is incomplete (program or libmp3lame.dll missing).");

                // ---- uninstaller: this very executable copied as Uninstall.exe ----
                report(0.90, "Creating the uninstaller…");
                string uninstaller = Path.Combine(folder, "Uninstall.exe");
                if (File.Exists(uninstaller))
                {
                    string backup = uninstaller + ".setup-bak";
                    if (File.Exists(backup)) File.Delete(backup);
                    File.Move(uninstaller, backup);
                    replaced.Add(new[] { uninstaller, backup });
                }
                else
                {
                    createdNew.Add(uninstaller);
                }
                // Overwrite is false because any old Uninstall.exe was moved aside just above.
                // Application.ExecutablePath is this running Setup, which the UninstallString
                // below starts with /uninstall.
                File.Copy(Application.ExecutablePath, uninstaller, false);
                // Uninstall.exe is listed with the payload so that the install manifest and the
                // size total both include it.
                extracted.Add("Uninstall.exe");

                // ---- install manifest (used by the uninstaller) ----
                List<string> manifestLines = new List<string>();
                manifestLines.Add("# " + SetupInfo.Product + " " + SetupInfo.Version + " - files installed by Setup");
                // After the # header, each line is file| plus a path relative to the folder, or
                // link| plus a full shortcut path.
                foreach (string rel in extracted) manifestLines.Add("file|" + rel);
                if (desktopShortcut) manifestLines.Add("link|" + SetupInfo.DesktopShortcut);
                if (startMenuShortcut) manifestLines.Add("link|" + SetupInfo.StartMenuShortcut);
                string manifestPath = Path.Combine(folder, SetupInfo.ManifestName);
                if (File.Exists(manifestPath))
                {
                    string backup = manifestPath + ".setup-bak";
                    if (File.Exists(backup)) File.Delete(backup);
                    File.Move(manifestPath, backup);
                    replaced.Add(new[] { manifestPath, backup });
                }
                else
                {
                    createdNew.Add(manifestPath);
                }
                File.WriteAllLines(manifestPath, manifestLines.ToArray(), Encoding.UTF8);

                // ---- shortcuts ----
                report(0.93, "Creating shortcuts…");
                string target = Path.Combine(folder, SetupInfo.ExeName);
                // When a box is not checked, the else branch deletes any shortcut already at that
                // path.
                if (desktopShortcut)
                {
                    // A shortcut that already existed is overwritten but not added to createdNew,
                    // so rollback does not delete that path.
                    if (!File.Exists(SetupInfo.DesktopShortcut)) createdNew.Add(SetupInfo.DesktopShortcut);
                    Shortcut.Create(SetupInfo.DesktopShortcut, target, folder, "GartaNia standalone streaming and SSTV receiver");
                }
                else TryDelete(SetupInfo.DesktopShortcut);

                if (startMenuShortcut)
                {
                    // CreateDirectory does nothing when the Start menu folder already exists.
                    Directory.CreateDirectory(SetupInfo.StartMenuFolder);
                    if (!File.Exists(SetupInfo.StartMenuShortcut)) createdNew.Add(SetupInfo.StartMenuShortcut);
                    Shortcut.Create(SetupInfo.StartMenuShortcut, target, folder, "GartaNia standalone streaming and SSTV receiver");
                }
                else TryDelete(SetupInfo.StartMenuShortcut);

                // ---- Apps & features entry (64-bit registry view) ----
                report(0.97, "Registering with Windows (Apps & features)…");
                long sizeKb = 0;
                foreach (string rel in extracted)
                {
                    // Each file's size is divided by 1024 on its own, so a 1500-byte file adds 1
                    // and files under 1 KiB add 0. A file whose size cannot be read is skipped.
                    try { sizeKb += new FileInfo(Path.Combine(folder, rel)).Length / 1024; } catch { }
                }
                // Writing under HKLM needs an elevated process. A failure here throws into the
                // rollback, which undoes the files and shortcuts.
                using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hk.CreateSubKey(SetupInfo.UninstallKey))
                {
                    key.SetValue("DisplayName", SetupInfo.Product);
                    key.SetValue("DisplayVersion", SetupInfo.Version);
                    key.SetValue("Publisher", SetupInfo.Publisher);
                    key.SetValue("InstallLocation", folder);
                    // The ",0" suffix selects the first icon in the executable.
                    key.SetValue("DisplayIcon", target + ",0");
                    key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // The kilobyte total is clamped to int.MaxValue before the cast, because the
                    // DWord value is stored from an int.
                    key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
                    key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                }

                report(1.0, "Done.");
            }
            catch
            {
                // roll back everything this run wrote
                foreach (string p in allWritten) TryDelete(p);
                // The rollback continues past any single failure, because TryDelete swallows its
                // own errors.
                foreach (string p in createdNew) TryDelete(p);
                foreach (string[] pair in replaced)
                {
                    try
                    {
                        // A pair whose backup is gone is left alone, so the file currently at that
                        // path is kept rather than deleted.
                        if (File.Exists(pair[1]))
                        {
                            if (File.Exists(pair[0])) File.Delete(pair[0]);
                            File.Move(pair[1], pair[0]);   // restore the previous version
                        }
                    }
                    catch { }
                }
                // Recursive deletion is limited to a folder this run created, so an existing
                // folder with other contents survives.
                if (!folderPreexisted)
                {
                    try { Directory.Delete(folder, true); } catch { }   // only if we made it
                }
                // The original exception is rethrown after the rollback, so the caller still sees
                // why the install failed.
                throw;
            }

            // success: the backups we made are no longer needed
            foreach (string[] pair in replaced) TryDelete(pair[1]);
        }

        // Parse "sha256|relative/path" lines (CRLF tolerated).
        private static Dictionary<string, string> ReadPayloadManifest(string path)
        {
            // Keys are relative paths compared case-insensitively, and values are the hash
            // strings.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                if (raw.Length == 0 || raw.StartsWith("#")) continue;
                int bar = raw.IndexOf('|');
                // bar <= 0 skips lines with no '|' and lines with nothing before it. A path listed
                // twice keeps the hash from its last line.
                if (bar <= 0) continue;
                map[raw.Substring(bar + 1).Trim()] = raw.Substring(0, bar).Trim();
            }
            return map;
        }

        public static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                // Each byte becomes two lowercase hex digits, giving 64 characters for the 32-byte
                // hash.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static void TryDelete(string path)
        {
            // A missing file does nothing and any error is swallowed, which lets rollback and
            // uninstall continue past locked files.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        // Start an installed file with the caller's normal, non-elevated token: Explorer
        // is medium integrity, so even the just-elevated Setup process hands the program
        // back at medium integrity.
        public static void LaunchUnelevated(string exe)
        {
            try { Process.Start("explorer.exe", "\"" + exe + "\""); }
            catch (Exception ex)
            {
                // A launch failure is shown in a warning box rather than thrown to the caller.
                MessageBox.Show("The program could not be started:\n" + ex.Message, SetupInfo.Product, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
