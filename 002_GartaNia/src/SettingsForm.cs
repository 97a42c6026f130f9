/*
 * Builds a two-column grid of labelled controls from a copy of the settings. OK writes every
 * control back into that copy and runs its Validate. An ArgumentException from Validate is shown
 * and keeps the dialog open; otherwise the dialog closes with OK. Cancel closes with
 * DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NAudio.Wave;

namespace GartaNia {
  /// <summary>
  /// Edits a copy of the player's settings. OK validates the copy and closes with DialogResult.OK;
  /// a bad address is shown and the dialog stays open. The volume stays on the main window.
  /// </summary>
  public sealed class SettingsForm : Form {
    readonly Settings edited;
    /// <summary>
    /// AutoScroll lets the rows scroll once they outgrow the fixed 620×640 client area.
    /// </summary>
    readonly TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(12) };
    readonly TextBox mainUrl, reserveUrl, messageFeed, songFeed, saveFolder;
    readonly CheckBox autoFailover, autoRecoverMain, enableSstv, autoOpen, quietPictures, enableMessages, messageSound, tray;
    readonly ComboBox device, decodeChannel, sharedTitleMode;
    readonly NumericUpDown scrollSpeed;

    /// <summary>The edited copy; the caller's settings are never changed.</summary>
    public Settings Settings { get { return edited; } }

    public SettingsForm(Settings settings) {
      edited = settings.Copy();
      Text = "GartaNia Settings";
      Theme.Apply(this);
      FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent;
      ClientSize = new Size(620, 640);
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

      mainUrl = Field("Main stream URL", "MainUrl", edited.MainUrl);
      reserveUrl = Field("Reserve stream URL", "ReserveUrl", edited.ReserveUrl);
      autoFailover = Check("Switch to the reserve stream when the main stream fails", "AutoFailover", edited.AutoFailover);
      autoRecoverMain = Check("Return to the main stream once it answers again", "AutoRecoverMain", edited.AutoRecoverMain);
      device = Choice("Output device", "Device", Devices());
      // Item 0 is Default and item k + 1 is device k, so Device -1 selects Default and Device 2
      // selects item 3. A Device past the list, or below -1, falls back to Default.
      device.SelectedIndex = edited.Device + 1 < device.Items.Count ? Math.Max(0, edited.Device + 1) : 0;
      enableSstv = Check("Decode Robot 36 SSTV pictures", "EnableSstv", edited.EnableSstv);
      autoOpen = Check("Open the picture window when a picture starts", "AutoOpen", edited.AutoOpen);
      quietPictures = Check("Silence the speakers while a picture is received", "QuietPictures", edited.QuietPictures);
      decodeChannel = Choice("SSTV channel", "DecodeChannel", new[] { "Left", "Right", "Mono" });
      // A stored value that is not among the items leaves the box unselected, and Accept then
      // writes null for it.
      decodeChannel.SelectedItem = edited.DecodeChannel;
      enableMessages = Check("Show station messages", "EnableMessages", edited.EnableMessages);
      messageSound = Check("Play a sound for new messages", "MessageSound", edited.MessageSound);
      tray = Check("Minimize to the notification area", "Tray", edited.Tray);
      // NumericUpDown throws ArgumentOutOfRangeException for a Value outside 15..150, so a stored
      // ScrollSpeed has to be in that range already.
      scrollSpeed = new NumericUpDown { Name = "ScrollSpeed", Minimum = 15, Maximum = 150, Value = edited.ScrollSpeed, Width = 80, BackColor = Theme.Panel, ForeColor = Theme.Text };
      Row("Ticker speed", scrollSpeed);
      messageFeed = Field("Message feed URL (optional)", "MessageFeed", edited.MessageFeed);
      songFeed = Field("Song feed URL (optional)", "SongFeed", edited.SongFeed);
      sharedTitleMode = Choice("Stream titles", "SharedTitleMode", new[] { "Songs", "Messages", "Ignore" });
      sharedTitleMode.SelectedItem = edited.SharedTitleMode;
      saveFolder = Field("Picture save folder", "SaveFolder", edited.SaveFolder);
      // The empty Label fills the caption column, so Browse sits in the value column under the
      // folder box.
      grid.Controls.Add(new Label()); grid.Controls.Add(Theme.Button("Browse…", (s, e) => Browse()));

      // With right-to-left flow, Cancel, added first, lands at the right edge and OK sits to its
      // left.
      var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
      var cancel = Theme.Button("Cancel", (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
      var ok = Theme.Button("OK", (s, e) => Accept());
      buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
      // The grid is added before the buttons. WinForms docks later-added controls first, so the
      // bottom panel takes its 48 pixels and the filled grid gets the rest.
      Controls.Add(grid); Controls.Add(buttons);
      // Enter runs the OK handler and Esc runs the Cancel handler.
      AcceptButton = ok; CancelButton = cancel;
    }

    /// <summary>
    /// Names carry their WaveOut index so that list positions match Accept's SelectedIndex - 1. If
    /// enumeration throws partway, the names gathered so far are kept and the error is logged.
    /// </summary>
    static string[] Devices() {
      var names = new System.Collections.Generic.List<string> { "Default" };
      try {
        for (int n = 0; n < WaveOut.DeviceCount; n++) names.Add(n + ": " + WaveOut.GetCapabilities(n).ProductName);
      } catch (Exception e) { Log.Write("Output devices: " + e.Message); }
      return names.ToArray();
    }

    /// <summary>
    /// Each row adds two controls, which the two-column grid places as caption then value.
    /// </summary>
    void Row(string label, Control control) {
      var caption = Theme.Label(label, 9);
      caption.Dock = DockStyle.Fill; caption.TextAlign = ContentAlignment.MiddleLeft;
      grid.Controls.Add(caption); grid.Controls.Add(control);
    }

    TextBox Field(string label, string name, string value) {
      var box = new TextBox { Name = name, Text = value, Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
      Row(label, box); return box;
    }

    CheckBox Check(string text, string name, bool value) {
      var box = new CheckBox { Name = name, Text = text, Checked = value, AutoSize = true, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat };
      // Check puts an empty label in the caption column, so the check box's own text serves as its
      // label.
      grid.Controls.Add(new Label()); grid.Controls.Add(box); return box;
    }

    ComboBox Choice(string label, string name, string[] items) {
      var box = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, BackColor = Theme.Panel, ForeColor = Theme.Text };
      box.Items.AddRange(items); Row(label, box); return box;
    }

    void Browse() {
      // The dialog opens at the folder currently typed in the box, and a cancelled dialog leaves
      // the text unchanged.
      using (var d = new FolderBrowserDialog { Description = "Folder for received pictures", SelectedPath = saveFolder.Text, ShowNewFolderButton = true })
        if (d.ShowDialog(this) == DialogResult.OK) saveFolder.Text = d.SelectedPath;
    }

    void Accept() {
      edited.MainUrl = mainUrl.Text.Trim(); edited.ReserveUrl = reserveUrl.Text.Trim();
      edited.AutoFailover = autoFailover.Checked; edited.AutoRecoverMain = autoRecoverMain.Checked;
      // SelectedIndex 0 (Default) stores -1, and item 3 stores device 2.
      edited.Device = device.SelectedIndex - 1;
      edited.EnableSstv = enableSstv.Checked; edited.AutoOpen = autoOpen.Checked; edited.QuietPictures = quietPictures.Checked;
      edited.DecodeChannel = (string)decodeChannel.SelectedItem;
      edited.EnableMessages = enableMessages.Checked; edited.MessageSound = messageSound.Checked; edited.Tray = tray.Checked;
      edited.ScrollSpeed = (int)scrollSpeed.Value;
      edited.MessageFeed = messageFeed.Text.Trim(); edited.SongFeed = songFeed.Text.Trim();
      edited.SharedTitleMode = (string)sharedTitleMode.SelectedItem;
      edited.SaveFolder = saveFolder.Text.Trim();
      // Only ArgumentException is caught. Its message is shown and the dialog stays open with the
      // entered values still in the controls.
      try { edited.Validate(); }
      catch (ArgumentException e) {
        MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      DialogResult = DialogResult.OK; Close();
    }
  }
}
