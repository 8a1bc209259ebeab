/*
 * Builds the launcher's borderless window, which checks for game updates on a background thread
 * and starts the installed game through batch files. The constructor lays out the controls and
 * wires their events, and showing the window starts the first check. Check runs on a worker thread
 * and talks to the window only through Ui, SetStatus and SetButtons, which queue work onto the UI
 * thread. OnPaint draws everything except the child controls from the status and build labels, so
 * the wording of status messages decides whether a banner is shown. Settings are kept as key=value
 * lines in a small text file beside the launcher.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace EvmeVan.Launcher {
    class MainForm : Form {
        readonly Slot status;
        readonly Slot buildLbl;
        readonly Road bar;
        /// <summary>
        /// The game-starting buttons are enabled only by SetButtons, and only when no update is
        /// running and a build is installed.
        /// </summary>
        readonly GiltButton play = new GiltButton("Play", BtnKind.Go);
        readonly GiltButton host = new GiltButton("Host", BtnKind.Plain);
        readonly GiltButton join = new GiltButton("Join", BtnKind.Plain);
        readonly GiltButton prev = new GiltButton("Play previous build", BtnKind.Link);
        readonly GiltButton retry = new GiltButton("Check for update", BtnKind.Link);
        readonly GiltButton logBtn = new GiltButton("Show log", BtnKind.Link);
        readonly GiltButton minBtn = new GiltButton("_", BtnKind.Glyph);
        readonly GiltButton closeBtn = new GiltButton("x", BtnKind.Glyph);
        readonly TextBox ip = new TextBox();
        readonly TextBox log = new TextBox();
        /// <summary>
        /// The host address frame is painted by OnPaint, and the ip text box is placed 10 pixels
        /// inside it, so moving one means moving the other.
        /// </summary>
        static readonly Rectangle IpBox = new Rectangle(240, 316, 130, 38);
        readonly Updater up = new Updater(Program.Root);
        /// <summary>
        /// One source serves the form's whole life and is cancelled only when the user agrees to
        /// stop a running update while closing.
        /// </summary>
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// worker is the single update thread, logFile is set in the constructor before the
        /// updater's log hook is attached, and busy is written only on the UI thread by SetButtons
        /// so OnPaint can choose between a progress line and a plain diamond.
        /// </summary>
        Thread worker; string logFile; bool busy;
        Bitmap sky;

        public MainForm() {
            status = new Slot(this);
            buildLbl = new Slot(this);
            bar = new Road(this);
            Text = "EvmeVan " + Program.Version;
            ClientSize = new Size(640, 400);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            DoubleBuffered = true;
            BackColor = Theme.Night0;
            ForeColor = Theme.Ink;
            Font = new Font(Theme.Serif, 10);
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch (Exception) { }

            closeBtn.Bounds = new Rectangle(608, 4, 26, 24); minBtn.Bounds = new Rectangle(580, 4, 26, 24);
            play.Bounds = new Rectangle(40, 316, 100, 38); host.Bounds = new Rectangle(150, 316, 80, 38);
            ip.Bounds = new Rectangle(IpBox.X + 10, IpBox.Y + 10, IpBox.Width - 20, 20);
            ip.Text = LoadSetting("last_ip"); ip.BorderStyle = BorderStyle.None; ip.BackColor = Theme.Field;
            ip.ForeColor = Theme.Ink; ip.Font = new Font(Theme.Serif, 11);
            join.Bounds = new Rectangle(380, 316, 80, 38);
            retry.Bounds = new Rectangle(470, 314, 130, 18); prev.Bounds = new Rectangle(470, 338, 130, 18);
            logBtn.Bounds = new Rectangle(470, 362, 130, 18);
            log.Bounds = new Rectangle(40, 80, 560, 150); log.Multiline = true; log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical; log.BackColor = Theme.Field;
            log.ForeColor = Color.FromArgb(184, 174, 146); log.BorderStyle = BorderStyle.FixedSingle;
            log.Font = new Font("Consolas", 8.5f); log.Visible = false;
            Controls.AddRange(new Control[] { minBtn, closeBtn, play, host, ip, join, prev, retry, logBtn, log });
            // Focus changes repaint only the address frame, because its border colour and
            // placeholder text depend on focus.
            ip.GotFocus += (s, e) => Invalidate(IpBox); ip.LostFocus += (s, e) => Invalidate(IpBox);
            // Enter acts like the Join button only while Join is enabled, and the key press is
            // suppressed so the text box does not handle it as well.
            ip.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && join.Enabled) { e.SuppressKeyPress = true; join.PerformClick(); } };
            minBtn.Click += (s, e) => WindowState = FormWindowState.Minimized;
            closeBtn.Click += (s, e) => Close();
            logBtn.Click += (s, e) => { log.Visible = !log.Visible; logBtn.Text = log.Visible ? "Hide log" : "Show log"; Invalidate(); };
            play.Click += (s, e) => Launch("Play.bat", null, up.CurrentBuild());
            host.Click += (s, e) => Launch("Host.bat", null, up.CurrentBuild());
            join.Click += (s, e) => {
                var addr = ip.Text.Trim();
                if (addr.Length == 0) { MessageBox.Show("Type the host's Tailscale address (100.x.y.z) first."); return; }
                // Only letters, digits and the characters .:-[]_ are accepted, so the address
                // stays a single token when it is appended to the cmd.exe command line in Launch.
                if (addr.Any(ch => !char.IsLetterOrDigit(ch) && ".:-[]_".IndexOf(ch) < 0)) { MessageBox.Show("That is not a valid host address."); return; }
                SaveSetting("last_ip", addr);
                Launch("Join.bat", addr, up.CurrentBuild());
            };
            prev.Click += (s, e) => {
                var cur = up.CurrentBuild();
                // Picks the highest installed build below the current one: with builds 10, 12 and
                // 15 installed and 15 current, build 12 is launched.
                var older = up.InstalledBuilds().Where(b => b < cur).ToList();
                if (older.Count == 0) { MessageBox.Show("No previous build is installed."); return; }
                Launch("Play.bat", null, older.Max());
            };
            retry.Click += (s, e) => StartCheck();
            FormClosing += (s, e) => {
                // If the user declines, closing is cancelled; if they agree, the token is
                // cancelled, and because the worker is a background thread it does not keep the
                // process alive once the window is gone.
                if (worker != null && worker.IsAlive) {
                    if (MessageBox.Show("An update is running. Stop it? (What is downloaded is kept.)",
                            "EvmeVan", MessageBoxButtons.YesNo) != DialogResult.Yes) { e.Cancel = true; return; }
                    cts.Cancel();
                }
            };
            Directory.CreateDirectory(Path.Combine(Program.Root, "logs"));
            logFile = Path.Combine(Program.Root, "logs", "launcher.log");
            up.Log = Log;
            // Report progress no more than ten times a second, or the window spends all
            // its time redrawing the bar.
            var lastUi = DateTime.MinValue;
            up.Progress = (d, t, what) => {
                // The final report, where d has reached t, always gets through so the bar ends
                // full. Otherwise a report is dropped if the last one was less than 100 ms ago.
                if ((DateTime.UtcNow - lastUi).TotalMilliseconds < 100 && d < t) return;
                lastUi = DateTime.UtcNow;
                // The bar counts in thousandths: 512 of 2048 gives a value of 250, and a total of
                // zero or less shows an empty bar.
                Ui(() => { bar.Maximum = 1000; bar.Value = t <= 0 ? 0 : (int)Math.Min(1000, d * 1000 / t);
                    status.Text = string.Format("{0}: {1} of {2}", what, Updater.Mb(d), Updater.Mb(t)); });
            };
            // The check starts only once the window is shown, so the handle exists and the
            // worker's queued UI updates are not dropped by Ui.
            Shown += (s, e) => StartCheck();
        }

        protected override CreateParams CreateParams {
            get { var p = base.CreateParams; p.Style |= 0x000A0000; p.ClassStyle |= 0x00020000; return p; }
        }
        /// <summary>
        /// Together these cases stop the borderless window from being maximised and let it be
        /// dragged from anywhere.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m) {
            if (m.Msg == 0xA3) return;                               // kill the native double-click maximise
            if (m.Msg == 0x112 && ((int)m.WParam & 0xFFF0) == 0xF030) return;   // ...and Win+Up
            base.WndProc(ref m);
            // The hit test is run first, and only a result of 1 is turned into 2, so the child
            // controls, which get their own messages, still take clicks.
            if (m.Msg == 0x84 && (int)m.Result == 1) m.Result = (IntPtr)0x2;    // the whole surface is the caption, so drags move the window
        }

        /// <summary>
        /// Decides the banner purely by the opening words of the status text: 1 for the
        /// game-running notice, 2 for the failure messages set in Check and SelfUpdate, and 0 for
        /// anything else, including update errors that start with other words.
        /// </summary>
        int BannerKind(string s) {
            if (s.StartsWith("The game is running")) return 1;
            if (s.StartsWith("Could not reach") || s.StartsWith("Update failed") || s.StartsWith("This launcher is too old") || s.StartsWith("The new launcher did not match")) return 2;
            return 0;
        }

        // The sky is the same every time, so it is drawn once and held here.
        Bitmap Sky() {
            if (sky != null) return sky;
            // The bitmap takes the client size at its first call and is never rebuilt afterwards.
            sky = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (var g = Graphics.FromImage(sky)) {
                Theme.Quality(g);
                using (var bg = new SolidBrush(Theme.Deep)) g.FillRectangle(bg, 0, 0, ClientSize.Width, ClientSize.Height);
                using (var p = new GraphicsPath()) {
                    p.AddEllipse(-ClientSize.Width * 0.35f, -ClientSize.Height * 0.6f, ClientSize.Width * 1.7f, ClientSize.Height * 1.9f);
                    using (var br = new PathGradientBrush(p) { CenterPoint = new PointF(ClientSize.Width * 0.5f, ClientSize.Height * 0.35f),
                                                               CenterColor = Theme.Night1, SurroundColors = new[] { Theme.Deep } })
                        g.FillRectangle(br, 0, 0, ClientSize.Width, ClientSize.Height);
                }
                // A fixed seed gives the same 80 stars in the same places, with about one in ten
                // drawn larger, each with its own transparency.
                var rnd = new Random(7);
                for (int i = 0; i < 80; i++) {
                    float x = (float)rnd.NextDouble() * ClientSize.Width, y = (float)rnd.NextDouble() * ClientSize.Height;
                    float r = rnd.NextDouble() < 0.1 ? 1.3f : 0.7f;
                    using (var b = new SolidBrush(Color.FromArgb((int)(255 * (0.15 + 0.6 * rnd.NextDouble())), Theme.Star)))
                        g.FillEllipse(b, x - r, y - r, 2 * r, 2 * r);
                }
                using (var p = new Pen(Theme.GiltSoft)) g.DrawRectangle(p, 14, 36, ClientSize.Width - 28, ClientSize.Height - 50);
                foreach (var c in new[] { new PointF(14, 36), new PointF(ClientSize.Width - 14, 36), new PointF(14, ClientSize.Height - 14), new PointF(ClientSize.Width - 14, ClientSize.Height - 14) })
                    Theme.Diamond(g, c.X, c.Y, 6, Theme.Gilt);
            }
            return sky;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.DrawImageUnscaled(Sky(), 0, 0);
            Theme.Quality(g);
            using (var f = new Font(Theme.Serif, 7.5f)) Theme.Spaced(g, "EVMEVAN · LAUNCHER " + Program.Version, f, Theme.GiltDim, 16, 11, 2.5f);
            int kind = BannerKind(status.Text);                  // 0 normal, 1 warning, 2 error
            using (var lg = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) {
                // When there is a banner, the status text moves up into it and the build label
                // takes the headline row, leaving the build row empty.
                string headline = kind != 0 ? buildLbl.Text : status.Text;    // the build label gives way while there is news to carry
                string build  = kind != 0 ? "" : buildLbl.Text;
                // The title lines sit where the log box appears, so they are drawn only while the
                // log is hidden.
                if (!log.Visible) {
                    using (var f = new Font(Theme.Serif, 8)) Theme.Spaced(g, "THE GUILD HALL AWAITS", f, Theme.GiltDim, 40, 150, 6);
                    using (var f = new Font(Theme.Serif, 24, FontStyle.Bold)) Theme.Spaced(g, "THE EVMEVAN", f, Theme.Ink, 38, 168, 8);
                }
                using (var f = new Font(Theme.Serif, 13))
                using (var b = new SolidBrush(Theme.Ink)) g.DrawString(headline, f, b, new RectangleF(40, 222, 560, 26), lg);
                using (var p = new Pen(Theme.GiltSoft, 1.5f)) g.DrawLine(p, 40, 262, 600, 262);
                // While updating with progress above zero, a thicker line runs from x 40 to 40 +
                // 560 × fraction, ending in a diamond. At a fraction of 0.25 it ends at x 180.
                if (busy && bar.Value > 0) {
                    float fx = 40 + 560f * bar.Fraction;
                    using (var p = new Pen(Theme.GoTop, 2.5f)) g.DrawLine(p, 40, 262, fx, 262);
                    Theme.Diamond(g, fx, 262, 8, Theme.GoTop);
                } else Theme.Diamond(g, 600, 262, 7, busy ? Theme.GiltDim : Theme.Gilt);
                using (var f = new Font(Theme.Serif, 10, FontStyle.Italic))
                using (var b = new SolidBrush(Theme.NightInk)) g.DrawString(build, f, b, new RectangleF(40, 274, 560, 22), lg);

                // The host's address box.
                using (var p = new Pen(ip.Focused ? Theme.Gilt : Theme.GiltSoft))
                using (var b = new SolidBrush(Theme.Field)) { g.FillRectangle(b, IpBox); g.DrawRectangle(p, IpBox.X, IpBox.Y, IpBox.Width - 1, IpBox.Height - 1); }
                // The placeholder is painted on the form under the text box, but only while the
                // box is empty and unfocused.
                if (ip.Text.Length == 0 && !ip.Focused)
                    using (var f = new Font(Theme.Serif, 9.5f, FontStyle.Italic))
                    using (var b = new SolidBrush(Theme.Dim)) g.DrawString("host address", f, b, IpBox.X + 9, IpBox.Y + 11);
            }
            if (kind != 0) {
                var box = new RectangleF(15, 44, 610, 30);
                var warn = kind == 2 ? Theme.Bad : Theme.Gilt;
                using (var bg = new SolidBrush(Color.FromArgb(kind == 2 ? 70 : 40, warn))) g.FillRectangle(bg, box);
                using (var p = new Pen(warn)) { g.DrawLine(p, box.Left, box.Top, box.Right, box.Top); g.DrawLine(p, box.Left, box.Bottom, box.Right, box.Bottom); }
                using (var f = new Font(Theme.Serif, 9.5f, FontStyle.Italic))
                using (var b = new SolidBrush(kind == 2 ? Theme.BadInk : Theme.Ink))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord })
                    g.DrawString(status.Text, f, b, new RectangleF(box.X + 10, box.Y, box.Width - 20, box.Height), sf);
            }
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting for it, and silently drops it if the
        /// window handle does not exist yet.
        /// </summary>
        void Ui(Action a) { if (IsHandleCreated) BeginInvoke(a); }

        /// <summary>
        /// The log file line carries the date and time, while the on-screen log shows only the
        /// time. A failed write to the file is ignored, so logging never stops an update.
        /// </summary>
        void Log(string line) {
            var stamped = DateTime.Now.ToString("HH:mm:ss ") + line;
            try { File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd ") + stamped + "\r\n"); } catch (IOException) { }
            Ui(() => log.AppendText(stamped + "\r\n"));
        }

        void SetStatus(string s) { Ui(() => status.Text = s); Log(s); }

        /// <summary>
        /// All button states are recalculated on the UI thread from the installed builds at that
        /// moment. Play, Host and Join need an installed build and no running update, and Play
        /// previous build also needs an older installed build.
        /// </summary>
        void SetButtons(bool updating) {
            Ui(() => {
                int cur = up.CurrentBuild();
                bool canPlay = !updating && cur > 0;
                busy = updating; Invalidate();                   // the banner's diamond becomes a bar, or stops being one
                play.Enabled = host.Enabled = join.Enabled = canPlay;
                prev.Enabled = canPlay && up.InstalledBuilds().Any(b => b < cur);
                retry.Enabled = !updating;
                buildLbl.Text = cur > 0 ? "Installed: build " + cur + Label(cur) : "Not installed yet";
            });
        }

        /// <summary>
        /// Any failure reading the manifest of an installed build only drops the label, so the
        /// build line still shows.
        /// </summary>
        string Label(int n) { try { var m = up.InstalledManifest(n); return string.IsNullOrEmpty(m.Label) ? "" : "  -  " + m.Label; } catch (Exception) { return ""; } }

        static bool GameRunning(out string which) {
            // The game may be running as its thin exe or as the shipping build, so both are looked for.
            var p = Process.GetProcessesByName("evmevan").Concat(Process.GetProcessesByName("evmevan-Win64-Shipping")).FirstOrDefault();
            // Reports the first process found, by name and pid, for the status message.
            which = p == null ? null : p.ProcessName + " (pid " + p.Id + ")";
            return p != null;
        }

        void StartCheck() {
            // Only one check can run at a time, so a second press of Check for update while one is
            // running does nothing.
            if (worker != null && worker.IsAlive) return;
            SetButtons(true);
            worker = new Thread(Check) { IsBackground = true };
            worker.Start();
        }

        void Check() {
            try {
                if (GameRunning(out string which)) { SetStatus("The game is running (" + which + "): not updating. Close it and press Check for update."); return; }
                Manifest m = null; ISource src = null;
                // Servers are tried in the order given, and the first one whose manifest can be
                // fetched and parsed is used. Each failure is logged before the next server is
                // tried.
                foreach (var s in Program.Servers()) {
                    try { var t = s.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? (ISource)new HttpSource(s) : new FolderSource(s);
                          m = Manifest.Parse(t.GetText("manifest.json")); src = t; break; }
                    catch (Exception e) { Log("server " + s + ": " + e.Message); }
                }
                int cur = up.CurrentBuild();
                if (m == null) {
                    SetStatus(cur > 0 ? "Could not reach the update server: playing build " + cur + ". (A host on a newer build may refuse you.)"
                                      : "Could not reach the update server. Is Tailscale running and signed in, and did you accept the share?");
                    return;
                }
                // A newer launcher is installed before anything else, and the minimum version
                // check runs only when no launcher update is offered.
                if (m.Launcher != null && Program.CompareVersion(m.Launcher.Version, Program.Version) > 0) { SelfUpdate(m, src); return; }
                if (Program.CompareVersion(m.MinLauncher, Program.Version) > 0) {
                    SetStatus("This launcher is too old for the server (needs " + m.MinLauncher + "). Ask for a new one."); return;
                }
                // An equal build number counts as up to date. Any other number, including a lower
                // one, leads to an install.
                if (m.Build == cur) { SetStatus("Up to date: build " + cur + "."); return; }

                SetStatus(cur > 0 ? "Updating build " + cur + " -> " + m.Build + "..." : "Installing build " + m.Build + "...");
                bool first = cur == 0;
                up.Install(m, src, cts.Token);
                // Prerequisites are looked at only on a first install, after the files are in
                // place, because the setup program is found inside the new build's folder.
                if (first) Prereqs(m);           // the run-time libraries the game dlls expect, if not already there
                up.Prune();
                SetStatus("Ready: build " + m.Build + (string.IsNullOrEmpty(m.Label) ? "" : " (" + m.Label + ")") + ".");
            }
            catch (OperationCanceledException) { Log("stopped"); }
            catch (UpdateException e) { SetStatus(e.Message); }
            catch (Exception e) { SetStatus("Update failed: " + e.Message); Log(e.ToString()); }
            finally { SetButtons(false); }
        }

        // The installed launcher is the file the player double-clicks, so it is the one that has
        // to be able to update itself: drop the new copy beside the old one, hand over,
        // and let it move itself into place once we have let go of it.
        void SelfUpdate(Manifest m, ISource src) {
            SetStatus("Updating the launcher to " + m.Launcher.Version + "...");
            var tmp = Path.Combine(Program.LauncherDir, "Launcher.new.exe");
            if (File.Exists(tmp)) File.Delete(tmp);
            // Any old copy is deleted first, so the hash check below always reads the file just
            // downloaded.
            src.GetFile(m.Launcher.Path, tmp, m.Launcher.Size, null);
            if (Cdc.HashFile(tmp, false, null, null, null) != m.Launcher.Sha256) { File.Delete(tmp); SetStatus("The new launcher did not match its hash; keeping this one."); return; }
            // The new copy is given the installed path and this process's id with --replace and
            // --pid, so it can wait for this process to exit before it moves itself into place.
            Process.Start(tmp, "--replace \"" + Program.InstalledExe + "\" --pid " + Process.GetCurrentProcess().Id);
            // The queued call waits on the UI thread until the worker has finished Check, so
            // FormClosing sees no live worker and does not ask the user to stop an update.
            Ui(() => { worker.Join(); Close(); });       // this thread ends first, so closing does not take it for a running update
        }

        // The VC++ 2015-2022 runtime, which a fresh Windows may not have. The prerequisites
        // installer named in the manifest is only run when the registry says it is missing.
        void Prereqs(Manifest m) {
            // If the registry key exists and its Installed value is 1, the runtime is taken as
            // present and nothing is run. A missing key or value means the installer is tried.
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64"))
                if (k != null && Convert.ToInt32(k.GetValue("Installed", 0)) == 1) { Log("VC++ runtime present"); return; }
            if (string.IsNullOrEmpty(m.Prereq)) return;
            // Forward slashes in the manifest path become backslashes. If the manifest names no
            // setup program, or the file is missing from the build, this step is skipped without a
            // message.
            var setup = Path.Combine(up.BuildDir(m.Build), m.Prereq.Replace('/', '\\')); if (!File.Exists(setup)) return;
            SetStatus("Installing the Unreal prerequisites (Windows will ask for permission)...");
            // Shell execute lets Windows ask for elevation. If the user refuses, Process.Start
            // throws Win32Exception, which is logged so the update still finishes, and otherwise
            // the worker waits for the installer to exit.
            try { var p = Process.Start(new ProcessStartInfo(setup, "/quiet /norestart") { UseShellExecute = true }); p.WaitForExit(); Log("prerequisites exit code " + p.ExitCode); }
            catch (System.ComponentModel.Win32Exception e) { Log("prerequisites skipped: " + e.Message); }
        }

        void Launch(string bat, string arg, int build) {
            // This check also runs here because the game may have been started outside the
            // launcher since the last update check.
            if (GameRunning(out string which)) { MessageBox.Show("The game is already running."); return; }
            var dir = up.BuildDir(build);
            var path = Path.Combine(dir, bat);
            if (!File.Exists(path)) { MessageBox.Show("Missing " + path); return; }
            var psi = new ProcessStartInfo("cmd.exe", "/c \"\"" + path + "\"" + (arg == null ? "" : " " + arg) + "\"") {
                WorkingDirectory = dir, CreateNoWindow = true, UseShellExecute = false };
            Process.Start(psi);
            Log("started " + bat + (arg == null ? "" : " " + arg) + " from build " + build);
            // Once the game is started the window tucks away.
            WindowState = FormWindowState.Minimized;
        }

        string SettingsFile { get { return Path.Combine(Program.LauncherDir, "settings.txt"); } }

        string LoadSetting(string key) {
            try { foreach (var l in File.ReadAllLines(SettingsFile)) if (l.StartsWith(key + "=")) return l.Substring(key.Length + 1); }
            catch (IOException) { }
            return "";
        }

        void SaveSetting(string key, string val) {
            var kept = new System.Collections.Generic.List<string>();
            // Every existing line for the key is dropped and the new value is added at the end, so
            // the file never holds duplicates for a key this method has written. If the file
            // cannot be read, it is rewritten with only this setting.
            try { kept = File.ReadAllLines(SettingsFile).Where(l => !l.StartsWith(key + "=")).ToList(); } catch (IOException) { }
            kept.Add(key + "=" + val);
            Directory.CreateDirectory(Program.LauncherDir);
            File.WriteAllLines(SettingsFile, kept);
        }
    }
}
