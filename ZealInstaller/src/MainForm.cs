/*
 * Runs a one-window installer for IW4X. The form builds its controls in code and scans for
 * existing installs once it is shown. It then either installs into a chosen download folder or
 * updates and repairs a game folder it found. The main button calls Run, which resolves the game
 * root, downloads the base package (with a watched browser download as the fallback), unpacks it
 * through Engine, makes sure DirectX is present, can sync DLC maps, and can start the game.
 * Background work reports through Log, which moves itself onto the UI thread, and through a
 * Progress<Status> bound to SetStatus. The cts, running and closeWhenStopped fields let Cancel and
 * closing the window stop a run, and Run's finally block then completes the close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelvoVex
{
    // The WinForms UI plus the install / update / repair flow.
    // Friendly first: one window, a big progress bar, plain messages. iw4x.exe is checked before it's started, and anything weird points at the
    // manual downloads rather than dead-ending.
    public class MainForm : Form
    {
        /// <summary>
        /// Dark palette shared by every control built below; Card is the header background and
        /// Field the background of text boxes and secondary buttons.
        /// </summary>
        static readonly Color Bg = Color.FromArgb(14, 14, 16);
        static readonly Color Card = Color.Black;
        static readonly Color Field = Color.FromArgb(30, 30, 34);
        static readonly Color TextC = Color.FromArgb(236, 232, 226);
        static readonly Color Muted = Color.FromArgb(150, 146, 140);
        static readonly Color Accent = Color.FromArgb(228, 179, 118);   // amber #E4B376
        static readonly Color Good = Color.FromArgb(110, 200, 120);
        static readonly Color Bad = Color.FromArgb(235, 100, 90);

        /// <summary>
        /// Together rbInstall and rbVerify form the mode switch; InstallMode reads only rbInstall,
        /// so rbVerify is simply its complement.
        /// </summary>
        RadioButton rbInstall, rbVerify;
        Label lblFolder, lblHint, lblStatus;
        TextBox txtFolder, txtLog;
        Button btnBrowse, btnGo, btnCancel;
        CheckBox chkLaunch, chkDlc;
        ProgressBar bar;
        /// <summary>
        /// Token source for the run in progress; null when idle. Cancel and OnClosingForm check it
        /// for null before cancelling, and Run clears it in its finally block.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// True between the two SetRunning calls in Run; OnClosingForm uses it to decide whether
        /// closing needs confirmation.
        /// </summary>
        bool running;
        /// <summary>
        /// Set by OnClosingForm when the user confirms closing mid-run; Run's finally block reads
        /// it and calls Close once the run has unwound.
        /// </summary>
        bool closeWhenStopped;
        bool finding;
        /// <summary>
        /// Result of the latest install scan, from StartupFind or AutoFind; UseFound reads it, and
        /// it stays null until a scan finishes.
        /// </summary>
        List<string> foundInstalls;
        /// <summary>
        /// Raised only while StartupFind flips the radio buttons itself, so the change handlers do
        /// not count that switch as a user choice.
        /// </summary>
        bool autoSwitching;
        /// <summary>
        /// Becomes true when the mode or the folder text changes outside an automatic switch;
        /// StartupFind will not move to update mode once it is set.
        /// </summary>
        bool userChose;

        public MainForm()
        {
            Text = Config.AppName;
            Font = new Font("Segoe UI", 9.5f);
            // Grow the window when the user's text size is bigger.
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Bg;
            ForeColor = TextC;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Size to the content so every control is visible.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // But never taller than the monitor's usable area: scroll instead of painting off screen.
            AutoScroll = true;
            // Caps the auto-sized window at the primary screen's working area; with AutoScroll on,
            // a taller layout gets a scrollbar instead of spilling off screen.
            MaximumSize = Screen.PrimaryScreen.WorkingArea.Size;
            // A missing or unreadable icon just leaves the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // An AutoSize TableLayoutPanel resizes itself, so a bigger DPI/font grows the whole window.
            TableLayoutPanel root = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty, Padding = Padding.Empty
            };
            root.Controls.Add(BuildHeader());
            root.Controls.Add(BuildBody());
            Controls.Add(root);

            // Checking the radio fires its CheckedChanged handler, which already runs UpdateMode
            // and sets userChose; the explicit UpdateMode below and the userChose reset both
            // happen after the folder text is filled in.
            rbInstall.Checked = true;
            // Default download location: a Games folder on the system drive.
            string starter = "C:\\Games";
            // Uses the root of the system directory, so a Windows folder on D:\ gives D:\Games; if
            // that lookup throws, the literal C:\Games stays.
            try { starter = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Games"); } catch { }
            txtFolder.Text = starter;
            UpdateMode();
            FormClosing += OnClosingForm;
            // Resets the flag set by the programmatic changes above, so only real user edits stop
            // StartupFind from switching modes.
            userChose = false;
            // Look for an existing IW4X install once the window is up; the user can still override with Browse.
            Shown += (s, e) => StartupFind();
        }

        /// <summary>
        /// Builds the black banner: the embedded logo if it loads, otherwise a text title, then a
        /// tagline, with a thin amber-brown rule under the whole block.
        /// </summary>
        Control BuildHeader()
        {
            TableLayoutPanel hdr = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, BackColor = Card, Dock = DockStyle.Fill,
                Padding = new Padding(22, 10, 22, 14), Margin = Padding.Empty
            };
            Image logo = null;
            try
            {
                // The resource is looked up by the exact name header.png; a null stream or any
                // load failure falls through to the text title.
                using (Stream ls = Assembly.GetExecutingAssembly().GetManifestResourceStream("header.png"))
                    if (ls != null) logo = Image.FromStream(new MemoryStream(ReadAll(ls)));
            }
            catch { }
            if (logo != null)
            {
                // Centred - an Anchor of None keeps the banner from stretching edge to edge.
                hdr.Controls.Add(new Panel
                {
                    BackgroundImage = logo, BackgroundImageLayout = ImageLayout.Zoom, Size = logo.Size,
                    MinimumSize = logo.Size, BackColor = Card, Margin = Padding.Empty, Anchor = AnchorStyles.None
                });
            }
            else
            {
                hdr.Controls.Add(new Label() { Text = "BELVOVEX", Font = new Font("Segoe UI", 22f, FontStyle.Bold), ForeColor = Accent, AutoSize = true, Margin = Padding.Empty });
            }
            hdr.Controls.Add(new Label()
            {
                Text = "BELVOVEX   \u2022   COMPETITIVE SNIPING   \u2022   IW4X INSTALLER", Font = new Font("Segoe UI", 9f), ForeColor = Accent, AutoSize = true,
                Anchor = AnchorStyles.None, Margin = new Padding(0, 6, 0, 0)
            });
            // Two-pixel divider that sits below the header card inside the wrapper table.
            Panel rule = new Panel { Height = 2, Dock = DockStyle.Fill, BackColor = Color.FromArgb(120, 92, 58), Margin = Padding.Empty };
            TableLayoutPanel wrap = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty };
            wrap.Controls.Add(hdr); wrap.Controls.Add(rule);
            return wrap;
        }

        /// <summary>
        /// Copies the rest of a stream into a byte array; the buffer is released when the using
        /// block ends, but the returned array is independent of it.
        /// </summary>
        static byte[] ReadAll(Stream s) { using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }

        /// <summary>
        /// Lays out the body top to bottom: mode radios, folder picker with a live hint, feature
        /// text, privacy link, DLC and launch options, progress bar, status, log, and a bottom row
        /// with help on the left and the action buttons on the right.
        /// </summary>
        Control BuildBody()
        {
            // A ColumnStyle is required: with a plain TableLayoutPanel (default = one 100%-wide column) the child
            // panels stretched to fill the form width. Fixing the column to the content width keeps the content narrow.
            TableLayoutPanel body = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, Padding = new Padding(22, 12, 22, 12), Margin = Padding.Empty
            };
            // Labels below use a MaximumSize width of 560 so their text wraps inside this column
            // instead of widening it.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 560));   // == the content width below

            body.Controls.Add(Heading("What do you want to do?"));
            rbInstall = Radio("Download and install Zeal IW4X");
            rbVerify = Radio("Update / repair an existing IW4X install");
            // Only rbInstall needs a handler: it fires CheckedChanged both when it is checked and
            // when checking rbVerify unchecks it.
            rbInstall.CheckedChanged += (s, e) => { if (!autoSwitching) userChose = true; UpdateMode(); };
            body.Controls.Add(rbInstall); body.Controls.Add(rbVerify);

            lblFolder = Heading("Download location");
            lblFolder.Margin = new Padding(0, 14, 0, 4);
            body.Controls.Add(lblFolder);
            TableLayoutPanel pick = new TableLayoutPanel
            {
                ColumnCount = 2, Dock = DockStyle.Fill, AutoSize = true, Margin = Padding.Empty
            };
            pick.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));   // the folder box stretches to fill the row
            pick.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            txtFolder = new TextBox
            {
                Dock = DockStyle.Fill, BackColor = Field, ForeColor = TextC, BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 2, 8, 0)
            };
            // Every edit, typed or set from code, refreshes the hint; only autoSwitching
            // suppresses the user-choice flag.
            txtFolder.TextChanged += (s, e) => { if (!autoSwitching) userChose = true; UpdateHint(); };
            btnBrowse = Btn("Browse...", false);
            btnBrowse.Click += (s, e) => Browse();
            pick.Controls.Add(txtFolder, 0, 0);
            pick.Controls.Add(btnBrowse, 1, 0);
            body.Controls.Add(pick);
            lblHint = new Label
            {
                AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 6, 0, 0), MaximumSize = new Size(560, 0)
            };
            body.Controls.Add(lblHint);

            Label included = new Label
            {
                Text = "Always included: Ranked 4v4, voice chat, Zeal menus, controller / display settings, server favourites, unlocks and the ZEAL Sniping class.",
                AutoSize = true, ForeColor = TextC, MaximumSize = new Size(560, 0), Margin = new Padding(0, 12, 0, 0)
            };
            body.Controls.Add(included);
            LinkLabel privacyLink = new LinkLabel
            {
                Text = "Ranked checks protected hardware identifiers for ban evasion. Privacy & appeals", AutoSize = true,
                MaximumSize = new Size(560, 0), LinkColor = Muted, ActiveLinkColor = Accent, Margin = new Padding(0, 6, 0, 0)
            };
            privacyLink.LinkClicked += (sender, args) =>
            {
                // The link opens in the default browser through the shell; any failure to start it
                // is ignored.
                try { Process.Start(new ProcessStartInfo("https://community.example/device-privacy") { UseShellExecute = true }); } catch { }
            };
            body.Controls.Add(privacyLink);
            chkDlc = new CheckBox
            {
                Text = "Install / repair DLC maps (optional)", Checked = true, AutoSize = true, ForeColor = TextC,
                Margin = new Padding(0, 8, 0, 0)
            };
            body.Controls.Add(chkDlc);
            body.Controls.Add(new Label
            {
                Text = "Keep DLC selected to play every map in the Ranked pool. Existing DLC is kept if unchecked.", AutoSize = true, ForeColor = Muted,
                MaximumSize = new Size(540, 0), Margin = new Padding(18, 2, 0, 4)
            });
            chkLaunch = new CheckBox
            {
                Text = "Start IW4X when finished", Checked = true, AutoSize = true, ForeColor = TextC,
                Margin = new Padding(0, 4, 0, 0)
            };
            body.Controls.Add(chkLaunch);

            bar = new ProgressBar
            {
                Dock = DockStyle.Fill, Height = 18, Maximum = 1000, Margin = new Padding(0, 16, 0, 6)
            };
            body.Controls.Add(bar);
            lblStatus = new Label
            {
                AutoSize = true, ForeColor = TextC, Text = "Ready.", MaximumSize = new Size(560, 0), Margin = new Padding(0, 0, 0, 8)
            };
            body.Controls.Add(lblStatus);
            // Short screens get a smaller log: a working area 768 pixels tall gives a 50-pixel
            // log, one 1040 pixels tall gives 130.
            int logHeight = Screen.PrimaryScreen.WorkingArea.Height < 850 ? 50 : 130;
            txtLog = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Height = logHeight,
                BackColor = Field, ForeColor = Muted, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 8.75f),
                Margin = Padding.Empty
            };
            body.Controls.Add(txtLog);

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true,
                Margin = new Padding(0, 14, 0, 0)
            };
            btnGo = Btn("Download", true);
            // The async lambda awaits Run on the UI thread, so all of Run's control updates
            // outside Task.Run happen on that thread.
            btnGo.Click += async (s, e) => await Run();
            btnCancel = Btn("Cancel", false);
            btnCancel.Enabled = false;
            // Cancel only signals the token; Run catches the resulting OperationCanceledException
            // and resets the UI itself.
            btnCancel.Click += (s, e) => { if (cts != null) { cts.Cancel(); Log("Cancelling..."); } };
            LinkLabel help = new LinkLabel
            {
                Text = "Need help? docs.iw4x.io", AutoSize = true, LinkColor = Muted, ActiveLinkColor = Accent,
                Margin = new Padding(0, 9, 0, 0)
            };
            help.LinkClicked += (s, e) => OpenUrl(Config.HelpUrl);
            actions.Controls.Add(btnGo); actions.Controls.Add(btnCancel);
            // Help on the LEFT, the action buttons flowing from the RIGHT - so the two sit together on one row.
            TableLayoutPanel bottom = new TableLayoutPanel
            {
                ColumnCount = 2, Dock = DockStyle.Fill, AutoSize = true, Margin = Padding.Empty
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The percent column takes the remaining width, and the right-to-left flow inside it
            // pushes the buttons to the right edge.
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.Controls.Add(help, 0, 0);
            bottom.Controls.Add(actions, 1, 0);
            body.Controls.Add(bottom);
            return body;
        }

        Label Heading(string text) { return new Label() { Text = text, AutoSize = true, Font = new Font("Segoe UI Semibold", 10f), ForeColor = TextC, Margin = new Padding(0, 0, 0, 4) }; }

        RadioButton Radio(string text)
        {
            return new RadioButton() { Text = text, AutoSize = true, ForeColor = TextC, Margin = new Padding(2, 3, 0, 3) };
        }

        /// <summary>
        /// The primary button gets the accent fill, dark text and a semibold font; secondary
        /// buttons use the field colour and the form font. Both are flat with a coloured border.
        /// </summary>
        Button Btn(string text, bool primary)
        {
            Button b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Field, ForeColor = primary ? Color.FromArgb(20, 20, 20) : TextC,
                Font = primary ? new Font("Segoe UI Semibold", 10f) : Font,
                Padding = new Padding(14, 4, 14, 4), Margin = new Padding(8, 0, 0, 0), Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(60, 66, 76);
            return b;
        }

        /// <summary>
        /// Derived from the radio rather than stored, so it always matches what the user sees.
        /// </summary>
        bool InstallMode { get { return rbInstall.Checked; } }

        /// <summary>
        /// Relabels the folder box and main button for the current mode. In update mode it first
        /// tries to resolve the typed path to a game root, and if none resolves it starts a
        /// background scan through AutoFind.
        /// </summary>
        void UpdateMode()
        {
            if (InstallMode)
            {
                lblFolder.Text = "Download location";
                btnGo.Text = "Download";
            }
            else
            {
                lblFolder.Text = "Your IW4X game folder";
                btnGo.Text = "Update / repair";
                string gameRoot = Engine.FindGameRoot(txtFolder.Text.Trim());
                // Replacing the text fires TextChanged, so UpdateHint already runs once here
                // before the explicit call below.
                if (gameRoot != null) txtFolder.Text = gameRoot;
            }
            UpdateHint();
            // In update mode, auto-find the game if the folder isn't already the right one.
            if (!InstallMode && Engine.FindGameRoot(txtFolder.Text.Trim()) == null) AutoFind();
        }

        // Startup scan for existing installs, so an already-installed game is pre-filled without clicking Browse.
        // Switches to Update mode when an install was found, unless the user already chose.
        async void StartupFind()
        {
            // finding is only written here and in AutoFind; the hint text is what tells the user a
            // scan is running.
            finding = true;
            lblHint.Text = "Looking for an existing IW4X install..."; lblHint.ForeColor = Muted;
            // The scan is never cancelled, so it runs to completion.
            // The scan runs off the UI thread. The code after the await resumes on the UI thread,
            // so touching the controls there is fine.
            List<string> found = await Task.Run(() => InstallFinder.Find(CancellationToken.None));
            foundInstalls = found;
            finding = false;
            if (found != null && found.Count > 0 && InstallMode && !userChose)
            { autoSwitching = true; rbVerify.Checked = true; autoSwitching = false; }
            UseFound();
        }

        // Update mode without a valid game folder: scan for installs and offer the first one.
        async void AutoFind()
        {
            finding = true;
            lblHint.Text = InstallMode ? "Looking for where IW4X is already installed..." : "Looking for an existing IW4X install...";
            lblHint.ForeColor = Muted;
            List<string> found = await Task.Run(() => InstallFinder.Find(CancellationToken.None));
            foundInstalls = found;
            finding = false;
            UseFound();
        }

        // Show the first found install, and list the others (if any) so the user can pick with Browse.
        void UseFound()
        {
            // An empty or missing scan result leaves the folder text untouched and only tells the
            // user to browse.
            if (foundInstalls == null || foundInstalls.Count == 0)
            {
                lblHint.Text = "Couldn't find IW4X automatically -- click Browse and pick the folder with iw4x.exe in it.";
                lblHint.ForeColor = Muted;
                return;
            }
            // Setting the text fires TextChanged, so UpdateHint already reflects this folder; the
            // explicit call below rewrites the hint before extra installs are appended.
            txtFolder.Text = foundInstalls[0];
            UpdateHint();
            if (foundInstalls.Count > 1)
                lblHint.Text = lblHint.Text + "\nAlso found: " + string.Join(",  ", foundInstalls.Skip(1).Take(3).ToArray()) + "  (Browse to use another one)";
        }

        /// <summary>
        /// Rewrites the hint under the folder box for the current mode. Invalid paths, which make
        /// the path helpers throw, land in the catch and show a red message.
        /// </summary>
        void UpdateHint()
        {
            string p = txtFolder.Text.Trim();
            if (p.Length == 0)
            {
                lblHint.Text = InstallMode ? "Choose where to download IW4X." : "Choose the IW4X folder that has iw4x.exe in it.";
                return;
            }
            try
            {
                if (InstallMode)
                {
                    string sub = Engine.InstallRootFor(p);
                    lblHint.ForeColor = Muted;
                    // A zone folder under the computed install root is taken to mean an install
                    // already exists there, so the hint says it will be updated in place.
                    bool exists = Directory.Exists(Path.Combine(sub, "zone"));
                    lblHint.Text = exists
                        ? "IW4X is already here. It will be updated in place:  " + sub
                        : "IW4X will be installed to:  " + sub;
                }
                else
                {
                    string found = Engine.FindGameRoot(p);
                    // Green when the typed path resolves to a game root (the folder itself or an
                    // install inside it), red otherwise.
                    lblHint.ForeColor = found != null ? Good : Bad;
                    lblHint.Text = found != null ? "Found IW4X:  " + found : "No IW4X install found here. Pick the folder with iw4x.exe in it.";
                }
            }
            catch
            {
                lblHint.Text = "That folder path isn't valid.";
                lblHint.ForeColor = Bad;
            }
        }

        void Browse()
        {
            string title = InstallMode ? "Choose where to download IW4X" : "Choose your IW4X game folder";
            // Start the picker INSIDE the folder: walk up from any typed path to the first one that exists (the game folder may not exist yet).
            string start = txtFolder.Text.Trim();
            // Walks up parent folders until one exists. For D:\Games\IW4X\new where only D:\Games
            // exists, start becomes D:\Games. If the drive itself is missing, GetDirectoryName of
            // the root returns null and start ends up empty.
            while (start.Length > 0 && !Directory.Exists(start)) { string up = Path.GetDirectoryName(start); start = up ?? string.Empty; }
            string picked = FolderPicker.Pick(this, title, start);
            // A cancelled picker returns null and leaves the box unchanged.
            if (picked != null) txtFolder.Text = picked;
        }

        void Log(string line)
        {
            // Engine and Downloader call Log from worker threads, so off-thread calls re-post
            // themselves to the UI thread and return at once.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), line); return; }
            // The separator goes before each line except the first, so the log never starts or
            // ends with an empty line.
            txtLog.AppendText((txtLog.TextLength > 0 ? Environment.NewLine : string.Empty) + line);
        }

        /// <summary>
        /// Receives progress on the UI thread because the Progress&lt;Status&gt; in Run is created
        /// there. A negative Fraction updates only the text; values above 1 are clamped, so 1.2
        /// gives 1000.
        /// </summary>
        void SetStatus(Status s)
        {
            lblStatus.Text = s.Text;
            if (s.Fraction >= 0) bar.Value = (int)Math.Round(Math.Min(1.0, s.Fraction) * 1000);
        }

        void SetRunning(bool on)
        {
            running = on;
            // Locks every input while a run is active so the mode, folder and options cannot
            // change under it; only Cancel stays enabled.
            rbInstall.Enabled = rbVerify.Enabled = btnGo.Enabled = btnBrowse.Enabled = txtFolder.Enabled = chkDlc.Enabled = chkLaunch.Enabled = !on;
            btnCancel.Enabled = on;
            UseWaitCursor = false;
        }

        /// <summary>
        /// Performs one install or repair. It validates the folder, resolves the game root,
        /// downloads into a unique temp folder, installs, and reports the map state. On success it
        /// may launch the game, and each failure kind maps to its own message. Its finally block
        /// always unlocks the UI and completes any pending close.
        /// </summary>
        async Task Run()
        {
            string folder = txtFolder.Text.Trim();
            // An empty folder is rejected before any state changes, so SetRunning is never reached
            // and the UI stays unlocked.
            if (folder.Length == 0) { Warn("Please choose a folder first."); return; }

            CancellationTokenSource runCts = new CancellationTokenSource();
            // Published in the field so the Cancel button and OnClosingForm can cancel this run.
            cts = runCts;
            CancellationToken ct = runCts.Token;
            SetRunning(true);
            txtLog.Clear();
            bar.Value = 0;
            lblStatus.ForeColor = TextC;
            // Created on the UI thread, so each Report from a worker is posted back there to
            // SetStatus.
            IProgress<Status> progress = new Progress<Status>(SetStatus);
            // The mode is read once so that the final messages match the mode the run started in.
            bool install = InstallMode;
            string root = null;
            try
            {
                if (install)
                {
                    // Smart App Control kills iw4x.exe the moment it runs.
                    if (!CheckSmartAppControl()) { Log("Stopped before downloading: Smart App Control is on. Turn the setting off first, then install."); return; }
                    root = Engine.InstallRootFor(folder);   // you pick the download folder; the game folder is added inside it
                    Log("Installing to " + root);
                }
                else
                {
                    // Let people point at the folder with iw4x.exe, OR at a parent folder that has the install inside it.
                    root = Engine.FindGameRoot(folder);
                    if (root == null)
                        throw new InvalidOperationException("No IW4X install found in or under: " + folder + "\n\nPick the folder with iw4x.exe in it, or use \"Download and install IW4X\" first.");
                    Log("Repairing install at " + root);
                }

                // A new GUID in N format gives 32 hex digits without dashes, so concurrent or
                // leftover temp folders never collide; the inner finally deletes it whatever
                // happens.
                string tempDir = Path.Combine(Path.GetTempPath(), "BelvoVexIW4X_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                DlcResult dlc = null;
                try
                {
                    // One download: the full package (game client + all the Zeal client stuff).
                    string[] downloaded = await FetchPackage(Config.BaseSources, Config.BaseSha256, Path.Combine(tempDir, "base.zip"), "Zeal IW4X package", progress, ct);
                    progress.Report(Status.Of("Installing IW4X client (unpacking the game)...", 0.44));
                    string baseZip = downloaded[0];
                    // Unpacking runs on a worker thread; Log and progress handle their own
                    // marshalling back to the UI.
                    await Task.Run(() => Engine.InstallBase(baseZip, root, progress, Log, ct, Config.SkipAlways));
                    await EnsureDirectX(tempDir, ct);

                    // Optional DLC maps.
                    if (chkDlc.Checked)
                    {
                        progress.Report(Status.Of("Adding DLC maps (this can take a few minutes)...", 0.82));
                        string[] dlcDl = await FetchPackage(Config.DlcSources, Config.DlcSha256, Path.Combine(tempDir, "dlc.zip"), "DLC maps package", progress, ct);
                        string dlcZip = dlcDl[0];
                        // dlc stays null when the DLC box is unchecked, which selects the default
                        // maps message below.
                        dlc = await Task.Run(() => Engine.SyncDlc(dlcZip, root, progress, Log, ct));
                    }
                    else
                    {
                        Log("Skipping DLC maps (you unchecked it).");
                    }
                    // Reached only when everything above succeeds, so the bar fills only on
                    // success.
                    bar.Value = 1000;
                }
                finally { try { Directory.Delete(tempDir, true); } catch { } }

                // Be concrete about maps: say DLC is ready, or what is still missing.
                string maps = " Maps not installed yet: tick \"Install / repair DLC maps\" and run again.";
                // Three outcomes: base maps missing in the main folder, DLC ready (listing any
                // packs found), or incomplete with the note from SyncDlc or a generic request to
                // run again.
                if (dlc != null)
                {
                    if (!dlc.MainFolderPresent)
                        maps = " Base maps (Ranked 4v4, main folder) are still missing or empty, so the game will not start. Run again with DLC checked and use a writable IW4X folder.";
                    else if (dlc.DlcReady)
                        maps = " Maps are ready: Ranked base maps in the main folder" + (dlc.Packs.Count > 0 ? " and " + string.Join(" & ", dlc.Packs.ToArray()) + " DLC" : string.Empty) + ". Ranked does not require any specific DLC pack.";
                    else
                        maps = " DLC is still incomplete: " + (dlc.Note ?? "download it and run again.");
                }
                lblStatus.Text = (install ? "BelvoVex IW4X is ready." : "IW4X is updated and repaired.") + maps;
                if (install) Log("Install complete: " + root);

                // Launch happens only after a successful run, since every exception path skips
                // this line.
                if (chkLaunch.Checked) { Thread.Sleep(400); LaunchGame(root); }
            }
            catch (OperationCanceledException)
            {
                bar.Value = 0;
                Log("Cancelled. Nothing more was changed.");
                lblStatus.Text = "Cancelled.";
            }
            catch (HttpRequestException ex)
            {
                Fail("The internet didn't cooperate:\n" + ex.Message, Config.ManualPageUrl);
            }
            catch (IOException ex)
            {
                Fail("A file was locked or blocked (is IW4X, Zeal IW4X, or an file manager already open in it?):\n" + ex.Message +
                     "\n\nIf Windows blocked a fresh IW4X download: Windows Security -> Virus & threat protection -> " +
                     "Manage settings -> Exclusions -> Add the folder you're installing to, then run this again.", Config.ManualPageUrl);
            }
            catch (Exception ex)
            {
                // Only the first line of the message is shown. For the not-found error thrown
                // above, the dialog shows just "No IW4X install found in or under: <folder>".
                Fail(ex.Message.Split(new[] { '\n' })[0], Config.ManualPageUrl);
            }
            finally
            {
                cts = null;
                SetRunning(false);
                // running is already false here, so the Close passes through OnClosingForm without
                // another prompt.
                if (closeWhenStopped) Close();
            }
        }

        // Download a package from the first source that works; if none does, fall back to a browser download
        // that the user clicks through, picked up from the Downloads folder.
        Task<string[]> FetchPackage(string[] sources, string expectedSha256, string dest, string what,
            IProgress<Status> progress, CancellationToken ct)
        {
            // Used as the browser page when EnsurePackage passes a null preference: the first
            // source URL, or the manual page if there are no sources.
            string page = sources.Length > 0 ? sources[0] : Config.ManualPageUrl;
            return Downloader.EnsurePackage(sources, expectedSha256, dest, what, progress, Log, ct, prefer => WaitForBrowserDownload(prefer ?? page, what, expectedSha256, progress, ct));
        }

        /// <summary>
        /// Reads a per-user Explorer Shell Folders value and uses it only when it is non-empty and
        /// exists; otherwise it falls back to Downloads under the user profile.
        /// </summary>
        internal static string DownloadsFolder()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders"))
                {
                    string d = key == null ? null : key.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;
                    if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) return d;
                }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// Opens the download page and polls the Downloads folder every 3 seconds for up to 3
        /// hours. It returns the first new .zip or .7z file that has settled and passes
        /// verification, or null when the deadline passes. Cancellation ends it through Task.Delay
        /// throwing.
        /// </summary>
        async Task<string> WaitForBrowserDownload(string page, string what, string expectedSha256, IProgress<Status> progress, CancellationToken ct)
        {
            string downloads = DownloadsFolder();
            // Start watching BEFORE opening the page: a file found from earlier is excluded below, anything new gets checked.
            DateTime baseline = DateTime.Now.AddSeconds(-5);
            OpenUrl(page);
            Log("Opened the " + what + " in your browser. Click Download there -- waiting for it in " + downloads + " ...");
            lblStatus.Text = "Waiting for your browser to finish downloading the " + what + "...";

            // A file counts as finished once its SIZE has not changed between two checks and no in-progress
            // marker (.crdownload / .part / .opdownload) is in the folder.
            Dictionary<string, long> seenSize = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> rejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DateTime deadline = DateTime.Now.AddHours(3);
            while (DateTime.Now < deadline)
            {
                await Task.Delay(3000, ct);
                string[] all;
                try { all = Directory.GetFiles(downloads); }
                catch { continue; }
                // One in-progress marker anywhere in the folder holds back every candidate in that
                // poll, even when the marker belongs to an unrelated download.
                bool incomplete = all.Any(f => f.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".part", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".opdownload", StringComparison.OrdinalIgnoreCase));
                foreach (string candidate in all)
                {
                    string ext = Path.GetExtension(candidate).ToLowerInvariant();
                    if (ext != ".zip" && ext != ".7z") continue;
                    if (rejected.Contains(candidate)) continue;
                    FileInfo fi;
                    try { fi = new FileInfo(candidate); } catch { continue; }
                    // Must be new: written or created after we opened the page.
                    if (fi.LastWriteTime < baseline && fi.CreationTime < baseline) continue;
                    long prev;
                    // The size must match the previous poll's non-zero size, so a file is first
                    // seen, then accepted no earlier than the next poll about 3 seconds later. A
                    // file that keeps growing never qualifies.
                    bool stable = seenSize.TryGetValue(candidate, out prev) && prev == fi.Length && fi.Length > 0;
                    seenSize[candidate] = fi.Length;
                    if (!stable || incomplete) continue;
                    // Verify it (checksum, readable archive) - a wrong/corrupt file is skipped with a note,
                    // NOT turned into a fatal error, so waiting goes on.
                    try
                    {
                        await Downloader.VerifyPackage(candidate, expectedSha256, what, progress, ct);
                        Downloader.ValidateArchive(candidate, what, page);
                        Log("Found your download: " + candidate);
                        return candidate;
                    }
                    catch (Exception ex)
                    {
                        // A rejected path is never checked again during this wait, even if a new
                        // file later appears under the same name.
                        rejected.Add(candidate);
                        Log("Skipping " + Path.GetFileName(candidate) + " (" + ex.Message.Split(new[] { '\n' })[0] + ")");
                    }
                }
            }
            return null;
        }

        // Install the Microsoft DirectX runtime when d3d10/d3d11 are missing; nothing happens when it's already there.
        async Task EnsureDirectX(string tempDir, CancellationToken ct)
        {
            List<string> already = DirectX.Present();
            if (already.Count > 0) { Log("DirectX is already installed (" + string.Join(", ", already.ToArray()) + ") - nothing to do."); return; }
            string setup = Path.Combine(tempDir, "dxsetup.exe");
            Log("Fetching the Microsoft DirectX package (a normal Microsoft download, stored on this site for security - cached and reused)...");
            // Passes no progress reporter, so the DirectX download leaves the bar and status text
            // as they were.
            await Downloader.EnsurePackage(Config.DirectXSources, Config.DirectXSha256, setup, "Microsoft DirectX package", null, Log, ct);
            if (!File.Exists(setup)) { Log("Microsoft didn't provide the DirectX package - skipping."); return; }
            Log("Installing Microsoft DirectX (uninstall entry \"DirectX 9.29.1974.0 ReDist\")...");
            ProcessStartInfo dx = new ProcessStartInfo(setup) { Arguments = "/S", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal, CreateNoWindow = false, WorkingDirectory = tempDir };
            Process process = null;
            try { process = Process.Start(dx); }
            catch (System.ComponentModel.Win32Exception w) { if (w.NativeErrorCode == 1223) Log("You declined the Microsoft admin prompt - skipped."); else Log("The DirectX installer couldn't start (" + w.Message + ") - skipped."); dx = null; }
            if (dx == null) return;
            int exitCode = 1;
            using (process)
            {
                DateTime deadline = DateTime.Now.AddSeconds(60);
                // Polls every 400 ms, so at most about 150 checks run before the 60-second
                // deadline.
                while (DateTime.Now < deadline && !process.HasExited) { await Task.Delay(400, ct); }
                if (!process.HasExited) { process.Kill(); Log("DirectX installer timed out after 60 s - skipped."); return; }
                exitCode = process.ExitCode;
            }
            // Success is judged by the runtimes being present afterwards, not by the exit code,
            // which only appears in the failure message.
            List<string> after = DirectX.Present();
            if (after.Count > 0) Log("DirectX installed (" + string.Join(", ", after.ToArray()) + ").");
            else Log("DirectX package exit " + exitCode + "; d3d10/d3d11 are still not present - if IW4X fails to start, rerun the installer or install DirectX from Microsoft.");
        }

        // Prompt if Smart App Control is ON, and show the exact manual steps (the game won't run otherwise).
        bool CheckSmartAppControl()
        {
            if (SmartAppControl.State() != 1) return true;   // 1 = ON - iw4x.exe will be killed the moment it starts
            Log("Smart App Control is ON -- it will block IW4X until it's turned off.");
            DialogResult r = MessageBox.Show(this, SmartAppControl.Help + "\n\nOpen Windows Security now?",
                "Smart App Control will block IW4X", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r == DialogResult.Yes) SmartAppControl.OpenSettings();
            return false;
        }

        // Final pre-launch check - if iw4x.exe got damaged (which is what Windows reports as an
        // "Unsupported 16-bit application"), say that plainly instead of launching a broken exe.
        void LaunchGame(string root)
        {
            string exe = Path.Combine(root, Config.LauncherExe);
            if (!File.Exists(exe)) { Log("Couldn't find iw4x.exe in " + root + ". Start IW4X yourself from that folder."); return; }
            string integrity = Engine.CheckFile(exe, -1);
            if (integrity != null)
            {
                Log("Not starting iw4x.exe: it's damaged (" + integrity + ").");
                Warn("iw4x.exe is damaged (" + integrity + "), which is what Windows reports as an \"Unsupported 16-bit application\".\n\n" +
                     "Antivirus usually causes this. Add the IW4X folder as an exclusion in your antivirus (Windows Security -> Virus & " +
                     "threat protection -> Exclusions), then run \"Download and install IW4X\" again.");
                return;
            }
            if (!CheckSmartAppControl())
            {
                Log("Not starting IW4X yet. After turning Smart App Control off, start iw4x.exe from " + root + ".");
                return;
            }
            try
            {
                // The art packs come first; closing their window skips them, so it never blocks playing.
                ArtPack.EnsureWithWindow(root, Log);
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                psi.WorkingDirectory = root;
                psi.UseShellExecute = true;
                Process.Start(psi);
                Log("Started iw4x.exe. See you in game!");
            }
            catch (Exception ex)
            {
                Log("Couldn't start iw4x.exe: " + ex.Message);
                Log("If Windows blocked it: check Smart App Control (Windows Security -> App & browser control) and your antivirus.");
            }
        }

        /// <summary>
        /// Resets the bar, marks the status red, and logs the message with blank-line breaks
        /// collapsed to spaces. With a URL it asks whether to open the manual page; without one it
        /// shows a plain error box.
        /// </summary>
        void Fail(string message, string manualUrl)
        {
            bar.Value = 0;
            lblStatus.Text = "Install did not finish.";
            lblStatus.ForeColor = Bad;
            Log("ERROR: " + message.Replace("\n\n", " "));
            if (manualUrl != null)
            {
                DialogResult r = MessageBox.Show(this, message + "\n\nOpen the manual download page in your browser?",
                    Config.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r == DialogResult.Yes) OpenUrl(manualUrl);
            }
            else
            {
                MessageBox.Show(this, message, Config.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void Warn(string message)
        {
            MessageBox.Show(this, message, Config.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Opens the URL through the shell in the default browser; start failures are ignored, so
        /// callers get no signal.
        /// </summary>
        static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Outside a run, closing proceeds normally. During a run this close is always cancelled;
        /// on Yes it sets closeWhenStopped and signals the token, and Run's finally block then
        /// closes the form. On No the run simply continues.
        /// </summary>
        void OnClosingForm(object sender, FormClosingEventArgs e)
        {
            if (!running) return;
            DialogResult r = MessageBox.Show(this, "The install is still running. Stop it and close?",
                Config.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            e.Cancel = true;    // either way this isn't the real close - wait for the cancel to land first
            if (r == DialogResult.Yes && cts != null)
            {
                closeWhenStopped = true;   // Run's finally block finishes the close once the token fires
                cts.Cancel();
            }
        }
    }
}
