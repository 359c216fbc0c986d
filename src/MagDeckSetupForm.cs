/*
 * A borderless Windows Forms installer window that paints everything itself with GDI+ and moves
 * through four stages: welcome with options, installing, complete and error. Each paint redraws
 * the header, the emblem and the current stage's body, and records clickable rectangles in a
 * dictionary keyed by action id; mouse and Enter key input resolve to those ids and are handled in
 * HandleAction. Starting an install copies the chosen folder and options, runs
 * Program.RunEmbeddedPowerShell on a background thread, and routes its progress and result back to
 * the UI thread through SafeUi. A 16 ms timer fades the window in and, while installing, eases the
 * shown percentage toward the reported one and drives the pinpoint pulse. Preview mode skips the
 * fade and the timer so SetPreviewState can pose any stage for a still render.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DriftSnipInstaller {
    /// <summary>
    /// Drift Snip — Aperture Console.
    ///
    /// A borderless installer surface drawn entirely in GDI+.
    /// The emblem is the Aperture mark itself — the product's own drift-sight
    /// signature (corner brackets + gold ring + coral pinpoint) — so the installer
    /// feels native to the product it installs rather than a generic wizard.
    /// </summary>
    sealed class MagDeckSetupForm : Form {
        // ── Single near-black + gold palette (same reference language as Mag Deck) ──
        // 100% black void, hairline rim, three-tier translucent whites, gold + coral.
        static readonly Color C_VOID         = Color.FromArgb(0, 0, 0);
        static readonly Color C_RIM          = Color.FromArgb(30, 33, 40);
        /// <summary>
        /// White at alpha 24 reads as a faint hairline over the black background; it is used for
        /// every separator line.
        /// </summary>
        static readonly Color C_HAIR         = Color.FromArgb(24, 255, 255, 255);
        static readonly Color C_ALABASTER    = Color.FromArgb(245, 242, 235);
        static readonly Color C_TITANIUM     = Color.FromArgb(152, 148, 140);
        static readonly Color C_DIM          = Color.FromArgb(92,  88,  82);
        static readonly Color C_GOLD         = Color.FromArgb(240, 196, 25);
        static readonly Color C_GOLD_HI      = Color.FromArgb(255, 220, 82);
        static readonly Color C_CORAL        = Color.FromArgb(240, 124, 74);
        static readonly Color C_CORAL_CORE   = Color.FromArgb(255, 236, 196);
        static readonly Color C_RAIL_BG      = Color.FromArgb(32, 35, 42);

        // Win32 drag – lets the borderless window be moved by dragging its surface.
        const int WM_NCLBUTTONDOWN = 0x00A1;
        /// <summary>
        /// Sent with WM_NCLBUTTONDOWN, this hit-test code makes Windows treat a press on the client
        /// area as a press on a title bar, which starts a native window move.
        /// </summary>
        const int HTCAPTION        = 0x0002;
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        // ── Stages ─────────────────────────────────────────────────────────────
        InstallStage _stage;
        /// <summary>
        /// Option defaults shown on the welcome stage; each is flipped by clicking its row and is
        /// read once, when an install starts.
        /// </summary>
        bool _optMenu = true;
        bool _optShortcuts = true;
        bool _optAutoStart = false;
        string _installDir;

        // ── Progress / animation ───────────────────────────────────────────────
        float _targetPct;
        float _displayPct;
        /// <summary>
        /// Advances only while installing and feeds a sine, so the coral pinpoint breathes instead
        /// of sitting still.
        /// </summary>
        float _pulsePhase;
        /// <summary>
        /// Climbs from 0 to 1 on timer ticks and is copied into the form's Opacity, giving a
        /// fade-in on first show.
        /// </summary>
        float _fadeOpacity;
        bool _previewMode;
        readonly System.Windows.Forms.Timer _animTimer;

        // ── Interactive regions (rebuilt every paint; pure hit-testing) ────────
        readonly System.Collections.Generic.Dictionary<string, RectangleF> _hitZones
            = new System.Collections.Generic.Dictionary<string, RectangleF>();
        /// <summary>
        /// The empty string means nothing is hovered; every painter compares its own id with this
        /// value to choose a highlight colour.
        /// </summary>
        string _hoverId = "";

        /// <summary>
        /// Status line shown under the percentage; worker progress callbacks overwrite it whenever
        /// they pass a non-empty label.
        /// </summary>
        string _statusText = "Verifying Python runtime...";
        /// <summary>
        /// Shown on the error stage; when it is empty, DrawErrorStage falls back to a generic
        /// sentence.
        /// </summary>
        string _errorText  = "";

        // ── Score-based editorial typography – spacious, elegant and light ────
        readonly Font _fWordmark, _fMicro, _fHero, _fPct, _fSub, _fBody, _fBodySemi, _fHint, _fCta, _fClose;

        const string APP_VERSION = "1.4.0";

        public MagDeckSetupForm(bool previewMode) {
            _previewMode = previewMode;
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The default install folder is an app folder under the per-user local application
            // data path, which the welcome stage shows as "%LocalAppData%" plus a suffix.
            _installDir = System.IO.Path.Combine(localApp, "DriftSnip");

            // ── Borderless window with manual chrome drawing ──────────────────
            FormBorderStyle = FormBorderStyle.None;
            StartPosition   = FormStartPosition.CenterScreen;
            ClientSize      = new Size(748, 468); // wide editorial canvas
            BackColor       = C_VOID;
            Text            = "Drift Snip Setup";
            DoubleBuffered  = true;
            // With UserPaint and AllPaintingInWmPaint, OnPaint owns every pixel; the double-buffer
            // flags stop the 16 ms repaints from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // The icon comes from an embedded resource; a missing stream leaves the default icon,
            // and any load failure is swallowed so setup still opens.
            try {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (var icoStream = asm.GetManifestResourceStream("DriftSnip.ico")) {
                    if (icoStream != null) Icon = new Icon(icoStream);
                }
            } catch { }

            _fWordmark  = new Font("Segoe UI Semibold", 9.2f);
            _fMicro     = new Font("Segoe UI", 7.8f);
            _fHero      = new Font("Segoe UI Semibold", 27.5f);
            _fPct       = new Font("Segoe UI Light", 42f);
            _fSub       = new Font("Segoe UI", 10.2f);
            _fBody      = new Font("Segoe UI", 10f);
            _fBodySemi  = new Font("Segoe UI Semibold", 10f);
            _fHint      = new Font("Segoe UI", 8.8f);
            _fCta       = new Font("Segoe UI Semibold", 11.4f);
            _fClose     = new Font("Segoe UI Light", 15f);

            // A real run starts fully transparent and lets the timer fade it in; preview starts
            // opaque with _fadeOpacity already at 1, so a tick would not touch Opacity.
            if (!previewMode) Opacity = 0;
            else { Opacity = 1.0; _fadeOpacity = 1.0f; }

            _animTimer = new System.Windows.Forms.Timer();
            // About 60 ticks a second; each tick moves opacity by 0.09, so the fade from 0 reaches
            // 1 on the twelfth tick, roughly 190 ms.
            _animTimer.Interval = 16;
            _animTimer.Tick += OnAnimTick;

            // KeyPreview lets the form see Enter and Escape before any child control would.
            KeyPreview = true;
            // In preview the timer never starts, so neither the fade nor the easing runs and
            // frames stay exactly as SetPreviewState set them.
            if (!previewMode) _animTimer.Start();
        }

        // Keyboard: Enter = primary, Escape = cancel/close.
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // Escape is ignored while installing, matching the hidden close button and the refused
            // close in OnFormClosing.
            if (e.KeyCode == Keys.Escape && _stage != InstallStage.Installing) { Close(); return; }
            if (e.KeyCode == Keys.Enter) {
                // Enter triggers each stage's primary verb; the installing stage has none, so
                // Enter does nothing there.
                if (_stage == InstallStage.Welcome)     HandleAction("install");
                else if (_stage == InstallStage.Complete) HandleAction("launch");
                else if (_stage == InstallStage.Error)    HandleAction("retry");
            }
        }

        // The system close keystroke and the taskbar are refused mid-install too: the worker would
        // die with the process and leave a half-written install. A preview runs no worker.
        protected override void OnFormClosing(FormClosingEventArgs e) {
            base.OnFormClosing(e);
            // Only user-initiated closes are cancelled, and only during a real install; closes
            // with other reasons still go through.
            if (e.CloseReason == CloseReason.UserClosing && _stage == InstallStage.Installing && !_previewMode) e.Cancel = true;
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (_animTimer != null) _animTimer.Dispose();
                // The ten fonts built in the constructor belong to this form and are released here
                // together with the timer.
                _fWordmark.Dispose(); _fMicro.Dispose(); _fHero.Dispose(); _fPct.Dispose(); _fSub.Dispose();
                _fBody.Dispose(); _fBodySemi.Dispose(); _fHint.Dispose(); _fCta.Dispose(); _fClose.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Poses the window for a still render: the displayed percentage is set equal to the target
        /// so no easing is needed, and a fixed pulse phase of 1.2 gives sin(1.68) ≈ 0.99, so the
        /// pinpoint is drawn at about 1.08 times its rest size.
        /// </summary>
        public void SetPreviewState(InstallStage stage, float pct, string status, string hoverId) {
            _stage = stage;
            _targetPct = pct;
            _displayPct = pct;
            _statusText = status;
            // A null hover id is stored as the empty string, the form's value for nothing hovered.
            _hoverId = hoverId ?? "";
            _pulsePhase = 1.2f;
            Invalidate();
        }

        /// <summary>Animation tick: fade-in, eased progress interpolation + emblem breathing.</summary>
        void OnAnimTick(object sender, EventArgs e) {
            bool dirty = false;

            // Runs on every tick until opacity reaches 1, whatever the stage.
            if (_fadeOpacity < 1f) {
                _fadeOpacity = Math.Min(1f, _fadeOpacity + 0.09f);
                Opacity = _fadeOpacity;
            }

            if (_stage == InstallStage.Installing) {
                _pulsePhase += 0.045f;
                float diff = _targetPct - _displayPct;
                // Moves 14% of the remaining gap per tick: target 6 and display 2 give 2.56, then
                // 3.00, and so on; once the gap is 0.05 or less it snaps to the target so the
                // value settles instead of creeping forever.
                if (Math.Abs(diff) > 0.05f) _displayPct += diff * 0.14f;
                else _displayPct = _targetPct;
                // Installing repaints on every tick because the pulse keeps changing even when
                // progress is steady; the other stages repaint only on input or state changes.
                dirty = true;
            }

            if (dirty) Invalidate();
        }

        // ── Mouse: drag-the-window everywhere + click-through controls ─────────
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            string zone = HitTest(e.Location);
            // Repaints only when the hovered zone changes, not on every mouse move.
            if (zone != _hoverId) {
                _hoverId = zone;
                Cursor = string.IsNullOrEmpty(zone) ? Cursors.Default : Cursors.Hand;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            // Clears hover when the pointer leaves, so no button stays highlighted.
            if (!string.IsNullOrEmpty(_hoverId)) {
                _hoverId = "";
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;

            // Zones come from the last paint, so only what is currently drawn can be clicked.
            string zone = HitTest(e.Location);
            if (!string.IsNullOrEmpty(zone)) {
                HandleAction(zone);
                return;
            }

            // Not a button → drag the window
            ReleaseCapture();
            // ReleaseCapture drops the form's own mouse capture so this faked caption press can
            // start a native drag.
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        string HitTest(Point pt) {
            // Returns the first zone that contains the point in dictionary order; the zones drawn
            // by one painter do not overlap, so at most one matches.
            foreach (var kvp in _hitZones) if (kvp.Value.Contains(pt)) return kvp.Key;
            return "";
        }

        void HandleAction(string id) {
            if (id == "close" || id == "cancel" || id == "done") {
                // These ids are unreachable while installing because their controls are not drawn,
                // but Enter and Escape can still reach HandleAction, so this guard also blocks
                // them.
                if (_stage == InstallStage.Installing) return; // never cancel mid-install
                Close();
                return;
            }
            // Each option row only toggles its flag and repaints; nothing is written until an
            // install starts.
            if (id == "opt_menu")     { _optMenu = !_optMenu;           Invalidate(); return; }
            if (id == "opt_shortcuts") { _optShortcuts = !_optShortcuts; Invalidate(); return; }
            if (id == "opt_autostart"){ _optAutoStart = !_optAutoStart; Invalidate(); return; }
            if (id == "change_dir") {
                using (var fb = new FolderBrowserDialog()) {
                    fb.Description = "Choose installation folder for Drift Snip";
                    // Opens the dialog on the current folder if it exists, else on the local
                    // application data root.
                    fb.SelectedPath = System.IO.Directory.Exists(_installDir) ? _installDir
                        : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (fb.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(fb.SelectedPath)) {
                        // Append the app folder to the chosen root (unless already
                        // there) so the payload never lands directly in the root
                        // of a drive or generic user profile directory.
                        string dir = fb.SelectedPath;
                        // Example: picking a folder such as D:\Tools yields D:\Tools plus the app
                        // folder name, while a choice whose path already ends in that name is kept
                        // as is; the comparison ignores case.
                        if (!dir.EndsWith("DriftSnip", StringComparison.OrdinalIgnoreCase)) {
                            dir = System.IO.Path.Combine(dir, "DriftSnip");
                        }
                        _installDir = dir;
                        Invalidate();
                    }
                }
                return;
            }
            // Retry simply starts a fresh worker with the same folder and options.
            if (id == "install" || id == "retry") { StartInstallWorker(); return; }
            // Closing right after Process.Start is fine because the launched process does not
            // depend on this form.
            if (id == "launch") { LaunchInstalledApp(); Close(); return; }
        }

        void StartInstallWorker() {
            // The UI switches to the installing stage before the thread starts, so the first frame
            // already shows the arc and the bar at 2%.
            _stage = InstallStage.Installing;
            _targetPct = 6f;
            _displayPct = 2f;
            _statusText = "Preparing local installer...";
            _errorText = "";
            _hoverId = "";
            Cursor = Cursors.Default;
            Invalidate();

            // Folder and options are copied into locals so the worker reads fixed values rather
            // than fields the UI thread owns.
            string targetDir = _installDir;
            bool useMenu = _optMenu;
            bool useShortcuts = _optShortcuts;
            bool useAutoStart = _optAutoStart;

            var worker = new System.Threading.Thread(() => {
                string err = null;
                // The menu and shortcut choices are passed negated; the other literal arguments
                // are passed the same way on every run.
                int code = Program.RunEmbeddedPowerShell(
                    targetDir, !useMenu, !useShortcuts, false, true, useAutoStart, true,
                    (pct, label) => {
                        SafeUi(() => {
                            // Progress only moves forward: a lower reported value is ignored, so
                            // the eased bar never runs backwards.
                            if (pct > _targetPct) _targetPct = pct;
                            if (!string.IsNullOrEmpty(label)) _statusText = label;
                        });
                    }, out err);

                SafeUi(() => {
                    // Exit code 0 counts as success; displayed progress jumps straight to 100 so
                    // the complete stage does not wait for easing.
                    if (code == 0) {
                        _targetPct = 100f;
                        _displayPct = 100f;
                        _stage = InstallStage.Complete;
                        _statusText = "Ready in the corner.";
                    } else {
                        _stage = InstallStage.Error;
                        // Without an error message from the run, the exit code is shown, for
                        // example "Installer exited with code 3."
                        _errorText = string.IsNullOrEmpty(err)
                            ? ("Installer exited with code " + code + ".")
                            : err;
                    }
                    Invalidate();
                });
            });
            // A background thread does not keep the process alive once the form closes.
            worker.IsBackground = true;
            worker.Start();
        }

        void LaunchInstalledApp() {
            try {
                string cmdPath = System.IO.Path.Combine(_installDir, "DriftSnip.cmd");
                // The app is launched only if its command script exists in the install folder;
                // UseShellExecute false with CreateNoWindow starts it without a console window,
                // and any failure is swallowed so the form still closes.
                if (System.IO.File.Exists(cmdPath)) {
                    Process.Start(new ProcessStartInfo(cmdPath) {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = _installDir
                    });
                }
            } catch { }
        }

        /// <summary>
        /// Posts work to the UI thread asynchronously; it is skipped once the form is disposed or
        /// before its handle exists, and any exception from the post is swallowed.
        /// </summary>
        void SafeUi(MethodInvoker fn) {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(fn); } catch { }
        }

        /// <summary>
        /// Shortens a path for display: the local application data prefix becomes "%LocalAppData%",
        /// and a result longer than maxLen keeps its first 14 characters, "..." and the last maxLen
        /// − 17 characters, giving exactly maxLen. With maxLen 38 that is 14 + 3 + 21.
        /// </summary>
        static string AbbreviatePath(string path, int maxLen) {
            if (string.IsNullOrEmpty(path)) return "";
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string p = path;
            // The token is 14 characters long, the same as the kept head, so an abbreviated path
            // under that folder always still starts with the whole token.
            if (!string.IsNullOrEmpty(localApp) && path.StartsWith(localApp, StringComparison.OrdinalIgnoreCase)) {
                p = "%LocalAppData%" + path.Substring(localApp.Length);
            }
            if (p.Length <= maxLen) return p;
            return p.Substring(0, 14) + "..." + p.Substring(p.Length - (maxLen - 17));
        }

        // ── Main paint pipeline ─────────────────────────────────────────────────
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // Zones are rebuilt from scratch on every paint, so a control not drawn this frame,
            // such as the close button while installing, cannot be clicked.
            _hitZones.Clear();
            int w = ClientSize.Width, h = ClientSize.Height;

            // 1. Black Void background
            using (var voidBr = new SolidBrush(C_VOID)) g.FillRectangle(voidBr, 0, 0, w, h);

            // 2. Subtle top chrome wash
            using (var washBr = new LinearGradientBrush(
                       new Rectangle(0, 0, w, 92), Color.FromArgb(14, 255, 255, 255), Color.FromArgb(0, 0, 0, 0), 90f))
                g.FillRectangle(washBr, 0, 0, w, 92);

            // 3. Title mark + wordmark
            DrawHeader(g, w);

            // 4. Aperture emblem (left column)
            DrawApertureEmblem(g, 142f, 242f);

            // 5. Stage-specific body canvas
            switch (_stage) {
                // Any stage value outside the first three, including Error, falls through to the
                // error painter.
                case InstallStage.Welcome:    DrawWelcomeStage(g); break;
                case InstallStage.Installing: DrawInstallingStage(g); break;
                case InstallStage.Complete:   DrawCompleteStage(g); break;
                default:                      DrawErrorStage(g); break;
            }

            // 6. Master outer hairline rim
            using (var rimPen = new Pen(C_RIM, 1f)) g.DrawRectangle(rimPen, 0, 0, w - 1, h - 1);
        }

        void DrawHeader(Graphics g, int w) {
            // Gold glow behind the mark
            using (var gp = new GraphicsPath()) {
                // A 22 px glow centred at (45, 33); the 7 px gold dot below shares that centre.
                gp.AddEllipse(34, 22, 22, 22);
                using (var glow = new PathGradientBrush(gp)) {
                    glow.CenterColor = Color.FromArgb(72, C_GOLD);
                    glow.SurroundColors = new[] { Color.FromArgb(0, C_GOLD) };
                    g.FillPath(glow, gp);
                }
            }
            // Inner gold pinpoint
            using (var corePt = new SolidBrush(C_GOLD)) g.FillEllipse(corePt, 41.5f, 29.5f, 7f, 7f);

            using (var wmBr = new SolidBrush(C_ALABASTER))
            using (var subBr = new SolidBrush(C_DIM)) {
                g.DrawString("D R I F T   S N I P", _fWordmark, wmBr, 58f, 24.5f);
                g.DrawString("v" + APP_VERSION + "   ·   WINDOWS", _fMicro, subBr, 184f, 26.5f);
            }

            // Close × (hidden while installing – never interrupt a real write)
            if (_stage != InstallStage.Installing) {
                var closeRect = new RectangleF(w - 58f, 16f, 32f, 32f);
                _hitZones["close"] = closeRect;
                bool hot = _hoverId == "close";
                using (var clBr = new SolidBrush(hot ? C_ALABASTER : C_DIM))
                using (var fmt = new StringFormat {
                           Alignment = StringAlignment.Center,
                           LineAlignment = StringAlignment.Center
                       })
                    g.DrawString("×", _fClose, clBr, closeRect, fmt);
            }

            // Hairline separator directly under the chrome bar
            using (var sep = new Pen(C_HAIR, 1f)) g.DrawLine(sep, 42, 64, w - 42, 64);
        }

        void DrawApertureEmblem(Graphics g, float cx, float cy) {
            // Ambient fog halo that wakes up with the zoom/lens metaphor
            const float half = 114f;
            using (var haloPath = new GraphicsPath()) {
                // The halo spans twice the half-width (228 px) around the emblem centre, fading
                // from gold at the centre to fully transparent at the edge.
                haloPath.AddEllipse(cx - half, cy - half, half * 2f, half * 2f);
                using (var haloGlow = new PathGradientBrush(haloPath)) {
                    // The halo brightens from alpha 26 to 38 on the complete stage.
                    int alpha = _stage == InstallStage.Complete ? 38 : 26;
                    haloGlow.CenterColor = Color.FromArgb(alpha, C_GOLD);
                    haloGlow.SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) };
                    g.FillPath(haloGlow, haloPath);
                }
            }

            const float rOuter = 78f;
            using (var ticksPen = new Pen(Color.FromArgb(46, C_ALABASTER), 1f)) {
                g.DrawEllipse(ticksPen, cx - rOuter, cy - rOuter, rOuter * 2f, rOuter * 2f);
                // Lens cross-hair ticks outside the outer ring (the "foveated" north/south/east/west marks)
                g.DrawLine(ticksPen, cx, cy - rOuter - 12, cx, cy - rOuter + 6);
                g.DrawLine(ticksPen, cx, cy + rOuter - 6,  cx, cy + rOuter + 12);
                g.DrawLine(ticksPen, cx - rOuter - 12, cy, cx - rOuter + 6, cy);
                g.DrawLine(ticksPen, cx + rOuter - 6,  cy, cx + rOuter + 12, cy);
            }

            // Middle gold reticle ring → live progress arc while installing
            const float rMid = 60f;
            if (_stage == InstallStage.Installing) {
                using (var bgRingPen = new Pen(Color.FromArgb(45, C_GOLD), 2.2f))
                    g.DrawEllipse(bgRingPen, cx - rMid, cy - rMid, rMid * 2f, rMid * 2f);

                // The arc starts at the top (−90°) and sweeps 3.6° per percent, with a 14° floor
                // so it stays visible early: 2% would be 7.2° and is drawn as 14°, and 50% is
                // 180°.
                float sweep = Math.Max(14f, (_displayPct / 100f) * 360f);
                using (var prog = new Pen(C_GOLD, 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(prog, cx - rMid, cy - rMid, rMid * 2f, rMid * 2f, -90f, sweep);
            } else {
                using (var gold = new Pen(C_GOLD, 2.4f))
                    g.DrawEllipse(gold, cx - rMid, cy - rMid, rMid * 2f, rMid * 2f);
            }

            // Inner drift-sight bracket (white, caps the drift ellipse)
            const float corner = 33f, arm = 12f;
            using (var innerPen = new Pen(Color.FromArgb(228, C_ALABASTER), 1.9f) {
                       StartCap = LineCap.Square, EndCap = LineCap.Square }) {
                // Eight lines make four L-shaped corners at ±33 px from the centre, each arm 12 px
                // long.
                g.DrawLine(innerPen, cx - corner, cy - corner, cx - corner + arm, cy - corner);
                g.DrawLine(innerPen, cx - corner, cy - corner, cx - corner, cy - corner + arm);
                g.DrawLine(innerPen, cx + corner, cy - corner, cx + corner - arm, cy - corner);
                g.DrawLine(innerPen, cx + corner, cy - corner, cx + corner, cy - corner + arm);
                g.DrawLine(innerPen, cx - corner, cy + corner, cx - corner + arm, cy + corner);
                g.DrawLine(innerPen, cx - corner, cy + corner, cx - corner, cy + corner - arm);
                g.DrawLine(innerPen, cx + corner, cy + corner, cx + corner - arm, cy + corner);
                g.DrawLine(innerPen, cx + corner, cy + corner, cx + corner, cy + corner - arm);
            }

            // Inner pinpoint (coral) – "this pixel"
            float pulse = (_stage == InstallStage.Installing)
                ? 1f + 0.08f * (float)Math.Sin(_pulsePhase * 1.4f)
                : 1f;
            float rP = 11.5f * pulse;
            using (var pBr = new SolidBrush(C_CORAL)) g.FillEllipse(pBr, cx - rP, cy - rP, rP * 2f, rP * 2f);
            float rC = 4.2f * pulse;
            using (var cBr = new SolidBrush(C_CORAL_CORE)) g.FillEllipse(cBr, cx - rC, cy - rC, rC * 2f, rC * 2f);

            // Macro label under the emblem
            using (var microBr = new SolidBrush(C_DIM))
            using (var fmtC = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString("NORTHLIGHT STUDIO  ·  CANADA", _fMicro, microBr,
                    new RectangleF(32f, 356f, 220f, 20f), fmtC);
        }

        void DrawWelcomeStage(Graphics g) {
            // Body column from x 286 to 704, to the right of the emblem; the other stages use the
            // same bounds.
            const float colX = 286f, colR = 704f;

            using (var ttlBr = new SolidBrush(C_ALABASTER))
            using (var subBr = new SolidBrush(C_TITANIUM)) {
                g.DrawString("Every Pixel.", _fHero, ttlBr, colX - 3, 88f);
                g.DrawString("Zero Friction.", _fHero, ttlBr, colX - 3, 132f);
                g.DrawString("Chameleon snipper, local OCR, and foveated AI lens.", _fSub, subBr, colX, 188f);
            }

            using (var sep = new Pen(C_HAIR, 1f)) g.DrawLine(sep, colX, 224, colR, 224);

            // Rows sit 34 px apart; each row's 28 px hit rectangle starts 2 px above y and spans
            // the full column width.
            DrawOptionRow(g, "opt_menu",      colX, 240, colR - colX, _optMenu,      "Top Right-Click Menu", "Desktop & Explorer");
            DrawOptionRow(g, "opt_shortcuts",  colX, 274, colR - colX, _optShortcuts, "Desktop & Start Menu", "Quick shortcuts");
            DrawOptionRow(g, "opt_autostart",  colX, 308, colR - colX, _optAutoStart, "Start with Windows",   "Silent corner dock");

            using (var sep2 = new Pen(C_HAIR, 1f)) g.DrawLine(sep2, colX, 344, colR, 344);

            // Vault path row with inline change control
            string shortPath = AbbreviatePath(_installDir, 38);
            using (var lblBr = new SolidBrush(C_DIM))
            using (var pathBr = new SolidBrush(C_TITANIUM)) {
                g.DrawString("Vault", _fHint, lblBr, colX, 354f);
                g.DrawString(shortPath, _fHint, pathBr, colX + 46f, 354f);
            }
            // The change link occupies the rightmost 72 px of the path row and is drawn
            // right-aligned within that box.
            var changeRect = new RectangleF(colR - 72f, 351f, 72f, 22f);
            _hitZones["change_dir"] = changeRect;
            bool chHot = _hoverId == "change_dir";
            using (var chBr = new SolidBrush(chHot ? C_GOLD_HI : C_TITANIUM))
            using (var fr = new StringFormat { Alignment = StringAlignment.Far })
                g.DrawString("Change →", _fHint, chBr, changeRect, fr);

            DrawPrimaryEditorialVerb(g, "install", colX, 398, "Install Drift Snip  →");
            DrawSecondaryEditorialVerb(g, "cancel", colX + 206, 401, "Cancel");
        }

        void DrawOptionRow(Graphics g, string id, float x, float y, float w,
                           bool active, string label, string hint) {
            var rect = new RectangleF(x, y - 2f, w, 28f);
            _hitZones[id] = rect;
            bool hot = _hoverId == id;

            // The 7 px marker is drawn from 6.5 px below the row top, which places it roughly
            // level with the label text.
            float cy = y + 6.5f; // ring/dot vertical center
            if (active) {
                using (var dot = new SolidBrush(hot ? C_GOLD_HI : C_GOLD))
                    g.FillEllipse(dot, x + 2f, cy, 7f, 7f);
            } else {
                using (var ringPen = new Pen(hot ? C_TITANIUM : C_DIM, 1.2f))
                    g.DrawEllipse(ringPen, x + 2f, cy, 7f, 7f);
            }

            // Hover lifts an inactive label to full brightness, so it reads like an active one
            // except for the regular weight.
            Color labelCol = active ? C_ALABASTER : (hot ? C_ALABASTER : C_TITANIUM);
            using (var lblBr = new SolidBrush(labelCol))
            using (var hintBr = new SolidBrush(hot ? C_TITANIUM : C_DIM)) {
                g.DrawString(label, active ? _fBodySemi : _fBody, lblBr, x + 22f, y);
                using (var fr = new StringFormat { Alignment = StringAlignment.Far })
                    g.DrawString(hint, _fHint, hintBr,
                        new RectangleF(x + 190f, y + 1.5f, w - 190f, 22f), fr);
            }
        }

        void DrawInstallingStage(Graphics g) {
            const float colX    = 286f;
            const float barW    = 704f - colX;
            // The rounded value is clamped to 0–100 for the text and the stage labels.
            int shownPct = (int)Math.Round(_displayPct);
            shownPct = Math.Max(0, Math.Min(100, shownPct));

            using (var pctBr = new SolidBrush(C_ALABASTER))
            using (var lblBr = new SolidBrush(C_TITANIUM)) {
                g.DrawString(shownPct + "%", _fPct, pctBr, colX - 4, 108f);
                g.DrawString(_statusText, _fSub, lblBr, colX, 194f);
            }

            float barY = 236f;
            using (var trackPen = new Pen(C_RAIL_BG, 2f))
                g.DrawLine(trackPen, colX, barY, colX + barW, barY);
            // The bar is 418 px wide; 50% fills 209 px, and a 4 px minimum keeps a stub visible at
            // 0%.
            float fillW = Math.Max(4f, barW * (Math.Min(100f, _displayPct) / 100f));
            using (var fillPen = new Pen(C_GOLD, 2.2f))
                g.DrawLine(fillPen, colX, barY, colX + fillW, barY);

            // Glow cap at the head of progress
            float dotX = colX + fillW;
            using (var glowPath = new GraphicsPath()) {
                glowPath.AddEllipse(dotX - 8, barY - 8, 16f, 16f);
                using (var glow = new PathGradientBrush(glowPath)) {
                    glow.CenterColor = Color.FromArgb(145, C_GOLD_HI);
                    glow.SurroundColors = new[] { Color.FromArgb(0, C_GOLD) };
                    g.FillPath(glow, glowPath);
                }
            }
            using (var dotBr = new SolidBrush(C_GOLD_HI))
                g.FillEllipse(dotBr, dotX - 2.6f, barY - 2.6f, 5.2f, 5.2f);

            string[] stages = { "Runtime", "Payload", "Vision", "Integration" };
            // A label lights up once the shown percentage reaches its threshold, for example
            // "Vision" from 58%; these thresholds only affect the labels, not the reported
            // progress.
            int[] stagePcts = { 10, 35, 58, 84 };
            float px = colX;
            for (int i = 0; i < stages.Length; i++) {
                bool reached = shownPct >= stagePcts[i];
                using (var sBr = new SolidBrush(reached ? C_ALABASTER : C_DIM))
                    g.DrawString(stages[i], _fHint, sBr, px, 258f);
                // Labels are laid out one after another by measured width: 6 px of gap, then a
                // middle dot and 14 px more before the next label.
                px += g.MeasureString(stages[i], _fHint).Width + 6f;
                if (i < stages.Length - 1) {
                    using (var sepBr = new SolidBrush(C_DIM))
                        g.DrawString("·", _fHint, sepBr, px, 258f);
                    px += 14f;
                }
            }

            using (var greyBr = new SolidBrush(C_DIM))
                g.DrawString("Zero admin required  ·  Installing cleanly to your local vault.",
                    _fHint, greyBr, colX, 398f);
        }

        void DrawCompleteStage(Graphics g) {
            const float colX = 286f, colR = 704f;

            using (var ttlBr = new SolidBrush(C_ALABASTER))
            using (var subBr = new SolidBrush(C_TITANIUM)) {
                g.DrawString("Ready in", _fHero, ttlBr, colX - 3, 94f);
                g.DrawString("the Corner.", _fHero, ttlBr, colX - 3, 138f);
                // The subtitle is drawn into a 48 px tall box so its explicit line break stays
                // inside the column.
                g.DrawString("Hold right-click and drag anywhere to snip,\nor right-click your desktop.", _fSub, subBr,
                    new RectangleF(colX, 194f, colR - colX, 48f));
            }

            using (var sep = new Pen(C_HAIR, 1f)) g.DrawLine(sep, colX, 258, colR, 258);

            // Zero-admin affirmation + install vault
            using (var okBr = new SolidBrush(C_DIM)) {
                using (var txtBr = new SolidBrush(C_TITANIUM))
                using (var gBr = new SolidBrush(C_GOLD)) {
                    g.FillEllipse(gBr, colX + 2f, 281f, 6.5f, 6.5f);
                    g.DrawString("Installed cleanly  ·  Zero admin required", _fBody, txtBr, colX + 20f, 274f);
                    // The completion summary allows a longer path, 44 characters, than the welcome
                    // row's 38.
                    g.DrawString("Vault    " + AbbreviatePath(_installDir, 44), _fHint, okBr, colX + 20f, 304f);
                }
            }

            DrawPrimaryEditorialVerb(g, "launch", colX, 398, "Launch Drift Snip  →");
            DrawSecondaryEditorialVerb(g, "done", colX + 206, 401, "Done");
        }

        void DrawErrorStage(Graphics g) {
            const float colX = 286f, colR = 704f;

            using (var erBr = new SolidBrush(C_CORAL))
            using (var bdBr = new SolidBrush(C_TITANIUM)) {
                g.DrawString("Setup Paused.", _fHero, erBr, colX - 3, 98f);
                // The error box is 175 px tall and wraps long error text within the column width.
                g.DrawString(string.IsNullOrEmpty(_errorText) ? "An unexpected issue occurred during installation." : _errorText, _fSub,
                             bdBr, new RectangleF(colX, 162f, colR - colX, 175f));
            }

            DrawPrimaryEditorialVerb(g, "retry", colX, 398, "Retry Install   →");
            // Close sits closer to the primary verb than on the other stages because the retry
            // label is shorter.
            DrawSecondaryEditorialVerb(g, "close", colX + 178, 401, "Close");
        }

        void DrawPrimaryEditorialVerb(Graphics g, string id, float x, float y, string label) {
            var size = g.MeasureString(label, _fCta);
            // The hit rectangle pads the measured text by 4 px on the left and top and extends 12
            // px wider and 14 px taller, which also covers the underline.
            var rect = new RectangleF(x - 4, y - 4, size.Width + 12, size.Height + 14);
            _hitZones[id] = rect;
            bool hot = _hoverId == id;

            // Soft under-glow halo when hovered
            if (hot) {
                using (var gp = new GraphicsPath()) {
                    gp.AddEllipse(x - 10, y - 6, size.Width + 24, size.Height + 18);
                    using (var glow = new PathGradientBrush(gp)) {
                        glow.CenterColor = Color.FromArgb(30, C_GOLD);
                        glow.SurroundColors = new[] { Color.FromArgb(0, C_GOLD) };
                        g.FillPath(glow, gp);
                    }
                }
            }

            Color txt = hot ? C_GOLD_HI : C_GOLD;
            using (var ctaBr = new SolidBrush(txt))
                g.DrawString(label, _fCta, ctaBr, x, y);

            float lineY = y + size.Height + 3f;
            // The underline stops 7 px short of the text's measured right edge, or 3 px short when
            // hovered, so hover both lengthens and thickens it.
            float innerR = x + size.Width - (hot ? 3f : 7f);
            using (var linePen = new Pen(txt, hot ? 2.1f : 1.6f))
                g.DrawLine(linePen, x + 2f, lineY, innerR, lineY);
        }

        void DrawSecondaryEditorialVerb(Graphics g, string id, float x, float y, string label) {
            var size = g.MeasureString(label, _fBody);
            // The secondary verb has no underline, so its hit rectangle adds 10 px of height
            // instead of 14.
            var rect = new RectangleF(x - 4, y - 4, size.Width + 12, size.Height + 10);
            _hitZones[id] = rect;
            bool hot = _hoverId == id;

            using (var verbBr = new SolidBrush(hot ? C_ALABASTER : C_DIM))
                g.DrawString(label, _fBody, verbBr, x, y);
        }
    }
}
