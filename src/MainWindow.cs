/*
 * Builds and drives the launcher's main window: it loads per-profile settings, lays out the realm
 * access panel, and routes every long-running action through one guarded runner that disables the
 * buttons, owns a cancellation token and reports errors in one place. A 30-second timer probes the
 * login and world ports, and at most every five minutes it starts a manifest check. A manifest
 * check fetches the signed list into shared fields, then either applies it to the client folder,
 * runs SquadAutoUpdate, or hands off to the launcher installer. The busy flag, the cancellation
 * source and the last manifest with its hash are shared by all handlers, and every handler assumes
 * it runs on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalveNex
{
    public class MainWindow : Form
    {
        /// <summary>
        /// Either the fixed per-user settings file or a path given at startup. Profile switches,
        /// the Settings dialog and the self-update all write back here.
        /// </summary>
        readonly string settingsPath;
        private Settings settings;
        private readonly Label status = new Label(), version = new Label(), activity = new Label();
        private readonly TextBox notes = new TextBox();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button play = new Button(), repair = new Button(), options = new Button(), import = new Button(), cancel = new Button(), selfUpdate = new Button();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly ComboBox profileChoice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// busy is true while Run (or the Graphics or Settings dialog) holds the window, and checking
        /// stops port probes from overlapping. Both are only touched on the UI thread.
        /// </summary>
        private bool busy, checking;
        /// <summary>
        /// UTC ticks of the last progress update that was shown, used by Report to throttle
        /// updates.
        /// </summary>
        private long lastReport;
        private DateTime lastAutomaticCheck = DateTime.UtcNow;
        /// <summary>
        /// Non-null only inside Run. Workers read its token, and the Cancel button cancels it.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Filled together by LoadManifest from one fetch. They are reset to null when the profile
        /// or settings change, so a manifest from another feed is never applied.
        /// </summary>
        private PatchManifest lastManifest;
        private string lastHash;
        private Color background = Color.FromArgb(16, 24, 33), panel = Color.FromArgb(27, 39, 51), gold = Color.FromArgb(219, 177, 90);

        public MainWindow(string profile, bool preview = false)
        {
            // With a profile argument, the settings path is whatever follows its first ten
            // characters, made absolute.
            settingsPath = profile == null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalveNex", "settings.json")
                : Path.GetFullPath(profile.Substring(10));
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Text = "Ironvale WoW";
            ClientSize = new Size(930, 650);
            MinimumSize = new Size(946, 689);
            BackColor = background;
            ForeColor = Color.WhiteSmoke;
            Font = new Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterScreen;
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.config.json");
            // Settings come from the saved file first, then the template next to the executable,
            // then defaults.
            settings = File.Exists(settingsPath) ? Disk.Read<Settings>(settingsPath) :
                File.Exists(template) ? Disk.Read<Settings>(template) : new Settings();
            if (string.IsNullOrWhiteSpace(settings.ClientPath)) settings.ClientPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalveNex", "Client");
            ClientProfiles.Initialize(settings); DoubleBuffered = true;
            ClientSize = new Size(1120, 730); MinimumSize = new Size(1136, 769);
            BackgroundImage = Art("Fortress"); BackgroundImageLayout = ImageLayout.Stretch;
            var crest = new PictureBox { Image = Art("Crest"), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(9,12,16), Location = new Point(62, 70), Size = new Size(430, 430) };
            var tagline = new Label { Text = "BUILD YOUR SQUAD.\r\nCLAIM YOUR LEGEND.", Font = new Font("Georgia", 21, FontStyle.Bold),
                ForeColor = gold, BackColor=Color.Transparent, Location = new Point(48, 526), Size = new Size(460, 76), TextAlign = ContentAlignment.MiddleCenter };
            var expansions = new Label { Text = "VANILLA   /   THE BURNING CRUSADE   /   WRATH", ForeColor=Color.FromArgb(170,198,214), BackColor=Color.Transparent,
                Location=new Point(40,607), Size=new Size(480,26), TextAlign = ContentAlignment.MiddleCenter, Font=new Font("Segoe UI", 9, FontStyle.Bold) };
            var access = new Panel { Location = new Point(552, 32), Size = new Size(536, 666),
                BackColor = Color.FromArgb(17,24,31), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right };
            access.Paint += (sender, e) => { using (var border = new Pen(Color.FromArgb(136,107,62))) e.Graphics.DrawRectangle(border,0,0,access.Width-1,access.Height-1); };
            var projectTitle = new Label { Text="REALM ACCESS", Font=new Font("Georgia", 24, FontStyle.Bold), ForeColor=gold, Location=new Point(26,24), Size=new Size(484,40) };
            var projectSubtitle = new Label { Text="IRONVALE  /  WORLD OF WARCRAFT", Font=new Font("Segoe UI", 9, FontStyle.Bold), ForeColor=Color.FromArgb(142,181,205), Location=new Point(28,72), Size=new Size(482,24) };
            status.SetBounds(28, 110, 482, 43); status.Font = new Font("Segoe UI", 9); status.Text = "Checking realm connectivity…";
            version.SetBounds(28, 155, 482, 32); version.Font = new Font("Segoe UI", 9); version.ForeColor = Color.Silver;
            // Preview mode shows fixed placeholder text. It also never starts the timer or the
            // Shown work below.
            if (preview) { status.Text="Auth: not checked   •   World: not checked"; version.Text="Client: awaiting installation   •   Launcher 1.0.12"; }
            var updatesTitle = new Label { Text="LATEST DISPATCH", Font=new Font("Segoe UI", 9, FontStyle.Bold), ForeColor=gold, Location=new Point(28,201), Size=new Size(480,24) };
            notes.SetBounds(28, 234, 480, 133); notes.Multiline = true; notes.ReadOnly = true; notes.ScrollBars = ScrollBars.Vertical;
            notes.BackColor = access.BackColor; notes.ForeColor = Color.FromArgb(204,212,219); notes.BorderStyle=BorderStyle.None; notes.TabStop=false;
            notes.Text = "Your adventure starts here.\r\n\r\nInstall the complete Ironvale client, choose your add-ons, and enter Azeroth with your squad.\r\n\r\nAlready have a client? Use Copy existing client below.";
            activity.SetBounds(28, 380, 480, 42); activity.Font = new Font("Segoe UI", 9); activity.ForeColor = Color.FromArgb(154,196,218);
            progress.SetBounds(28, 425, 480, 8);
            // The button captions are chosen from whether the client executable already exists.
            // RefreshVersion updates them later from the same test.
            bool installed = File.Exists(Path.Combine(settings.ClientPath, "Wow.exe"));
            Style(play, installed ? "PLAY" : "INSTALL CLIENT", 28, 450, 480, true);
            Style(repair, "Update / Repair", 28, 510, 154, false); repair.Enabled=installed;
            var addons = new Button();
            Style(addons, "Add-ons", 191, 510, 154, false);
            Style(options, "Settings", 354, 510, 154, false);
            Style(import, "Copy existing client", 28, 564, 238, false);
            Style(cancel, "Cancel", 276, 564, 232, false); Style(selfUpdate, "Install launcher update", 28, 617, 245, false);
            selfUpdate.Height=32; selfUpdate.Visible=false;
            var graphicsLink = new LinkLabel { Text = "Graphics", LinkColor = gold, ActiveLinkColor = Color.White, Location = new Point(295, 623), AutoSize = true };
            // Sets busy around the modal dialog so that timer checks and Run calls stay out while
            // the dialog is open. The finally clears it even if the dialog throws.
            graphicsLink.LinkClicked += (sender, e) => { if (busy) return; busy = true; try { using (var window = new GraphicsWindow(settings)) window.ShowDialog(this); } finally { busy = false; } };
            access.Controls.Add(graphicsLink);
            var updateLogs = new LinkLabel { Text="Update logs", LinkColor=gold, ActiveLinkColor=Color.White, VisitedLinkColor=gold, Location=new Point(410,623), AutoSize=true };
            updateLogs.LinkClicked += (sender,e)=>{ try { var directory=Paths.Under(settings.ClientPath,".sappers/logs", true); Directory.CreateDirectory(directory); Process.Start(directory); } catch(Exception ex){ Error(ex); } };
            // The button labelled Add-ons only refuses to open while busy. It does not set busy
            // itself.
            addons.Click += (sender,e) => { if(busy) return; using (var window=new AddonsWindow(settings)) window.ShowDialog(this); };
            access.Controls.AddRange(new Control[] { projectTitle, projectSubtitle, status, version, updatesTitle, notes, activity, progress, play, repair, addons,
                options, import, cancel, selfUpdate, updateLogs });
            var website = new LinkLabel { Text="WEBSITE  /  CREATE ACCOUNT", LinkColor=gold, ActiveLinkColor=Color.White, VisitedLinkColor=gold, BackColor=Color.Transparent, Location=new Point(168, 674), AutoSize=true, Font=new Font("Segoe UI", 9, FontStyle.Bold) };
            website.LinkClicked += (sender, e) => { try { Process.Start(new ProcessStartInfo("https://ironvale.example/wow/") { UseShellExecute = true }); } catch (Exception ex) { Error(ex); } };
            Controls.AddRange(new Control[] { crest, tagline, expansions, website, access });
            profileChoice.Items.AddRange(new object[]{"Standard","HD"});
            profileChoice.SetBounds(168,642,240,28); profileChoice.SelectedItem=settings.ClientProfile; profileChoice.BackColor=panel; profileChoice.ForeColor=Color.WhiteSmoke;
            Controls.Add(profileChoice);
            // Switching profile saves the new settings before adopting them. If Switch or the save
            // throws, the combo box is reset to the old profile. That reset raises this event
            // again, and the equality check returns early on it.
            profileChoice.SelectedIndexChanged += async (sender,e) => {
                if (busy || (string)profileChoice.SelectedItem == settings.ClientProfile) return;
                // The cached manifest and the launcher-update button belong to the old profile's
                // feed, so both are cleared.
                try { var switched = ClientProfiles.Switch(settings, (string)profileChoice.SelectedItem); Disk.Write(settingsPath, switched); settings = switched; lastManifest=null; selfUpdate.Visible=false;
                    notes.Text="Selected " + settings.ClientProfile + " client. Each profile has its own files and update history.";
                    RefreshVersion(); if (!string.IsNullOrWhiteSpace(settings.BaseUrl)) await Check(settings.AutoUpdate);
                } catch(Exception ex) { profileChoice.SelectedItem=settings.ClientProfile; Error(ex); }
            };
            ActiveControl = play;
            // Play works as Install until the client executable exists.
            play.Click += async (sender, e) => { if (File.Exists(Paths.Under(settings.ClientPath, "Wow.exe"))) await Play(); else await UpdateClient(); };
            repair.Click += async (sender, e) => await UpdateClient();
            // Sets busy around the modal dialog, as the Graphics link does, so that a timer check
            // cannot start an update whose settings and manifest a Save would replace.
            options.Click += async (sender, e) => {
                if (busy) return; busy = true;
                using (var window = new SettingsWindow(settings)) {
                    try { if (window.ShowDialog(this) != DialogResult.OK) return; } finally { busy = false; }
                    // Changed settings may point at other hosts or another feed, so status is
                    // probed again and the feed is re-read without applying updates.
                    settings = window.Value; Disk.Write(settingsPath, settings); lastManifest = null; selfUpdate.Visible=false; RefreshVersion(); await CheckStatus(); if (!string.IsNullOrWhiteSpace(settings.BaseUrl)) await Check(false);
                }
            };
            import.Click += async (sender, e) => await Import();
            // This only requests cancellation. Workers stop at their next token check.
            cancel.Click += (sender, e) => { if (cancellation != null) cancellation.Cancel(); };
            selfUpdate.Click += async (sender, e) => await SelfUpdate();
            cancel.Enabled = false;
            timer.Interval = 30000;
            // Ports are probed every tick, every 30 seconds. An automatic update check runs only
            // when idle, a feed is set, at least five minutes have passed, and no process named
            // Wow is running.
            timer.Tick += async (sender, e) => {
                await CheckStatus();
                if (!busy && (settings.AutoUpdate || settings.AutoUpdateLauncher) && !string.IsNullOrWhiteSpace(settings.BaseUrl)
                    && DateTime.UtcNow - lastAutomaticCheck >= TimeSpan.FromMinutes(5)) {
                    // The stamp is taken before checking for a running game, so a running game
                    // still waits another five minutes.
                    lastAutomaticCheck = DateTime.UtcNow;
                    // GetProcessesByName returns process handles that must be disposed, so each
                    // one is disposed once its count is known.
                    var processes = Process.GetProcessesByName("Wow"); bool running = processes.Length > 0;
                    foreach (var process in processes) process.Dispose();
                    if (!running) await Check(settings.AutoUpdate);
                }
            };
            if (!preview) timer.Start();
            Shown += async (sender, e) => {
                if (preview) return;
                // Recovery runs first through Run, so version, status and the update check see the
                // client folder after any interrupted work has been handled.
                await Run(async () => await Task.Run(() => { using (var engine = new Engine(settings.ClientPath)) engine.Recover(); }));
                RefreshVersion(); await CheckStatus(); if (!string.IsNullOrWhiteSpace(settings.BaseUrl)) await Check(settings.AutoUpdate);
            };
            // Closing is refused while an operation holds busy. Cancel must finish first.
            FormClosing += (sender, e) => { if (busy) { e.Cancel = true; activity.Text = "Finish or cancel the current operation before closing."; } };
        }

        /// <summary>
        /// Applies the shared button look at a fixed height of 48. Primary buttons use gold with
        /// dark text, and the others use the panel colour.
        /// </summary>
        void Style(Button b, string text, int x, int y, int w, bool primary)
        {
            b.Text = text; b.SetBounds(x, y, w, 48); b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = primary ? Color.FromArgb(255,212,136) : Color.FromArgb(78,99,111); b.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(244,201,117):Color.FromArgb(42,61,74); b.Cursor=Cursors.Hand; b.BackColor = primary ? gold : panel;
            b.ForeColor = primary ? background : Color.WhiteSmoke; b.Anchor=AnchorStyles.Top|AnchorStyles.Left;
            b.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        }

        /// <summary>
        /// Loads an embedded image by resource name and throws if it is missing. The image is
        /// copied into a new Bitmap because Image.FromStream needs its stream for the image's
        /// lifetime, and here the stream is disposed right away.
        /// </summary>
        static Image Art(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (stream == null) throw new InvalidDataException("Missing launcher artwork: " + name);
                using (var loaded = Image.FromStream(stream)) return new Bitmap(loaded);
            }
        }

        /// <summary>
        /// Frees what Art created: the background and the images of direct PictureBox children,
        /// such as the crest. Nested controls are not scanned.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                timer.Dispose(); if (BackgroundImage != null) BackgroundImage.Dispose();
                foreach (Control child in Controls) { var picture = child as PictureBox; if (picture != null && picture.Image != null) picture.Image.Dispose(); }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Recursively gives a control tree the dark colours. Each child is themed before the
        /// button check, so button colours override the generic ones.
        /// </summary>
        public static void Theme(Control root)
        {
            root.BackColor = Color.FromArgb(17, 24, 31); root.ForeColor = Color.FromArgb(225, 228, 232);
            foreach (Control child in root.Controls) {
                Theme(child);
                if (child is Button button) {
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderColor = Color.FromArgb(125, 102, 66);
                    button.BackColor = Color.FromArgb(34,46,56);
                    button.ForeColor = Color.FromArgb(230, 193, 126);
                    button.Cursor = Cursors.Hand;
                }
            }
        }
        /// <summary>
        /// Central error sink. A cancellation only updates the activity line, while other errors
        /// also show a message box. Logging goes through a fresh Engine, and any failure while
        /// logging is ignored so the original error is still reported.
        /// </summary>
        void Error(Exception e)
        {
            activity.Text = e is OperationCanceledException ? "Cancelled. Verified staged data is retained for resume." : "Action stopped: " + e.Message;
            try { using (var engine = new Engine(settings.ClientPath)) engine.Log(e.ToString()); } catch {}
            if (!(e is OperationCanceledException)) MessageBox.Show(this, e.Message, "Ironvale WoW", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Re-entrancy guard for all long actions. A call made while busy returns at once and does
        /// nothing, so callers cannot rely on the action having run.
        /// </summary>
        async Task Run(Func<Task> action)
        {
            if (busy) return; busy = true; cancellation = new CancellationTokenSource();
            profileChoice.Enabled=false; play.Enabled = repair.Enabled = options.Enabled = import.Enabled = selfUpdate.Enabled = false; cancel.Enabled = true;
            // Exceptions never escape Run. They are shown through Error, so awaiting Run tells the
            // caller nothing about success.
            try { await action(); } catch (Exception e) { Error(e); }
            finally { profileChoice.Enabled=true; busy = false; cancellation.Dispose(); cancellation = null; play.Enabled = repair.Enabled = options.Enabled = import.Enabled = selfUpdate.Enabled = true; cancel.Enabled = false; RefreshVersion(); }
        }

        /// <summary>
        /// May be called from worker threads, so the controls are updated through BeginInvoke.
        /// Updates below 100 percent that come within 100 ms of the last shown one are dropped:
        /// with calls at 0, 50 and 120 ms, the 50 ms call is skipped.
        /// </summary>
        void Report(string text, int percent)
        {
            if (IsDisposed) return;
            long now = DateTime.UtcNow.Ticks;
            if (percent < 100 && now - lastReport < TimeSpan.FromMilliseconds(100).Ticks) return;
            lastReport = now;
            // Cancel stays enabled only below 80 percent. The copy and download loops here scale
            // to at most 79 so they remain cancellable.
            BeginInvoke(new Action(() => { activity.Text = text; progress.Value = Math.Max(0, Math.Min(100, percent)); cancel.Enabled = busy && percent < 80; }));
        }
        void RefreshVersion()
        {
            // A client with the executable but sequence 0 has not yet taken a patch, so a local
            // label is shown instead of the stored version.
            try { using (var engine = new Engine(settings.ClientPath)) { var state=engine.State(); bool hasWow=File.Exists(Paths.Under(engine.Root, "Wow.exe")); string installed=state.Sequence==0 && hasWow ? "Local 3.3.5a (awaiting first patch)" : state.Version; version.Text="Client: " + installed + "    •    Launcher 1.0.12"; play.Text=hasWow ? "PLAY" : "INSTALL CLIENT"; repair.Enabled=hasWow && !busy; } }
            catch (Exception e) { version.Text = "Client unavailable: " + e.Message; }
        }

        /// <summary>
        /// A TCP reachability probe with a 2.5-second limit. Empty hosts and ports outside 1–65535
        /// return false without a connection attempt, and any exception also means false.
        /// </summary>
        async Task<bool> Port(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host) || port < 1 || port > 65535) return false;
            try {
                using (var client = new TcpClient()) {
                    var connect = client.ConnectAsync(host, port);
                    var timeout = Task.Delay(2500);
                    Task completed = await Task.WhenAny(connect, timeout);
                    // The abandoned connect task is still awaited in the background so its later
                    // fault is observed and swallowed.
                    if (completed != connect) { ObserveFault(connect); return false; }
                    await connect; return client.Connected;
                }
            } catch { return false; }
        }
        /// <summary>
        /// async void is used so this fire-and-forget observer has nothing to return or await.
        /// </summary>
        async static void ObserveFault(Task task) { try { await task; } catch {} }

        async Task CheckStatus()
        {
            // Guards against overlap, because the timer, the Settings dialog and startup can all
            // call this while a probe of up to 2.5 s is still pending.
            if (checking) return; checking = true;
            try {
                // Both probes start before either is awaited, so the wait is about the slower one,
                // not the sum.
                var authentication = Port(settings.RealmHost, settings.RealmPort);
                var world = Port(settings.WorldHost, settings.WorldPort);
                await Task.WhenAll(authentication, world);
                status.Text = "TEST REALM  •  Auth: " + (authentication.Result ? "reachable" : "unreachable") +
                    "  •  World: " + (world.Result ? "reachable" : "unreachable") + "  |  TCP check " + DateTime.Now.ToShortTimeString();
            } finally { checking = false; }
        }

        async Task LoadManifest()
        {
            activity.Text = "Checking approved updates…";
            // The network fetch runs off the UI thread and fills both shared fields from the same
            // call, so the hash always matches the manifest.
            await Task.Run(() => { lastManifest = new Network(settings).Manifest(out lastHash); });
            // Sizes are summed and divided by 2^30, so 5368709120 bytes shows as 5.00 GiB. Line
            // feeds become CRLF because a multiline TextBox needs CRLF.
            notes.Text = "Release " + lastManifest.Version + "  •  Full client: " + (lastManifest.Files.Sum(f => f.Size) / 1073741824.0).ToString("0.00") + " GiB\r\n" +
                "Only missing or changed files will download.\r\n\r\n" + (lastManifest.Notes ?? "").Replace("\n", "\r\n");
            // Version compares component by component, so 1.0.9 is older than 1.0.12 even though a
            // string comparison would say the opposite.
            selfUpdate.Visible = lastManifest.Launcher != null && new Version(lastManifest.Launcher.Version) > new Version("1.0.12");
        }

        /// <summary>
        /// Loads the manifest and, when asked to update with a client present and no automatic
        /// launcher upgrade pending, applies it if the stored manifest hash differs.
        /// </summary>
        async Task Check(bool update)
        {
            bool upgrade = false;
            await Run(async () => {
                await LoadManifest();
                upgrade = settings.AutoUpdateLauncher && lastManifest.Launcher != null && new Version(lastManifest.Launcher.Version) > new Version("1.0.12");
                if (update && !upgrade && File.Exists(Path.Combine(settings.ClientPath, "Wow.exe"))) {
                    bool changed;
                    using (var local = new Engine(settings.ClientPath)) changed = local.State().ManifestHash != lastHash;
                    if (changed) await Apply();
                    else activity.Text = settings.ClientProfile + " client is up to date.";
                    // Runs after the client check in both branches, using the token of the Run
                    // that is still active.
                    await Task.Run(() => SquadAutoUpdate.Apply(settings, cancellation.Token));
                } else activity.Text = upgrade ? "Installing verified launcher update…" : "Ready. Select Install client or Play for " + settings.ClientProfile + ".";
            });
            // The launcher upgrade runs after Run returns, because SelfUpdate uses Run too and
            // would return at once while busy.
            if (upgrade) await SelfUpdate(true);
        }

        /// <summary>
        /// Precondition: LoadManifest has filled lastManifest and lastHash. The engine does the
        /// update on a worker thread, and quick is passed through to it unchanged.
        /// </summary>
        async Task Apply(bool quick = false)
        {
            // A folder with no client executable can only be installed from a feed that lists the
            // executable and at least one .MPQ file under Data/. Otherwise nothing is downloaded.
            if (!File.Exists(Paths.Under(settings.ClientPath, "Wow.exe")) && (!lastManifest.Files.Any(f => f.Path.Equals("Wow.exe", StringComparison.OrdinalIgnoreCase)) || !lastManifest.Files.Any(f => f.Path.StartsWith("Data/",StringComparison.OrdinalIgnoreCase) && f.Path.EndsWith(".MPQ",StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException("This feed does not contain a full client. Ask the host to publish the complete approved 3.3.5a client for new installs.");
            // Declining is reported as a cancellation, so Error shows no message box.
            if (!ApprovePersonal()) throw new OperationCanceledException();
            await Task.Run(() => {
                using (var engine = new Engine(settings.ClientPath)) {
                    engine.Progress = Report; engine.Update(lastManifest, lastHash, new Network(settings), true, cancellation.Token, quick);
                }
            });
        }

        /// <summary>
        /// Asks before files marked Personal are replaced. No such files means approval without a
        /// prompt. With 45 such files, 30 paths are listed, followed by "… and 15 more".
        /// </summary>
        bool ApprovePersonal()
        {
            string[] personal = lastManifest.Files.Where(f => f.Personal).Select(f => f.Path).ToArray();
            if (personal.Length == 0) return true;
            return MessageBox.Show(this, "This signed patch explicitly replaces personal files:\r\n\r\n" +
                string.Join("\r\n", personal.Take(30)) + (personal.Length > 30 ? "\r\n… and " + (personal.Length - 30) + " more. See manifest before approving." : "") +
                "\r\n\r\nBackups will be retained. Apply these changes?", "Personal file changes",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        async Task UpdateClient() { await Run(async () => { await LoadManifest(); await Apply(); }); }

        /// <summary>
        /// With a feed set, a quick update runs before launch. Without one, the game starts from
        /// the local files as they are.
        /// </summary>
        async Task Play() {
            await Run(async () => {
                if (!string.IsNullOrWhiteSpace(settings.BaseUrl)) {
                    await LoadManifest();
                    await Apply(true);
                }
                activity.Text = "Updating Ironvale addons…";
                await Task.Run(() => SquadAutoUpdate.Apply(settings, cancellation.Token));
                // The launch runs on a worker thread and only after SquadAutoUpdate has finished.
                await Task.Run(() => { using (var engine = new Engine(settings.ClientPath)) engine.Launch(settings); });
                activity.Text = "World of Warcraft started.";
            });
        }

        async Task Import()
        {
            // The folder is chosen before Run, so the modal dialog does not hold busy.
            using (var dialog = new FolderBrowserDialog { Description = "Select your existing WoW 3.3.5a client. A clean copy goes to the client folder in Settings." }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string selected = dialog.SelectedPath;
                await Run(async () => {
                    await Task.Run(() => {
                        // Trailing backslashes are removed before comparing, and a backslash is
                        // added back for the prefix test, so C:\Game and C:\Games count as
                        // separate while C:\Game\Sub counts as nested.
                        string source = Path.GetFullPath(selected).TrimEnd('\\');
                        string dest = Path.GetFullPath(settings.ClientPath).TrimEnd('\\');
                        if (source.Equals(dest, StringComparison.OrdinalIgnoreCase) || dest.StartsWith(source + "\\", StringComparison.OrdinalIgnoreCase) || source.StartsWith(dest + "\\", StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Source and destination must be separate folders.");
                        Paths.NoLinks(source); Engine.EnsureStopped();
                        string executable = Paths.Under(source, "Wow.exe");
                        // The source must hold the client executable whose FilePrivatePart is
                        // exactly 12340.
                        if (!File.Exists(executable) || FileVersionInfo.GetVersionInfo(executable).FilePrivatePart != 12340) throw new IOException("Source must contain Wow.exe build 12340.");
                        using (var engine = new Engine(dest)) {
                            engine.Recover(); var files = Paths.BaseFiles(source).ToList();
                            // Only files missing at the destination count toward the space needed.
                            // The drive must also keep 128 MiB free beyond that.
                            long required = files.Where(p => !File.Exists(Paths.Under(dest, p))).Sum(p => new FileInfo(Paths.Under(source, p)).Length);
                            if (new DriveInfo(Path.GetPathRoot(dest)).AvailableFreeSpace < required + 128L * 1048576) throw new IOException("Not enough room for the clean client copy.");
                            // The pending record lists the source and files before any copy, and
                            // it is deleted only after the loop and realm setup finish.
                            string pending=Paths.Under(dest,".sappers/import.pending.json", true); Disk.Write(pending,new { Source=source, Files=files}); int done = 0;
                            foreach (string relative in files) {
                                cancellation.Token.ThrowIfCancellationRequested(); Engine.EnsureStopped();
                                string sourceFile = Paths.Under(source, relative), targetFile = Paths.Under(dest, relative);
                                // Progress scales to 79 at most. With 3 files it reads 26, 52,
                                // then 79.
                                Report("Copying clean client: " + relative, ++done * 79 / files.Count);
                                // A destination file that already exists is kept only if its hash
                                // matches the source. This lets an interrupted import resume, and
                                // any other content stops the import.
                                if (File.Exists(targetFile)) { if (Disk.Hash(targetFile) != Disk.Hash(sourceFile)) throw new IOException("Destination file already differs: " + relative + ". Choose an empty client folder."); continue; }
                                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                                // Every file is copied into the same temporary file, hash-checked
                                // against the source and then moved into place, so a final path
                                // never holds a partial copy.
                                string temporary = Paths.Under(dest, ".sappers/import.tmp", true);
                                using (Stream input = File.OpenRead(sourceFile), output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) {
                                    byte[] buffer = new byte[1048576]; int count;
                                    // Cancellation is checked per 1 MiB chunk as well as per file,
                                    // so large archives stop promptly.
                                    while ((count = input.Read(buffer,0,buffer.Length)) > 0) { cancellation.Token.ThrowIfCancellationRequested(); output.Write(buffer,0,count); }
                                    ((FileStream)output).Flush(true);
                                }
                                if (Disk.Hash(temporary) != Disk.Hash(sourceFile)) throw new IOException("Copy verification failed: " + relative);
                                File.Move(temporary,targetFile);
                            }
                            // Realm configuration and the log entry happen only after every file
                            // is in place.
                            engine.ConfigureRealm(settings); engine.Log("Imported clean base files from " + source); File.Delete(pending); }
                    });
                    activity.Text = "Clean client copied. Personal settings and graphics mods were excluded. Ready to Play.";
                    progress.Value = 100;
                });
            }
        }
        /// <summary>
        /// Downloads and starts a newer launcher installer, then closes. Nothing happens when the
        /// manifest offers no newer version.
        /// </summary>
        async Task SelfUpdate(bool automatic = false) { await Run(async () => {
            await LoadManifest(); var release = lastManifest.Launcher;
            if (release == null || new Version(release.Version) <= new Version("1.0.12")) return;
            // The manifest is rejected if its sequence is older than the installed one, or equal
            // with a different hash. The installer is then saved under a name built from its
            // SHA-256, with progress capped at 79.
            string setup = null; await Task.Run(() => { using (var engine = new Engine(settings.ClientPath)) { Engine.EnsureStopped(); engine.Recover(); var state = engine.State(); if (lastManifest.Sequence < state.Sequence || (lastManifest.Sequence == state.Sequence && lastHash != state.ManifestHash)) throw new InvalidDataException("Old or reused manifest sequence rejected."); setup = Paths.Under(settings.ClientPath, ".sappers/launcher/TalveNex-Setup-" + release.Sha256 + ".exe", true); new Network(settings).Download(new PatchFile { Path = "launcher installer", Sha256 = release.Sha256, Size = release.Size }, setup, (d,s) => Report("Downloading launcher update…", (int)(d*79/s)), cancellation.Token); } });
            if (!automatic && MessageBox.Show(this, "The verified launcher installer is ready. Close this launcher and install version "+release.Version+"?", "Launcher update", MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
            // Settings are saved before the handoff. An automatic update passes silent mode and
            // the settings path as Base64 of UTF-8, and every run passes this process id and the
            // launcher folder. Close is posted through BeginInvoke instead of called directly,
            // because a direct call made while busy would be refused by the FormClosing guard.
            Disk.Write(settingsPath, settings); var start=new ProcessStartInfo(setup, (automatic?"/silent /restart-profile="+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(settingsPath))+" ":"")+"/waitpid="+Process.GetCurrentProcess().Id+" /dir=\""+AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\')+"\""){UseShellExecute=true}; Process.Start(start); BeginInvoke(new Action(()=>Close()));
        }); }
    }
}
