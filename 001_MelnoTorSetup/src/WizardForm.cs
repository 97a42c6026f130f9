/*
 * Runs the install as a single dialog. The constructor creates the controls for every page once,
 * and ShowPage shows or hides them, sets the button states and texts, and repaints the step list.
 * NextClicked moves from Welcome to Folder to Shortcuts, validating the folder and asking
 * Installer whether the app is running before StartInstall. The install runs on a background
 * thread. Progress and the final result return to the UI thread through BeginInvoke, and
 * InstallFinished stores the outcome in _installOk and _installedFolder for the Finish page.
 * Closing is refused while that thread is still alive on the Installing page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MelnoTor.Setup {
    /// <summary>The 5-step install wizard.</summary>
    internal sealed class WizardForm : Form {
        /// <summary>
        /// The order of these members matters: PaintSide compares the numeric value of _page with
        /// the index in its step-name array, so the members must stay in the same order as those
        /// five names.
        /// </summary>
        enum Page { Welcome, Folder, Shortcuts, Installing, Finish }
        Page _page = Page.Welcome;

        readonly Panel _side;
        readonly Panel _content;
        readonly Button _back, _next, _cancel;
        readonly Label _title, _body;
        readonly TextBox _folder;
        readonly Button _browse;
        readonly Label _folderNote;
        readonly CheckBox _desktop, _startMenu, _launch;
        readonly ProgressBar _bar;
        readonly Label _barText;
        readonly Image _logo;
        /// <summary>
        /// Set by StartInstall and checked by OnFormClosing to block closing while the install is
        /// still running.
        /// </summary>
        Thread _worker;
        /// <summary>
        /// Written only by InstallFinished. Until then it is false, which keeps the launch check
        /// box hidden and the failure title on Finish.
        /// </summary>
        bool _installOk;
        string _installedFolder;

        public WizardForm() {
            // Scaling is done by hand through Ui.Px instead of WinForms autoscaling, so Ui.Scale
            // must be set here before any Px call below. At 144 DPI it becomes 1.5 and the 620 by
            // 400 client area becomes 930 by 600. At 96 DPI or less it stays 1.
            AutoScaleMode = AutoScaleMode.None;
            using (Graphics g = CreateGraphics())
                Ui.Scale = Math.Max(1f, g.DpiX / 96f);

            Text = SetupInfo.Product + " " + SetupInfo.Version + " Setup";
            // Uses the executable's own icon. Any failure leaves the default form icon in place.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Charcoal;
            ForeColor = Ui.Steel;
            Font = new Font("Segoe UI", 9.75f);
            ClientSize = new Size(Ui.Px(620), Ui.Px(400));

            // May be null when the resource is missing, in which case PaintSide skips drawing the
            // logo.
            _logo = Ui.LoadPng("SetupLogo.png");

            // Left rail
            _side = new Panel { Bounds = new Rectangle(0, 0, Ui.Px(180), Ui.Px(350)), BackColor = Ui.Graphite };
            // The rail's content is drawn entirely in PaintSide. The rail (180) and the content
            // panel (440) together fill the 620-wide client area, and both are 350 high, which
            // leaves 50 for the button bar.
            _side.Paint += PaintSide;
            Controls.Add(_side);

            // Right content area
            _content = new Panel { Bounds = new Rectangle(Ui.Px(180), 0, Ui.Px(440), Ui.Px(350)), BackColor = Ui.Charcoal };
            Controls.Add(_content);

            _title = new Label {
                Bounds = new Rectangle(Ui.Px(24), Ui.Px(22), Ui.Px(396), Ui.Px(30)),
                Font = new Font("Segoe UI Semibold", 13f),
                ForeColor = Ui.PaleBlue,
            };
            _content.Controls.Add(_title);
            _body = new Label {
                Bounds = new Rectangle(Ui.Px(24), Ui.Px(60), Ui.Px(396), Ui.Px(110)),
                ForeColor = Ui.Steel,
            };
            _content.Controls.Add(_body);

            // Folder page
            _folder = new TextBox {
                Bounds = new Rectangle(Ui.Px(24), Ui.Px(178), Ui.Px(300), Ui.Px(26)),
                BackColor = Ui.Field, ForeColor = Ui.Steel, BorderStyle = BorderStyle.FixedSingle,
            };
            // Prefills the folder recorded by a previous install if the uninstall key has one,
            // otherwise the default Program Files path.
            string remembered = SetupInfo.ExistingInstallFolder();
            _folder.Text = remembered != null ? remembered : SetupInfo.DefaultFolder;
            _content.Controls.Add(_folder);
            _browse = Ui.MakeButton("Browse…", false);
            _browse.Location = new Point(Ui.Px(332), Ui.Px(176));
            _browse.Size = new Size(Ui.Px(88), Ui.Px(28));
            _browse.Click += BrowseClicked;
            _content.Controls.Add(_browse);
            _folderNote = new Label {
                Bounds = new Rectangle(Ui.Px(24), Ui.Px(212), Ui.Px(396), Ui.Px(90)),
                ForeColor = Ui.SteelDim, Font = new Font("Segoe UI", 8.25f),
            };
            _content.Controls.Add(_folderNote);

            // Shortcut page
            _desktop = MakeCheck("Create a desktop shortcut", 182);
            _startMenu = MakeCheck("Create a Start menu shortcut (" + SetupInfo.Publisher + " folder)", 210);
            _desktop.Checked = _startMenu.Checked = true;

            // Progress page
            _bar = new ProgressBar {
                Bounds = new Rectangle(Ui.Px(24), Ui.Px(186), Ui.Px(396), Ui.Px(22)),
                Minimum = 0, Maximum = 1000,
            };
            // The 0 to 1000 range matches the progress callback in StartInstall, which maps a 0 to
            // 1 fraction to thousandths.
            _content.Controls.Add(_bar);
            _barText = new Label {
                Bounds = new Rectangle(Ui.Px(24), Ui.Px(214), Ui.Px(396), Ui.Px(80)),
                ForeColor = Ui.SteelDim, AutoEllipsis = true,
            };
            _content.Controls.Add(_barText);

            // Finish page
            _launch = MakeCheck("Launch " + SetupInfo.Product + " now", 186);
            _launch.Checked = true;

            // Bottom button bar
            Panel bar = new Panel {
                Bounds = new Rectangle(0, Ui.Px(350), Ui.Px(620), Ui.Px(50)),
                BackColor = Color.FromArgb(0x14, 0x17, 0x1C),
            };
            Controls.Add(bar);
            _back = Ui.MakeButton("< Back", false);
            _next = Ui.MakeButton("Next >", true);
            _cancel = Ui.MakeButton("Cancel", false);
            _cancel.Location = new Point(Ui.Px(508), Ui.Px(10));
            // The buttons are placed right to left from Cancel: Next sits 110 scaled pixels left
            // of Cancel, and Back 102 left of Next. At scale 1 this gives Cancel at 508, Next at
            // 398 and Back at 296.
            _next.Location = new Point(_cancel.Left - Ui.Px(110), Ui.Px(10));
            _back.Location = new Point(_next.Left - Ui.Px(102), Ui.Px(10));
            bar.Controls.Add(_back); bar.Controls.Add(_next); bar.Controls.Add(_cancel);
            // Back is enabled only on Folder and Shortcuts, so this leads from Shortcuts to Folder
            // and from Folder to Welcome.
            _back.Click += delegate { GoTo(_page == Page.Shortcuts ? Page.Folder : Page.Welcome); };
            _next.Click += NextClicked;
            // This close still passes through OnFormClosing.
            _cancel.Click += delegate { Close(); };

            // Enter triggers Next on every page where it is enabled, including Install on the
            // Shortcuts page.
            AcceptButton = _next;
            ShowPage(Page.Welcome);
        }

        /// <summary>
        /// Adds a check box to the content panel at the given unscaled y and leaves its visibility
        /// for ShowPage to decide.
        /// </summary>
        private CheckBox MakeCheck(string text, int y) {
            CheckBox c = new CheckBox { Text = text, Bounds = new Rectangle(Ui.Px(24), Ui.Px(y), Ui.Px(396), Ui.Px(24)), ForeColor = Ui.Steel, FlatStyle = FlatStyle.Flat };
            _content.Controls.Add(c);
            return c;
        }

        private void PaintSide(object sender, PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            if (_logo != null)
                g.DrawImage(_logo, new Rectangle(Ui.Px(25), Ui.Px(40), Ui.Px(130), Ui.Px(130)));
            using (Font f = new Font("Segoe UI", 14f, FontStyle.Bold))
                TextRenderer.DrawText(g, SetupInfo.Publisher, f, new Rectangle(0, Ui.Px(178), _side.Width, Ui.Px(30)), Ui.Steel, TextFormatFlags.HorizontalCenter);
            using (Font f = new Font("Segoe UI", 8.25f))
                TextRenderer.DrawText(g, SetupInfo.Product + "\nVersion " + SetupInfo.Version, f, new Rectangle(Ui.Px(8), Ui.Px(214), _side.Width - Ui.Px(16), Ui.Px(40)), Ui.SteelDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);

            // Step list
            string[] steps = { "Welcome", "Folder", "Shortcuts", "Install", "Finish" };
            int y = Ui.Px(262);
            using (Font stepFont = new Font("Segoe UI", 8.25f)) {
                for (int i = 0; i < steps.Length; i++) {
                    // The active marker follows the enum value. For example, on Shortcuts (value
                    // 2) the third name gets the arrow and the pale blue colour.
                    bool active = ((int)_page) == i;
                    TextRenderer.DrawText(g, (active ? "▶ " : "   ") + steps[i], stepFont, new Point(Ui.Px(40), y), active ? Ui.PaleBlue : Ui.SteelDim);
                    y += Ui.Px(16);
                }
            }
        }

        private void GoTo(Page p) { ShowPage(p); }

        private void ShowPage(Page p) {
            _page = p;
            bool folder = (p == Page.Folder);
            // Each page's own controls are visible only on that page. All other controls stay
            // built but hidden.
            _folderNote.Visible = _browse.Visible = _folder.Visible = folder;
            bool shortcuts = (p == Page.Shortcuts);
            _desktop.Visible = _startMenu.Visible = shortcuts;
            bool progress = (p == Page.Installing);
            _bar.Visible = _barText.Visible = progress;
            // The launch check box appears on Finish only after a successful install.
            _launch.Visible = (p == Page.Finish && _installOk);

            // Back works only on the two middle pages. Next is off while installing, and Cancel is
            // off from Installing onward, so Finish is the only way out after an install.
            _back.Enabled = (p == Page.Folder || p == Page.Shortcuts);
            _next.Enabled = (p != Page.Installing);
            _cancel.Enabled = (p != Page.Installing && p != Page.Finish);
            _next.Text = p == Page.Shortcuts ? "Install" : (p == Page.Finish ? "Finish" : "Next >");

            switch (p) {
                case Page.Welcome:
                    _title.Text = "Welcome";
                    _body.Text = "This wizard installs " + SetupInfo.Product + " " + SetupInfo.Version + " by " + SetupInfo.Publisher + ".\n\n" +
                        "It includes the program, its bundled 64-bit MP3 encoder (LAME 3.100) and licence files. " +
                        "Windows 10 or 11 (64-bit) with .NET Framework 4.8 is required.\n\nClick Next to continue.";
                    break;
                case Page.Folder:
                    _title.Text = "Choose installation folder";
                    _body.Text = "Setup will install " + SetupInfo.Product + " in this folder. To use a different folder, type it or click Browse.";
                    // Reads the registry again each time the Folder page is shown.
                    _folderNote.Text = "Your settings and logs are stored separately in your user profile and are kept if you reinstall or uninstall." +
                        (SetupInfo.ExistingInstallFolder() != null ? "\n\nAn existing installation was found; it will be updated in place." : "");
                    break;
                case Page.Shortcuts:
                    _title.Text = "Shortcuts";
                    // Shows the trimmed text as typed. StartInstall resolves it to a full path
                    // only later.
                    _body.Text = "Choose where Setup should create shortcuts to " + SetupInfo.Product + ".\n\nInstall to:\n" + _folder.Text.Trim();
                    break;
                case Page.Installing:
                    _title.Text = "Installing";
                    _body.Text = "Please wait while " + SetupInfo.Product + " is installed.";
                    break;
                case Page.Finish:
                    // The Finish body text is written by InstallFinished after this call, not
                    // here.
                    _title.Text = _installOk ? "Installation complete" : "Installation did not finish";
                    break;
            }
            // Repaints the rail so the step arrow moves to the new page.
            _side.Invalidate();
        }

        private void BrowseClicked(object sender, EventArgs e) {
            using (FolderBrowserDialog d = new FolderBrowserDialog()) {
                d.Description = "Choose the folder for " + SetupInfo.Product;
                d.ShowNewFolderButton = true;
                try {
                    // Starts the dialog at the typed folder, or at its parent when the folder does
                    // not exist yet. An invalid path throws, and the dialog then keeps its own
                    // starting point.
                    d.SelectedPath = Directory.Exists(_folder.Text) ? _folder.Text : Path.GetDirectoryName(_folder.Text);
                } catch { }
                if (d.ShowDialog(this) == DialogResult.OK) {
                    string p = d.SelectedPath;
                    // Appends the product folder unless the choice already ends with it, so
                    // D:\Apps becomes D:\Apps\GartaNia Desktop Player. TrimEnd stops a
                    // trailing backslash from defeating the check.
                    if (!p.TrimEnd('\\').EndsWith(SetupInfo.Product, StringComparison.OrdinalIgnoreCase))
                        p = Path.Combine(p, SetupInfo.Product);
                    _folder.Text = p;
                }
            }
        }

        private void NextClicked(object sender, EventArgs e) {
            switch (_page) {
                case Page.Welcome:
                    ShowPage(Page.Folder);
                    break;
                case Page.Folder:
                    // A non-null message keeps the user on the Folder page.
                    string err = ValidateFolder(_folder.Text.Trim());
                    if (err != null) {
                        MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    ShowPage(Page.Shortcuts);
                    break;
                case Page.Shortcuts:
                    // If Installer reports the app running for this folder, the wizard stays on
                    // Shortcuts so the user can retry.
                    if (Installer.IsAppRunning(_folder.Text.Trim())) {
                        MessageBox.Show(this, SetupInfo.Product + " is running. Close it, then click Install again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    StartInstall();
                    break;
                case Page.Finish:
                    // The launch uses the full path recorded by InstallFinished, not the current
                    // text box value.
                    if (_installOk && _launch.Checked) Installer.LaunchUnelevated(Path.Combine(_installedFolder, SetupInfo.ExeName));
                    Close();
                    break;
            }
        }

        /// <summary>Returns an error message, or null when the folder is acceptable.</summary>
        private static string ValidateFolder(string folder) {
            // The checks run in order and the first failure wins. The caller has already trimmed
            // the input.
            if (folder.Length == 0) return "Enter an installation folder.";
            try {
                // Relative paths are refused before GetFullPath could resolve them against the
                // current directory.
                if (!Path.IsPathRooted(folder)) return "Enter a full path, for example " + SetupInfo.DefaultFolder;
                string full = Path.GetFullPath(folder);
                string root = Path.GetPathRoot(full);
                // Comparing without trailing backslashes catches drive roots: C:\ becomes C: on
                // both sides and is rejected.
                if (String.Equals(full.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return "Please choose a folder, not the root of a drive.";
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // The appended backslash limits the prefix test to real subfolders: C:\Windows\App
                // is refused, but C:\WindowsApps is not.
                if (full.Equals(windows, StringComparison.OrdinalIgnoreCase) || full.StartsWith(windows.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    return "Please do not install inside the Windows folder.";
                // An existing non-empty folder passes only if it already holds the program
                // executable or the install manifest. Empty or new folders always pass.
                if (Directory.Exists(full) && !File.Exists(Path.Combine(full, SetupInfo.ExeName)) &&
                    Directory.GetFileSystemEntries(full).Length > 0 && !File.Exists(Path.Combine(full, SetupInfo.ManifestName)))
                    return "That folder already contains other files. Choose an empty folder or the existing " + SetupInfo.Product + " folder.";
                return null;
            } catch (Exception ex) {
                // Any exception from the path calls, for example invalid characters or access
                // errors, becomes a validation message instead of a crash.
                return "That folder name is not valid: " + ex.Message;
            }
        }

        private void StartInstall() {
            // The page switches first, so Next and Cancel are already disabled before the thread
            // starts.
            ShowPage(Page.Installing);
            // The control values are read here on the UI thread. The worker touches only these
            // locals and reaches controls only through BeginInvoke.
            string folder = Path.GetFullPath(_folder.Text.Trim());
            bool desktop = _desktop.Checked, start = _startMenu.Checked;
            _worker = new Thread(delegate() {
                string error = null;
                try {
                    // The second delegate always answers false.
                    Installer.Install(folder, desktop, start, delegate(double f, string t) {
                        // Progress is marshalled with BeginInvoke, and an update is dropped if the
                        // window handle is gone. A fraction of 0.4567 becomes bar value 456, and
                        // values outside 0 to 1 are clamped to 0 or 1000.
                        if (!IsHandleCreated) return;
                        BeginInvoke((MethodInvoker)delegate() { _bar.Value = Math.Max(0, Math.Min(1000, (int)(f * 1000))); _barText.Text = t; });
                    }, delegate() { return false; });
                } catch (Exception ex) { error = ex.Message; }
                // Any exception from Install becomes the message passed to InstallFinished, where
                // null means success.
                if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate() { InstallFinished(folder, error); });
            });
            // A background thread does not keep the process alive once the window has gone.
            _worker.IsBackground = true;
            _worker.Start();
        }

        private void InstallFinished(string folder, string error) {
            _installOk = (error == null);
            _installedFolder = folder;
            // ShowPage runs before the body text is set, so the text written below replaces the
            // Installing text.
            ShowPage(Page.Finish);
            _cancel.Enabled = false;
            if (_installOk) {
                _body.Text = SetupInfo.Product + " " + SetupInfo.Version + " was installed in:\n" + folder + "\n\n" +
                    "All files were verified against the build's SHA-256 list. Uninstall it any time from Windows Settings > Apps.";
            } else {
                _body.Text = "Setup could not finish:\n\n" + error + "\n\nThe changes made by this run were undone. Click Finish to close Setup.";
                // The red colour stays for the rest of the dialog's life.
                _body.ForeColor = Ui.Red;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Cancels any close, including from the title bar, while the worker is alive on the
            // Installing page. Once InstallFinished has switched to Finish, closing works
            // normally.
            if (_page == Page.Installing && _worker != null && _worker.IsAlive) {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
