/*
 * Checks the desktop windows: the /preview start writes layout snapshots, PictureForm saves
 * pictures built from SSTV events into History and the save folder, MainForm's tray menu mutes and
 * exits, and SettingsForm returns an edited copy or refuses a bad URL. Parallel test runs are
 * turned off for the assembly because the tests share the temporary profile, its settings file and
 * the History folder, which each instance empties first.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GartaNia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
  public class WindowTests {
    readonly string history;

    public WindowTests() {
      TestProfile.Use();
      history = Path.Combine(Settings.DataFolder, "History");
      if (Directory.Exists(history)) Directory.Delete(history, true);
    }

    [Fact]
    public void PreviewStartWritesSnapshots() {
      string folder = Path.Combine(TestProfile.NewFolder(), "out");
      string exe = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "GartaNiaDesktopPlayer.exe");
      // Runs the player executable under mono with /preview, the target path for Main.png and
      // /incoming, and waits up to two minutes; six PNG files wider than 300 pixels and a six-line
      // Layout-Snapshots.txt are expected beside it.
      var start = new ProcessStartInfo("mono", "\"" + exe + "\" /preview \"" + Path.Combine(folder, "Main.png") + "\" /incoming") { UseShellExecute = false };
      using (var p = Process.Start(start)) Assert.True(p.WaitForExit(120000));
      foreach (string name in new[] { "Main.png", "Main-Minimum.png", "Main-Large.png", "SSTV-Window.png", "Message-Panel.png", "Settings.png" })
        using (var image = Image.FromFile(Path.Combine(folder, name))) Assert.True(image.Width > 300);
      Assert.Equal(6, File.ReadAllLines(Path.Combine(folder, "Layout-Snapshots.txt")).Length);
    }

    /// <summary>
    /// Builds count rows of 320 pixels as R, G, B and 255 alpha bytes, the layout rows events
    /// carry.
    /// </summary>
    static byte[] Rows(int count, byte r, byte g, byte b) {
      var pixels = new byte[320 * count * 4];
      for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = r; pixels[i + 1] = g; pixels[i + 2] = b; pixels[i + 3] = 255; }
      return pixels;
    }

    [Fact]
    public void PictureIsSavedInHistoryAndSaveFolder() {
      var settings = new Settings { SaveFolder = Path.Combine(TestProfile.NewFolder(), "Pictures") };
      using (var form = new PictureForm(settings)) {
        string completed = null;
        form.Completed += p => completed = p;
        form.Receive(new SstvEvent { Type = "start" });
        form.Receive(new SstvEvent { Type = "rows", First = 2, Count = 2, Pixels = Rows(2, 200, 100, 50) });
        form.Receive(new SstvEvent { Type = "end", Outcome = "complete", Detail = "Picture received.", Rows = 240 });

        // The finished picture goes into History, with no partial in its name, and a copy of the
        // same name into SaveFolder.
        Assert.Equal(history, Path.GetDirectoryName(completed));
        Assert.DoesNotContain("partial", completed);
        using (var saved = new Bitmap(completed)) {
          Assert.Equal(new Size(320, 240), saved.Size);
          // Only rows 2 and 3 were received, so pixel (7, 3) has their colour and row 1 stays
          // opaque black in the full 320 × 240 picture.
          Assert.Equal(Color.FromArgb(255, 200, 100, 50), saved.GetPixel(7, 3));
          Assert.Equal(Color.FromArgb(255, 0, 0, 0), saved.GetPixel(7, 1));
        }
        Assert.True(File.Exists(Path.Combine(settings.SaveFolder, Path.GetFileName(completed))));

        form.Receive(new SstvEvent { Type = "start" });
        form.Receive(new SstvEvent { Type = "rows", First = 0, Count = 1, Pixels = Rows(1, 1, 2, 3) });
        form.Receive(new SstvEvent { Type = "end", Outcome = "damaged", Detail = "Picture received with damaged rows." });
        Assert.Contains("damaged", Path.GetFileName(completed));
      }
    }

    [Fact]
    public void HistoryKeepsFiftyAndUnsupportedOrEmptySavesNothing() {
      var settings = new Settings { SaveFolder = TestProfile.NewFolder() };
      using (var form = new PictureForm(settings)) {
        int completed = 0;
        form.Completed += p => completed++;
        // An unsupported event, and a start followed by an end with no rows, save nothing and
        // raise no Completed.
        form.Receive(new SstvEvent { Type = "unsupported", Code = 44 });
        form.Receive(new SstvEvent { Type = "start" });
        form.Receive(new SstvEvent { Type = "end", Outcome = "partial", Detail = "Reception stopped." });
        Assert.Equal(0, completed);
        Assert.False(Directory.Exists(history) && Directory.GetFiles(history).Length > 0);

        Directory.CreateDirectory(history);
        // Fifty old files named by i, from Robot36-20200101-000000-0000000.png to the one ending
        // 000049-0000000.png, fill History; after one more partial picture the count must still be
        // 50, with the i = 0 file, first by name, removed and the new one ending in -partial.
        for (int i = 0; i < 50; i++) File.WriteAllText(Path.Combine(history, "Robot36-20200101-0000" + i.ToString("00") + "-0000000.png"), "old");
        form.Receive(new SstvEvent { Type = "start" });
        form.Receive(new SstvEvent { Type = "rows", First = 0, Count = 1, Pixels = Rows(1, 9, 9, 9) });
        form.Receive(new SstvEvent { Type = "end", Outcome = "partial", Detail = "Picture signal lost." });
        var files = Directory.GetFiles(history).Select(Path.GetFileName).ToArray();
        Assert.Equal(50, files.Length);
        Assert.DoesNotContain("Robot36-20200101-000000-0000000.png", files);
        Assert.Single(files, f => f.EndsWith("-partial.png"));
      }
    }

    static object Field(object owner, string name) {
      return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    [Fact]
    public void TrayMenuMutesWhileHiddenAndExitSavesFaderVolume() {
      // Settings with Tray on and volume 65 are saved before the form loads them.
      new Settings { Tray = true, Volume = 65 }.Save();
      var form = new MainForm();
      form.Show();
      // Minimised with Tray on, the window hides itself; Xvfb has no window manager to minimise it.
      form.Hide();
      var menu = ((NotifyIcon)Field(form, "tray")).ContextMenuStrip.Items.Cast<ToolStripItem>();
      // Mute from the tray menu must mute the receiver and relabel the window's button Unmute.
      menu.Single(i => i.Text == "Mute").PerformClick();
      Assert.True(((Receiver)Field(form, "receiver")).Muted);
      Assert.NotNull(ButtonOf(form, "Unmute"));

      ((TrackBar)Field(form, "volume")).Value = 23;
      menu.Single(i => i.Text == "Exit").PerformClick();
      // Pumps the message loop every 20 ms for up to 10 seconds so the Exit handler can close and
      // dispose the form.
      for (var until = DateTime.UtcNow.AddSeconds(10); !form.IsDisposed && DateTime.UtcNow < until; System.Threading.Thread.Sleep(20)) Application.DoEvents();
      Assert.True(form.IsDisposed);
      Assert.Equal(23, Settings.Load().Volume);
    }

    /// <summary>
    /// Controls.Find searches all nested controls by Name; Single fails unless exactly one matches.
    /// </summary>
    static T Find<T>(Form form, string name) where T : Control { return (T)form.Controls.Find(name, true).Single(); }

    static Button ButtonOf(Control parent, string text) {
      foreach (Control c in parent.Controls) {
        if (c is Button && c.Text == text) return (Button)c;
        var inner = ButtonOf(c, text); if (inner != null) return inner;
      }
      return null;
    }

    [Fact]
    public void SettingsOkReturnsEditedCopyAndSavesNothing() {
      string file = Path.Combine(Settings.DataFolder, "settings.json");
      // Deleting settings.json first lets the end of the test prove OK wrote nothing.
      if (File.Exists(file)) File.Delete(file);
      var given = new Settings();
      using (var form = new SettingsForm(given)) {
        form.Show();
        Find<TextBox>(form, "MainUrl").Text = "http://127.0.0.1:8000/stream.mp3";
        Find<CheckBox>(form, "AutoFailover").Checked = false;
        Find<ComboBox>(form, "DecodeChannel").SelectedItem = "Mono";
        Find<ComboBox>(form, "SharedTitleMode").SelectedItem = "Songs";
        Find<NumericUpDown>(form, "ScrollSpeed").Value = 120;
        ButtonOf(form, "OK").PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("http://127.0.0.1:8000/stream.mp3", form.Settings.MainUrl);
        Assert.False(form.Settings.AutoFailover);
        Assert.Equal("Mono", form.Settings.DecodeChannel);
        Assert.Equal("Songs", form.Settings.SharedTitleMode);
        Assert.Equal(120, form.Settings.ScrollSpeed);
        // Device, not touched in the form, is expected at -1.
        Assert.Equal(-1, form.Settings.Device);
      }
      // The settings object passed in keeps its default main URL, so the form edited a copy.
      Assert.Equal(Settings.MainDefault, given.MainUrl);
      Assert.False(File.Exists(file));
    }

    [Fact]
    public void SettingsRefusesBadMainUrlAndStaysOpen() {
      var given = new Settings();
      using (var form = new SettingsForm(given))
      using (var dismiss = new Timer { Interval = 200 }) {
        string shown = null;
        // Closes the warning box that OK opens.
        dismiss.Tick += delegate {
          // Every open form other than the settings form is closed, recording its first control
          // text containing http, or else its title.
          foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            if (f != form) { shown = f.Controls.Cast<Control>().Select(c => c.Text).FirstOrDefault(t => t.Contains("http")) ?? f.Text; f.Close(); }
        };
        form.Show();
        Find<TextBox>(form, "MainUrl").Text = "gartania";
        dismiss.Start();
        ButtonOf(form, "OK").PerformClick();
        Assert.NotNull(shown);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        Assert.True(form.Visible);
      }
      Assert.Equal(Settings.MainDefault, given.MainUrl);
    }
  }
}
