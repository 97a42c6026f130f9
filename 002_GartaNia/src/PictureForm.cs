/*
 * Keeps a 320×240 bitmap that SstvEvent messages fill in. "start" swaps in a black bitmap, "rows"
 * writes decoded RGBA rows into it, and "end" saves it as a PNG when at least one row arrived.
 * Saving writes into a History folder under Settings.DataFolder, prunes that folder to the newest
 * Keep files by name, copies the file to the configured save folder and raises Completed with the
 * History path. The check box reports user changes through AutoChanged, except while Configure
 * sets it from settings.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GartaNia {
  /// <summary>
  /// The SSTV picture window: shows the Robot 36 picture as it arrives, saves it in the History
  /// folder (the newest 50 are kept) and in the user's save folder, and shows saved pictures.
  /// Closing by the user only hides the window.
  /// </summary>
  public sealed class PictureForm : Form {
    const int PictureWidth = 320, PictureHeight = 240, Keep = 50;
    readonly PictureBox view = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
    readonly Label state = Theme.Label("Waiting for a Robot 36 transmission.", 10);
    readonly CheckBox auto = new CheckBox { Text = "Open automatically when a picture starts", Dock = DockStyle.Fill, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat };
    Settings settings;
    Bitmap image;
    int rows;
    /// <summary>
    /// Set only while Configure writes auto.Checked, so that programmatic change is not raised back
    /// through AutoChanged.
    /// </summary>
    bool configuring;

    public event Action<bool> AutoChanged;
    public event Action<string> Completed;

    public PictureForm(Settings settings) {
      Text = "SSTV Picture · Robot 36";
      Theme.Apply(this);
      ClientSize = new Size(660, 560);
      MinimumSize = new Size(360, 340);
      var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), RowCount = 3, ColumnCount = 1 };
      panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
      panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
      state.Dock = DockStyle.Fill; state.TextAlign = ContentAlignment.MiddleLeft;
      panel.Controls.Add(view, 0, 0); panel.Controls.Add(state, 0, 1); panel.Controls.Add(auto, 0, 2);
      Controls.Add(panel);
      auto.CheckedChanged += delegate { if (!configuring && AutoChanged != null) AutoChanged(auto.Checked); };
      FormClosing += delegate(object s, FormClosingEventArgs e) { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
      Configure(settings);
    }

    public void Configure(Settings settings) {
      this.settings = settings;
      configuring = true; auto.Checked = settings.AutoOpen; configuring = false;
    }

    public void Receive(SstvEvent e) {
      switch (e.Type) {
        case "start":
          var blank = new Bitmap(PictureWidth, PictureHeight, PixelFormat.Format32bppArgb);
          using (var g = Graphics.FromImage(blank)) g.Clear(Color.Black);
          Display(blank); rows = 0;
          state.Text = "Receiving a Robot 36 image…";
          break;
        case "rows":
          // Rows that arrive while no bitmap exists are dropped.
          if (image == null) return;
          Write(e.First, e.Count, e.Pixels); rows += e.Count;
          view.Invalidate();
          break;
        case "end":
          state.Text = e.Detail;
          // Only a picture that got at least one row since its start is saved, and rows is reset
          // so a second end does not save it again.
          if (rows > 0 && image != null) Save(e.Outcome);
          rows = 0;
          break;
        case "unsupported":
          state.Text = "VIS code " + e.Code + " is not Robot 36; that transmission is not decoded.";
          break;
      }
    }

    /// <summary>Shows a saved picture without keeping its file open.</summary>
    public void LoadHistory(string path) {
      // The bitmap is copied out of the stream-backed image before the file and image are
      // disposed, because a GDI+ Image made by FromStream needs its stream open for its whole
      // lifetime.
      using (var file = File.OpenRead(path))
      using (var saved = Image.FromStream(file))
        Display(new Bitmap(saved));
      state.Text = Path.GetFileName(path);
      Show(); Activate();
    }

    void Display(Bitmap next) {
      // The old bitmap is disposed only after the PictureBox points at the new one, so the view
      // never paints a disposed image.
      var old = image; image = next; view.Image = next;
      if (old != null) old.Dispose();
    }

    /// <summary>Pixels are RGBA rows; the bitmap keeps BGRA in memory.</summary>
    void Write(int first, int count, byte[] pixels) {
      // The whole picture is locked even when only a few rows change. Each row is converted into
      // line and copied to Scan0 + (first + row) * Stride. Pixels holds count rows of PictureWidth
      // × 4 bytes starting at row first, and first + count has to stay within PictureHeight.
      var data = image.LockBits(new Rectangle(0, 0, PictureWidth, PictureHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
      try {
        var line = new byte[PictureWidth * 4];
        for (int row = 0; row < count; row++) {
          for (int x = 0; x < PictureWidth; x++) {
            int o = (row * PictureWidth + x) * 4;
            // Red and blue swap places: source bytes R, G, B, A at o..o+3 land as B, G, R, A. For
            // example, pixel x = 1 of row 0 reads pixels[4..7] and writes line[4..7].
            line[x * 4] = pixels[o + 2]; line[x * 4 + 1] = pixels[o + 1];
            line[x * 4 + 2] = pixels[o]; line[x * 4 + 3] = pixels[o + 3];
          }
          Marshal.Copy(line, 0, data.Scan0 + (first + row) * data.Stride, line.Length);
        }
      } finally { image.UnlockBits(data); }
    }

    void Save(string outcome) {
      string history = Path.Combine(Settings.DataFolder, "History");
      Directory.CreateDirectory(history);
      // The time stamp leads the name, so names sort oldest first.
      string name = "Robot36-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") +
        (outcome == "partial" || outcome == "damaged" ? "-" + outcome : "") + ".png";
      string path = Path.Combine(history, name);
      image.Save(path, ImageFormat.Png);
      // Under ordinal comparison the names sort by their time stamp, so the first Length - Keep
      // entries are the oldest. With 53 files, indexes 0 to 2 are deleted. A file that cannot be
      // deleted is logged and left in place.
      var saved = Directory.GetFiles(history, "*.png");
      Array.Sort(saved, StringComparer.Ordinal);
      for (int i = 0; i < saved.Length - Keep; i++) {
        try { File.Delete(saved[i]); } catch (Exception ex) { Log.Write("History: " + ex.Message); }
      }
      // The copy overwrites a same-named file in the save folder. A failure here is logged and
      // does not stop the History save or the Completed event.
      try {
        Directory.CreateDirectory(settings.SaveFolder);
        File.Copy(path, Path.Combine(settings.SaveFolder, name), true);
      } catch (Exception ex) { Log.Write("Save folder: " + ex.Message); }
      if (Completed != null) Completed(path);
    }

    protected override void Dispose(bool d) { if (d && image != null) image.Dispose(); base.Dispose(d); }
  }
}
