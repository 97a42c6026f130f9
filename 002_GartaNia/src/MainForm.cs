/*
 * Builds the receiver's main window and wires a Receiver's events to the meters, scope, ticker,
 * SSTV picture window and message panel. Audio levels and scope frames arrive through handlers
 * that only store them under meterGate, and a 30 ms UI timer copies them out and repaints the
 * meters. Other receiver and feed events are marshalled to the UI thread through Ui, which drops
 * them once the form is closing. Play, Stop and Configure start or stop the receiver and the
 * metadata feeds; the feeds restart only when the receiver reports a metadata URL. The first close
 * is cancelled so the stream can stop and settings can be saved before the window goes, and
 * Preview renders fixed sample data and saves screenshots of each window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GartaNia
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Ticks about 33 times a second on the UI thread and drives UpdateMeters; it starts only
        /// once the form is shown.
        /// </summary>
        private readonly System.Windows.Forms.Timer meterTimer = new System.Windows.Forms.Timer { Interval = 30 };
        /// <summary>
        /// Guards the four level fields and scopeFrame. The Levels and Scope handlers write them
        /// without going through Ui, and UpdateMeters reads them on the timer, so each read sees
        /// one complete set.
        /// </summary>
        private readonly object meterGate = new object();
        private float rmsLeft;
        private float rmsRight;
        private float peakLeft;
        private float peakRight;
        private StereoScopeFrame scopeFrame = StereoScopeFrame.Empty;
        private readonly StereoPhaseScope phaseScope = new StereoPhaseScope { Dock = DockStyle.Fill };
        /// <summary>
        /// Loaded as a field initializer so it exists before the constructor builds PictureForm and
        /// reads the volume from it; Configure can later replace this instance.
        /// </summary>
        private Settings settings = Settings.Load();
        private readonly Receiver receiver = new Receiver();
        private readonly MetadataRouter router = new MetadataRouter();
        private readonly FeedPoller feeds = new FeedPoller();
        private readonly Label status = Theme.Label("STOPPED", 10, Theme.Gold);
        private readonly VuMeter left = new VuMeter { Channel = "LEFT", Dock = DockStyle.Fill };
        private readonly VuMeter right = new VuMeter { Channel = "RIGHT", Dock = DockStyle.Fill };
        private readonly LevelBars bars = new LevelBars { Dock = DockStyle.Fill };
        private readonly MessageTicker ticker = new MessageTicker { Dock = DockStyle.Fill };
        private readonly ComboBox stream = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 145 };
        private readonly VolumeFader volume = new VolumeFader { Width = 130, Height = 48 };
        private readonly Button mute = Theme.Button("Mute");
        private readonly PictureForm picture;
        private readonly MessageForm messages = new MessageForm();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly PictureBox art = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        /// <summary>
        /// closing stops Ui from dispatching and marks the second pass of OnClosing; busy stops
        /// Play from re-entering while a start is awaited; restoring marks stream selection changes
        /// made by code rather than by the user.
        /// </summary>
        private bool closing, busy, restoring;

        public MainForm()
        {
            Text = "SelvoNor 1.0.2";
            Theme.Apply(this);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(800, 560);
            Size = new Size(800, 590);
            picture = new PictureForm(settings);
            picture.AutoChanged += v => { settings.AutoOpen = v; try { settings.Save(); } catch (Exception e) { Log.Write(e.Message); } };
            picture.Completed += p => messages.Add("[SSTV] " + Path.GetFileName(p));

            // Five rows from top to bottom: a 95 px header, a 70 px toolbar, the metering area
            // taking all remaining height, a 54 px button row and a 68 px ticker.
            var surface = new ConsoleSurface { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
            surface.RowStyles.Add(new RowStyle(SizeType.Absolute, 95));
            surface.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            surface.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            surface.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            surface.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            Controls.Add(surface);

            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            var emblem = new PirateEmblem { Dock = DockStyle.Fill, Margin = new Padding(3, 3, 8, 3) };
            top.Controls.Add(emblem, 0, 0);
            var logo = new StationLogo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "gartania-logo.png"))
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 0, 3, 0)
            };
            top.Controls.Add(logo, 1, 0);
            status.Dock = DockStyle.Fill; top.Controls.Add(status, 2, 0);
            surface.Controls.Add(top, 0, 0);

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 10, 0, 0) };
            var playButton = Theme.Button("▶  Play", async (s, e) => await Play());
            playButton.Width = 88;
            playButton.ForeColor = Theme.Gold;
            toolbar.Controls.Add(playButton);
            toolbar.Controls.Add(Theme.Button("Ⅱ  Pause", async (s, e) => await Stop(true)));
            toolbar.Controls.Add(Theme.Button("■  Stop", async (s, e) => await Stop(false)));
            toolbar.Controls.Add(volume); volume.Value = settings.Volume;
            // Only the in-memory settings change here; the volume reaches disk when settings are
            // saved on close or from the settings dialog.
            volume.Scroll += (s, e) => { settings.Volume = volume.Value; receiver.Volume = volume.Value; };
            mute.Width = 75;
            // Shared by the Mute button and the tray menu, so the button caption follows the
            // receiver's mute state whichever one is used.
            EventHandler toggleMute = (s, e) => { receiver.Muted = !receiver.Muted; mute.Text = receiver.Muted ? "Unmute" : "Mute"; };
            mute.Click += toggleMute;
            toolbar.Controls.Add(mute);
            stream.Items.AddRange(new object[] { "Main Stream", "Reserve Stream" }); stream.SelectedIndex = 0; stream.Margin = new Padding(15, 5, 5, 5);
            // A user change restarts playback on the newly chosen stream, but only while playing;
            // restoring skips the restart when the receiver itself switched streams, so reporting
            // a switch does not start another connection.
            stream.SelectedIndexChanged += async (s, e) => { if (!restoring && receiver.Running) { await Play(); } };
            toolbar.Controls.Add(stream);
            surface.Controls.Add(toolbar, 0, 1);

            var metering = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(0, 4, 0, 4)
            };
            // Three columns of 24, 30 and 46 percent: station art, the titled phase scope, and the
            // VU meter console.
            metering.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
            metering.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            metering.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            art.Image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "station-art.png"));
            metering.Controls.Add(art, 0, 0);

            var scopePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(9, 0, 9, 0)
            };
            scopePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            scopePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var scopeTitle = Theme.Label("GartaNia", 14, Theme.Signal);
            scopeTitle.Font = new Font("Consolas", 14, FontStyle.Bold);
            scopeTitle.TextAlign = ContentAlignment.MiddleCenter;
            scopeTitle.Dock = DockStyle.Fill;
            scopePanel.Controls.Add(scopeTitle, 0, 0);
            scopePanel.Controls.Add(phaseScope, 0, 1);
            metering.Controls.Add(scopePanel, 1, 0);

            var console = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            console.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            console.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            console.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            console.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            console.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            console.Controls.Add(left, 0, 0); console.Controls.Add(right, 1, 0);
            console.Controls.Add(bars, 0, 1); console.SetColumnSpan(bars, 2);
            var slogan = Theme.Label("KEEP THE AIRWAVES FREE", 10, Theme.Dim);
            slogan.Dock = DockStyle.Fill; slogan.TextAlign = ContentAlignment.MiddleCenter;
            console.Controls.Add(slogan, 0, 2); console.SetColumnSpan(slogan, 2);
            metering.Controls.Add(console, 2, 0);
            surface.Controls.Add(metering, 0, 2);

            var lower = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            // Four columns of 38, 23, 20 and 19 percent, summing to 100, one per button in order.
            foreach (int pct in new[] { 38, 23, 20, 19 }) lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, pct));
            var popout = Theme.Button("Pop Out SSTV / Message Panel", (s, e) => PopOut());
            popout.Dock = DockStyle.Fill;
            lower.Controls.Add(popout, 0, 0);
            var website = Theme.Button("Station Website", (s, e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://gartania.example") { UseShellExecute = true }));
            website.Dock = DockStyle.Fill;
            lower.Controls.Add(website, 1, 0);
            var settingsButton = Theme.Button("Settings", async (s, e) => await Configure());
            settingsButton.Dock = DockStyle.Fill;
            lower.Controls.Add(settingsButton, 2, 0);
            var history = Theme.Button("History / About", (s, e) => HistoryMenu(HistoryAnchor()));
            history.Dock = DockStyle.Fill;
            lower.Controls.Add(history, 3, 0);
            surface.Controls.Add(lower, 0, 3);
            surface.Controls.Add(ticker, 0, 4);

            // A status beginning with LIVE turns green, any other turns gold. On CONNECTING or OFF
            // AIR the feeds are disposed and the router reset, so stale metadata stops until the
            // receiver reports a new metadata URL.
            receiver.Status += s => Ui(() => { status.Text = s; status.ForeColor = s.StartsWith("LIVE") ? Color.LightGreen : Theme.Gold; if (s.StartsWith("CONNECTING") || s.StartsWith("OFF AIR")) { feeds.Dispose(); router.Reset(); } });
            // Mirrors the stream the receiver actually uses, so the combo box stays correct after
            // a switch to the reserve stream; restoring is set around the change so the selection
            // handler does not restart playback.
            receiver.ActiveStream += s => Ui(() => { restoring = true; stream.SelectedIndex = s == "Reserve" ? 1 : 0; restoring = false; });
            // Because Ui only queues the call, the token and Running are checked again when it
            // runs, so a URL reported just before a stop does not start feeds.
            receiver.MetadataStream += (url, ct) => Ui(() => { if (!ct.IsCancellationRequested && receiver.Running) StartFeeds(url); });
            receiver.SharedTitle += s => Ui(() => router.SharedTitle(s));
            receiver.Levels += CaptureLevels;
            // Keeps only the newest frame; frames that arrive between timer ticks are overwritten
            // and never drawn.
            receiver.Scope += frame => { lock (meterGate) scopeFrame = frame; };
            meterTimer.Tick += (s, e) => UpdateMeters();
            Shown += (s, e) => meterTimer.Start();
            Disposed += (s, e) => meterTimer.Dispose();
            // Every SSTV event goes to the picture window first; start and end also update the
            // ticker, and start logs to the message panel.
            receiver.Picture += e => Ui(() =>
            {
                picture.Receive(e);
                if (e.Type == "start")
                {
                    ticker.SetMessage("INCOMING SSTV TRANSMISSION — RECEIVING IMAGE");
                    messages.Add("[SSTV] Receiving Robot 36 image");
                    // Clearing Owner lets the window stand alone when auto-opened, so it does not
                    // follow the main window when that is minimized or hidden to the tray.
                    if (settings.AutoOpen) { picture.Owner = null; picture.Show(); }
                }
                if (e.Type == "end") ticker.SetMessage(e.Detail);
            });
            // Messages always go to the message panel, but reach the ticker only when
            // EnableMessages is on; the tone is controlled separately by MessageSound.
            router.Message += s => { if (settings.EnableMessages) ticker.SetMessage(s); messages.Add(s); if (settings.MessageSound) NotificationTone.Play(); };
            // Blank song titles are ignored, so an empty metadata update does not clear the
            // ticker.
            router.Song += s => { if (!String.IsNullOrWhiteSpace(s)) { ticker.SetMessage(s); messages.Add("[SONG] " + s); } };
            feeds.Status += s => Log.Write(s);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Show GartaNia", null, (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
            menu.Items.Add("Play", null, async (s, e) => await Play());
            menu.Items.Add("Stop", null, async (s, e) => await Stop(false));
            menu.Items.Add("Mute", null, toggleMute);
            menu.Items.Add("Exit", null, (s, e) => Close());
            tray.Icon = Icon; tray.Text = "GartaNia"; tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; };
            // With the Tray setting on, minimizing hides the window from the taskbar and shows the
            // tray icon; the icon's double-click or its menu brings the window back.
            Resize += (s, e) => { if (settings.Tray && WindowState == FormWindowState.Minimized) { tray.Visible = true; Hide(); } };
            FormClosing += OnClosing;
            // Runs last, once the router, fader, ticker and picture window exist, to push the
            // loaded settings into each of them.
            ApplySettings();
        }

        /// <summary>
        /// Called only from the MetadataStream handler after the checks there have passed.
        /// </summary>
        private void StartFeeds(string url)
        {
            // Feeds start only when there is something to poll: a message feed URL, a song feed
            // URL, or shared-title mode set to Songs.
            if (!string.IsNullOrWhiteSpace(settings.MessageFeed) || !string.IsNullOrWhiteSpace(settings.SongFeed) || settings.SharedTitleMode == "Songs")
            {
                feeds.Start(settings, router, Ui, url);
            }
        }

        /// <summary>
        /// Only stores the values; repainting is left to UpdateMeters so a fast audio callback
        /// never touches controls directly.
        /// </summary>
        private void CaptureLevels(float leftRms, float rightRms, float leftPeak, float rightPeak)
        {
            lock (meterGate) { rmsLeft = leftRms; rmsRight = rightRms; peakLeft = leftPeak; peakRight = rightPeak; }
        }

        /// <summary>
        /// Copies the shared values inside the lock and draws outside it, so the receiver's
        /// callbacks never wait on painting. Peak values drive the level bars, while the VU meters
        /// get both RMS and peak.
        /// </summary>
        private void UpdateMeters()
        {
            float ra, rb, pa, pb;
            StereoScopeFrame scope;
            lock (meterGate)
            {
                ra = rmsLeft; rb = rmsRight; pa = peakLeft; pb = peakRight;
                scope = scopeFrame;
            }
            phaseScope.SetFrame(scope);
            left.SetLevel(ra, pa);
            right.SetLevel(rb, pb);
            left.Advance();
            right.Advance();
            bars.LeftLevel = pa; bars.RightLevel = pb;
            bars.Invalidate();
        }

        private Control HistoryAnchor() { return this; }

        /// <summary>
        /// Queues the action on the UI thread without waiting. The checks are repeated inside the
        /// delegate because the form may start closing or be disposed between queueing and running.
        /// The InvalidOperationException catch covers the handle going away between the first check
        /// and BeginInvoke.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed || closing || !IsHandleCreated) return;
            try { BeginInvoke((MethodInvoker)(() => { if (!IsDisposed && !closing) a(); })); }
            catch (InvalidOperationException) { }
        }

        private async Task Play()
        {
            // A second Play while one start is still being awaited returns at once. Busy is
            // cleared in finally so a failed start does not block later attempts.
            if (busy) { return; } busy = true; closing = false;
            ticker.SetMessage("CONNECTING TO GARTANIA STREAM...");
            // Selection index 1 maps to Reserve and any other index to Main; a start failure is
            // shown in the ticker instead of being thrown to the click handler.
            try { await receiver.StartAsync(stream.SelectedIndex == 1 ? "Reserve" : "Main"); }
            catch (Exception e) { ticker.SetMessage(e.Message); }
            finally { busy = false; }
        }

        /// <summary>
        /// Pause and Stop stop the receiver and feeds the same way and differ only in the ticker
        /// text.
        /// </summary>
        private async Task Stop(bool pause)
        {
            await receiver.StopAsync(); feeds.Dispose();
            ticker.SetMessage(pause ? "PAUSED — PLAY RESUMES THE GARTANIA FEED." : "STOPPED — METERS REMAIN LIVE INPUT HEALTH.");
        }

        /// <summary>
        /// Playback stops before the dialog opens and is not restarted afterwards, whichever way
        /// the dialog closes. Only OK replaces the settings object, saves it and reapplies it.
        /// </summary>
        private async Task Configure()
        {
            await receiver.StopAsync(); feeds.Dispose();
            using (var f = new SettingsForm(settings))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    settings = f.Settings; settings.Save(); ApplySettings();
                    ticker.SetMessage("SETTINGS SAVED — MESSAGE AND SONG FEEDS RELOAD ON PLAY.");
                }
            }
        }

        /// <summary>
        /// Volume goes to both the fader and the receiver so they agree even before the user moves
        /// the fader.
        /// </summary>
        private void ApplySettings()
        {
            router.Mode = settings.SharedTitleMode; volume.Value = settings.Volume; receiver.Volume = settings.Volume; ticker.Speed = settings.ScrollSpeed; ticker.EnabledMessages = settings.EnableMessages;
            picture.Configure(settings);
        }

        private void PopOut()
        {
            // Show(owner) throws on a form that is already visible (a second click, or after auto-open).
            if (!picture.Visible) picture.Show(this); if (!messages.Visible) messages.Show(this);
            // Each pop-out window sits 8 px right of the main window, pulled left to stay inside
            // the working area. For example, with main Right at 900, a work area ending at 1920
            // and a 400 px picture window, x is 908; with Right at 1700, x is min(1708, 1520),
            // which is 1520. The message panel goes 8 px below the picture window, raised if it
            // would pass the bottom of the work area.
            var work = Screen.FromControl(this).WorkingArea;
            picture.Location = new Point(Math.Min(Right + 8, work.Right - picture.Width), Math.Max(work.Top, Top));
            messages.Location = new Point(Math.Min(Right + 8, work.Right - messages.Width), Math.Min(picture.Bottom + 8, work.Bottom - messages.Height));
        }

        private void HistoryMenu(Control anchor)
        {
            var menu = new ContextMenuStrip();
            // The history dialog is given picture.LoadHistory to read past transmissions from and
            // is disposed once it is closed.
            menu.Items.Add("Transmission History", null, (s, e) => { using (var history = new HistoryForm(picture.LoadHistory)) history.ShowDialog(this); });
            menu.Items.Add("About GartaNia", null, (s, e) => MessageBox.Show(this,
                "SelvoNor 1.0.2\nStandalone stream receiver · Robot 36 SSTV\nCreated by MelnoTor / Jordan Avery\nMusic beyond borders.\n\nNative WinForms / .NET Framework 4.8",
                "About GartaNia"));
            // A new menu is made on each click, so it is disposed once it has closed and its click has run.
            menu.Closed += (s, e) => BeginInvoke((MethodInvoker)menu.Dispose);
            menu.Show(Cursor.Position);
        }

        /// <summary>
        /// The handler is async void, so e.Cancel must be set before the first await; WinForms
        /// reads it when the handler returns at that await.
        /// </summary>
        private async void OnClosing(object sender, FormClosingEventArgs e)
        {
            // At Windows shutdown there is no time for the deferred close, so the receiver is
            // disposed synchronously and the close goes ahead.
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                closing = true;
                receiver.Dispose();
                return;
            }

            if (!closing)
            {
                // Stop the HTTP stream before WinForms allows the process to
                // terminate. Disposing it from FormClosed/Application.Run is
                // too late and leaves a busy close operation in the runtime.
                e.Cancel = true;
                closing = true;
                feeds.Dispose();
                await receiver.StopAsync();
                try
                {
                    // The fader value is saved here because moving the fader only updates settings
                    // in memory; a failed save is logged so the window still closes.
                    settings.Volume = volume.Value;
                    settings.Save();
                }
                catch (Exception exception)
                {
                    Log.Write(exception.Message);
                }
                picture.Dispose();
                messages.Dispose();
                tray.Dispose();
                // Calls Close again; closing is now true, so this second pass skips the block
                // above and the form really closes.
                Close();
            }
        }

        /// <summary>
        /// Pulls the window fully into its screen's working area, logs its window and client sizes
        /// to Layout-Snapshots.txt beside the image, then paints and copies the client area from
        /// the screen. CopyFromScreen takes what is on screen, so anything covering the window
        /// appears in the image. For example, Left at -50 with a work area starting at 0 becomes
        /// max(0, min(-50, Right - Width)), which is 0.
        /// </summary>
        private static void Snapshot(Form f, string path)
        {
            var work = Screen.FromControl(f).WorkingArea;
            f.Left = Math.Max(work.Left, Math.Min(f.Left, work.Right - f.Width));
            f.Top = Math.Max(work.Top, Math.Min(f.Top, work.Bottom - f.Height));
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(path), "Layout-Snapshots.txt"), Path.GetFileName(path) + ": window=" + f.Size + ", client=" + f.ClientSize + Environment.NewLine);
            f.Refresh();
            // Refresh plus DoEvents lets queued paint and layout messages run so the captured
            // pixels show the current state.
            Application.DoEvents();
            using (var bitmap = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(f.PointToScreen(Point.Empty), Point.Empty, f.ClientSize);
                bitmap.Save(path);
            }
        }

        public void Preview(string path, bool incoming)
        {
            // Builds a 512-value frame as 256 interleaved pairs: even indices hold one channel and
            // odd indices the other. Each is a sum of two sine waves with a phase offset between
            // the channels, so the scope shows a stereo pattern.
            status.Text = "LIVE · MAIN · DESIGN PREVIEW"; float[] scope = new float[512]; for (int i = 0; i < 256; i++) { scope[i * 2] = (float)(0.18 * Math.Sin(i * 0.15) + 0.06 * Math.Sin(i * 0.37)); scope[i * 2 + 1] = (float)(0.18 * Math.Sin(i * 0.15 + 0.65) + 0.06 * Math.Sin(i * 0.26)); } lock (meterGate) scopeFrame = new StereoScopeFrame(scope);
            ticker.SetMessage("Stand by for incoming slow-scan image from GartaNia.");
            CaptureLevels(0.14f, 0.19f, 0.40f, 0.50f);
            // Runs the meter update twenty times with fixed levels so each VU meter has advanced
            // repeatedly before the capture, not just once.
            for (int i = 0; i < 20; i++) UpdateMeters();
            // Three captures of the main window: at its current size, at the minimum size, and
            // with a 1180 x 620 client area, all written beside the first path.
            Snapshot(this, path);
            Size = MinimumSize;
            Snapshot(this, Path.Combine(Path.GetDirectoryName(path), "Main-Minimum.png"));
            ClientSize = new Size(1180, 620);
            Snapshot(this, Path.Combine(Path.GetDirectoryName(path), "Main-Large.png"));
            // Only when incoming is set are the picture window, message panel and settings dialog
            // each shown at 20, 20, captured to their own file and hidden or disposed again.
            if (incoming)
            {
                picture.Show(); picture.Location = new Point(20, 20); picture.Receive(new SstvEvent { Type = "start" });
                Snapshot(picture, Path.Combine(Path.GetDirectoryName(path), "SSTV-Window.png")); picture.Hide();
                messages.Add("[SSTV] Incoming Robot 36 transmission"); messages.Add("Greetings to listeners in Indiana and Derbyshire."); messages.Show(); messages.Location = new Point(20, 20); Snapshot(messages, Path.Combine(Path.GetDirectoryName(path), "Message-Panel.png")); messages.Hide();
                using (var f = new SettingsForm(settings)) { f.Show(); f.Location = new Point(20, 20); Snapshot(f, Path.Combine(Path.GetDirectoryName(path), "Settings.png")); }
            }
        }
    }
}
