/*
 * Checks the MelnoTor.Setup installer: Install must copy the embedded payload matching the hashes
 * in PAYLOAD-MANIFEST.txt, record install-manifest.txt and register an uninstall key; the copied
 * uninstaller run under mono must remove it all; a failing install must roll back; and the
 * wizard's private ValidateFolder is reached through reflection. The registry key is deleted or
 * found absent at the end so later tests see no install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using MelnoTor.Setup;
using Microsoft.Win32;
using Xunit;

namespace Tests {
  public class SetupTests {
    public SetupTests() { TestProfile.Use(); }

    static void Install(string folder, bool desktop = false) {
      // Passes false as the third argument, a callback that does nothing with what it gets, and a
      // function that always returns false.
      Installer.Install(folder, desktop, false, delegate { }, () => false);
    }

    static string[] PayloadManifest() {
      using (var s = typeof(Installer).Assembly.GetManifestResourceStream("Payload.zip"))
      using (var zip = new ZipArchive(s))
      using (var r = new StreamReader(zip.GetEntry("PAYLOAD-MANIFEST.txt").Open()))
        return r.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void InstallCopiesVerifiedFilesRecordsThemAndRegisters() {
      string folder = Path.Combine(TestProfile.NewFolder(), "GartaNia Desktop Player");
      Install(folder);

      var manifest = PayloadManifest();
      Assert.Contains(manifest, l => l.EndsWith("|Assets\\station-art.png"));
      foreach (string line in manifest) {
        string[] parts = line.Split('|');
        // Manifest lines are hash|path; the lower-cased hash must equal Sha256 of the installed
        // file, opened with slashes in place of the recorded backslashes.
        Assert.Equal(parts[0].ToLowerInvariant(), Installer.Sha256(Path.Combine(folder, parts[1].Replace('\\', '/'))));
      }
      var record = File.ReadAllLines(Path.Combine(folder, "install-manifest.txt"));
      // The record starts with a # header line, lists files as file|path with backslash paths, and
      // ends with Uninstall.exe.
      Assert.StartsWith("#", record[0]);
      Assert.Contains("file|GartaNiaDesktopPlayer.exe", record);
      Assert.Contains("file|Assets\\gartania-logo.png", record);
      Assert.Contains("file|PAYLOAD-MANIFEST.txt", record);
      Assert.Equal("file|Uninstall.exe", record.Last());
      Assert.True(File.Exists(Path.Combine(folder, "Uninstall.exe")));

      using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
      using (var key = hk.OpenSubKey(SetupInfo.UninstallKey)) {
        Assert.Equal(folder, key.GetValue("InstallLocation"));
        Assert.Equal("1.0.2", key.GetValue("DisplayVersion"));
        Assert.Equal("\"" + Path.Combine(folder, "Uninstall.exe") + "\" /uninstall", key.GetValue("UninstallString"));
      }
      Assert.Equal(folder, SetupInfo.ExistingInstallFolder());
      RemoveKey();
    }

    static void RemoveKey() {
      using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        hk.DeleteSubKeyTree(SetupInfo.UninstallKey, false);
    }

    static void Answer(string title, Process process) {
      // Presses Enter (Yes, then OK) in each message box of the uninstaller as it appears.
      var press = new ProcessStartInfo("xdotool", "search --sync --onlyvisible --name \"" + title + "\" windowfocus --sync %1 key Return") { UseShellExecute = false };
      // Up to ten rounds: each xdotool call waits for a visible window with this title, focuses it
      // and presses Return, is killed after 20 seconds, and the loop stops once the uninstaller
      // has exited.
      for (int i = 0; i < 10 && !process.HasExited; i++)
        using (var xdotool = Process.Start(press)) { if (!xdotool.WaitForExit(20000)) xdotool.Kill(); Thread.Sleep(500); }
    }

    [Fact]
    public void UninstallRemovesRecordedFilesKeyAndFolder() {
      string parent = Path.Combine(TestProfile.NewFolder(), "MelnoTor"), folder = Path.Combine(parent, "GartaNia Desktop Player");
      Install(folder);
      // An in-process install copies the test runner as Uninstall.exe; the uninstaller is Setup.exe.
      File.Copy(typeof(Installer).Assembly.Location, Path.Combine(folder, "Uninstall.exe"), true);

      var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "Uninstall.exe") + "\"") { UseShellExecute = false };
      // The stubs folder four levels above the test assembly goes first on PATH, so commands the
      // uninstaller starts are looked up there before the system copies.
      string stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(SetupTests).Assembly.Location), "../../../../stubs"));
      start.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
      using (var uninstall = Process.Start(start)) {
        Answer("GartaNia Desktop Player Uninstall", uninstall);
        Assert.True(uninstall.WaitForExit(30000));
      }
      // Polls up to 100 × 100 ms, as the parent folder may still exist right after the uninstaller
      // exits; both the install folder and its MelnoTor parent must be gone.
      for (int i = 0; i < 100 && Directory.Exists(parent); i++) Thread.Sleep(100);
      Assert.False(Directory.Exists(parent));
      Assert.Null(SetupInfo.ExistingInstallFolder());
    }

    [Fact]
    public void FailedInstallRollsBackNewFolderAndRestoresReplacedFile() {
      // Windows Script Host does not exist here, so a requested shortcut fails the install.
      string fresh = Path.Combine(TestProfile.NewFolder(), "Player");
      Assert.ThrowsAny<Exception>(() => Install(fresh, desktop: true));
      // A failed install into a new folder leaves no folder behind.
      Assert.False(Directory.Exists(fresh));

      string existing = TestProfile.NewFolder();
      string exe = Path.Combine(existing, "GartaNiaDesktopPlayer.exe");
      File.WriteAllText(exe, "previous version");
      Assert.ThrowsAny<Exception>(() => Install(existing, desktop: true));
      Assert.Equal("previous version", File.ReadAllText(exe));
      // In an existing folder the replaced executable gets its old content back and no other file
      // is left.
      Assert.Equal(new[] { exe }, Directory.GetFiles(existing, "*", SearchOption.AllDirectories));
    }

    static string ValidateFolder(string folder) {
      var method = typeof(WizardForm).GetMethod("ValidateFolder", BindingFlags.NonPublic | BindingFlags.Static);
      // ValidateFolder is private static; it returns null for an acceptable folder and an error
      // message otherwise.
      return (string)method.Invoke(null, new object[] { folder });
    }

    [Fact]
    public void WizardFolderChecks() {
      Assert.Equal("Enter an installation folder.", ValidateFolder(""));
      Assert.StartsWith("Enter a full path", ValidateFolder("Apps/GartaNia"));
      Assert.Equal("Please choose a folder, not the root of a drive.", ValidateFolder("/"));
      string foreign = TestProfile.NewFolder();
      File.WriteAllText(Path.Combine(foreign, "notes.txt"), "x");
      Assert.StartsWith("That folder already contains other files.", ValidateFolder(foreign));
      string installed = TestProfile.NewFolder();
      File.WriteAllText(Path.Combine(installed, "install-manifest.txt"), "#");
      File.WriteAllText(Path.Combine(installed, "notes.txt"), "x");
      // A folder holding install-manifest.txt counts as an earlier install, so extra files there
      // are allowed; a not yet existing subfolder is accepted too.
      Assert.Null(ValidateFolder(installed));
      Assert.Null(ValidateFolder(Path.Combine(foreign, "new")));
    }
  }
}
