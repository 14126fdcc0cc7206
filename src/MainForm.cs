using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace WebImage {
    internal class MainForm : Form {
        private readonly Config cfg;
        private readonly TestPlan plan;

        // banner
        private Panel banner; private Label lblBanner; private LinkLabel lnkBanner;
        // address
        private Label lblAddr, lblPage; private ComboBox cbUrl; private Button btnLoad; private RoundButton btnStop;
        // filter
        private GroupBox grpFilter; private FlowLayoutPanel flFilter;
        private NumericUpDown nudW, nudH; private CheckBox chkJpg, chkPng, chkWebp, chkGif, chkSvg, chkDedupe;
        // list
        private Panel listPanel, toolbar, gridHost, overlay;
        private Button btnAll, btnNone; private Label lblSort, lblCount; private ComboBox cbSort;
        private TileGrid grid;
        private WebView2 web;
        // overlay steps
        private Label[] stepLabels;
        private ProgressBar prog;
        private Label lblHint;
        // links
        private Button btnHowto; private RoundButton btnReport, btnStartReg, btnStartUnreg; private Label lblStart;
        private readonly ToolTip tip = new ToolTip();
        // save
        private GroupBox grpSave;
        private Label lblFolder, lblName, lblNum;
        private TextBox txtFolder, txtCustom;
        private Button btnBrowse; private RadioButton rbOrig, rbTitle, rbCustom;
        private CheckBox chkSource, chkWebp2, chkOpen;
        private FlowLayoutPanel flName, flChecks;
        // footer
        private PictureBox logo; private Label lblExample; private LinkLabel lblCopy; private RoundButton btnSave;
        private Label status;
        // state
        private Finder finder;
        private readonly List<string> failures = new List<string>();
        private List<Item> all = new List<Item>();
        private List<Item> shown = new List<Item>();
        private string cacheDir, pageTitle = "", pageUrl = "", userAgent = "";
        private Dictionary<string, string> cookies = new Dictionary<string, string>();
        private CancellationTokenSource dlCts;
        private bool busy, loading, setting;
        private DateTime loadStart;

        public MainForm(TestPlan plan = null) {
            this.plan = plan;
            cfg = Config.Load();
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            Text = "ValdaTro Image Downloader " + AppInfo.VersionText;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = AppInfo.Back;
            KeyPreview = true;
            Build();
            float k = Ui.K(this);
            MinimumSize = new Size((int)(880 * k), (int)(700 * k));
            ClientSize = new Size((int)(1000 * k), (int)(790 * k));
            StartPosition = FormStartPosition.CenterScreen;
            RestoreWindow();
            ResumeLayout(false);
            Relayout();
            Shot.Attach(this, new Size(1000, 790), false, plan == null);
        }

        // ---------------- build ----------------
        private void Build() {
            // banner
            banner = new Panel { BackColor = AppInfo.Peach };
            lblBanner = new Label { Text = "⚠ " + AppInfo.Banner, AutoSize = false, ForeColor = AppInfo.PeachText, BackColor = AppInfo.Peach, TextAlign = ContentAlignment.MiddleLeft, Font = Ui.Font };
            lnkBanner = new LinkLabel { Text = "자세히", AutoSize = true, LinkColor = AppInfo.PeachText, ActiveLinkColor = AppInfo.Accent, BackColor = AppInfo.Peach };
            lnkBanner.LinkClicked += (s, e) => ShowTerms();
            banner.Controls.Add(lblBanner); banner.Controls.Add(lnkBanner);
            banner.Paint += (s, e) => { using var p = new Pen(Color.FromArgb(232, 180, 143)); e.Graphics.DrawLine(p, 0, banner.Height - 1, banner.Width, banner.Height - 1); };

            // address
            lblAddr = new Label { Text = "주소", AutoSize = true };
            cbUrl = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Font = Ui.Mid, IntegralHeight = false, MaxDropDownItems = 10 };
            cbUrl.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; e.Handled = true; DoLoad(); } };
            cbUrl.SelectionChangeCommitted += (s, e) => { if (cbUrl.SelectedItem is string u) BeginInvoke((Action)(() => { cbUrl.Text = u; DoLoad(); })); };
            RefreshRecent();
            btnLoad = new Button { Text = "불러오기", UseVisualStyleBackColor = true, ForeColor = AppInfo.Navy, Font = Ui.Bold };
            btnLoad.Click += (s, e) => DoLoad();
            btnStop = Ui.OutlineButton("멈추기", 76);
            btnStop.Enabled = false;
            btnStop.Click += (s, e) => StopNow();
            lblPage = new Label { AutoSize = false, ForeColor = AppInfo.Dim, Text = "", AutoEllipsis = true };

            // filter
            grpFilter = new GroupBox { Text = "보기 조건" };
            flFilter = new FlowLayoutPanel { WrapContents = false, AutoSize = false };
            nudW = new NumericUpDown { Minimum = 0, Maximum = 5000, Increment = 50, Width = 62, TextAlign = HorizontalAlignment.Center, Margin = new Padding(2, 2, 2, 0) };
            nudH = new NumericUpDown { Minimum = 0, Maximum = 5000, Increment = 50, Width = 62, TextAlign = HorizontalAlignment.Center, Margin = new Padding(2, 2, 2, 0) };
            chkJpg = FilterCheck("JPG"); chkPng = FilterCheck("PNG"); chkWebp = FilterCheck("WEBP"); chkGif = FilterCheck("GIF"); chkSvg = FilterCheck("SVG"); chkDedupe = FilterCheck("같은 그림 빼기", 14);
            flFilter.Controls.AddRange(new Control[] { FilterLabel("가로 세로"), nudW, FilterLabel("×"), nudH, FilterLabel("픽셀 이상"), FilterLabel("형식", 16), chkJpg, chkPng, chkWebp, chkGif, chkSvg, chkDedupe });
            grpFilter.Controls.Add(flFilter);
            tip.SetToolTip(nudW, "이보다 작은 그림(아이콘·광고 크기)은 숨깁니다");
            tip.SetToolTip(chkDedupe, "주소가 달라도 내용이 같은 그림은 하나만 보여 줍니다");

            // list
            listPanel = new Panel { BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            toolbar = new Panel { BackColor = Color.White };
            btnAll = new Button { Text = "전체 선택", UseVisualStyleBackColor = true };
            btnNone = new Button { Text = "선택 해제", UseVisualStyleBackColor = true };
            btnAll.Click += (s, e) => { foreach (var it in shown) it.Checked = true; grid.Invalidate(); UpdateCounts(); };
            btnNone.Click += (s, e) => { foreach (var it in shown) it.Checked = false; grid.Invalidate(); UpdateCounts(); };
            lblSort = new Label { Text = "정렬", AutoSize = true };
            cbSort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cbSort.Items.AddRange(new object[] { "페이지 순서", "큰 그림부터", "용량 큰 것부터" });
            lblCount = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Text = "" };
            toolbar.Controls.AddRange(new Control[] { btnAll, btnNone, lblSort, cbSort, lblCount });
            toolbar.Paint += (s, e) => { using var p = new Pen(Color.FromArgb(238, 238, 238)); e.Graphics.DrawLine(p, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1); };
            gridHost = new Panel { BackColor = Color.White };

            // WebView2
            web = new WebView2 { DefaultBackgroundColor = Color.White };
            grid = new TileGrid { Dock = DockStyle.Fill };
            grid.CheckChanged += () => UpdateCounts();
            grid.Open += i => OpenPreview(i);
            grid.RecentClick += u => { cbUrl.Text = u; DoLoad(); };
            grid.Recent = Recent.Load();
            BuildOverlay();
            gridHost.Controls.Add(web);
            gridHost.Controls.Add(grid);
            gridHost.Controls.Add(overlay);
            grid.BringToFront();
            overlay.BringToFront();
            listPanel.Controls.Add(toolbar);
            listPanel.Controls.Add(gridHost);

            // howto / report / startup
            btnHowto = new Button { Text = "사용법", UseVisualStyleBackColor = true };
            btnHowto.Click += (s, e) => { using var f = new HowtoForm(); f.ShowDialog(this); };
            btnReport = Ui.OutlineButton("오류 신고", 90);
            btnReport.Click += (s, e) => { using var f = new ReportForm(Report.Info(ReadCfg(), failures)); f.ShowDialog(this); };
            lblStart = new Label { Text = "시작 메뉴", AutoSize = true };
            btnStartReg = new RoundButton { Text = "등록" };
            btnStartUnreg = new RoundButton { Text = "해제" };
            btnStartReg.Click += (s, e) => { try { StartMenu.Register(); } catch (Exception ex) { Msg("시작 메뉴에 등록하지 못했습니다. " + ex.Message); } RefreshStartMenu(); };
            btnStartUnreg.Click += (s, e) => { try { StartMenu.Unregister(); } catch { } RefreshStartMenu(); };
            tip.SetToolTip(btnStartReg, "시작 메뉴 'Welvirel Works' 묶음에 이 프로그램을 넣습니다");

            // save options
            grpSave = new GroupBox { Text = "저장" };
            lblFolder = new Label { Text = "저장 폴더", AutoSize = true };
            txtFolder = new TextBox();
            btnBrowse = new Button { Text = "찾아보기", UseVisualStyleBackColor = true };
            btnBrowse.Click += (s, e) => Browse();
            RadioButton R(string t) => new RadioButton { Text = t, AutoSize = true, Margin = new Padding(0, 4, 14, 0) };
            lblName = new Label { Text = "파일 이름", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
            rbOrig = R("원래 이름");
            rbTitle = R("페이지제목_001");
            rbCustom = R("직접 입력");
            rbCustom.Margin = new Padding(0, 4, 4, 0);
            txtCustom = new TextBox { Width = 130, Margin = new Padding(0, 2, 2, 0) };
            SetCue(txtCustom, "예: 제주도");
            lblNum = new Label { Text = "_001", AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0, 6, 0, 0) };
            flName = new FlowLayoutPanel { WrapContents = false };
            flName.Controls.AddRange(new Control[] { lblName, rbOrig, rbTitle, rbCustom, txtCustom, lblNum });
            chkSource = new CheckBox { Text = "출처 기록 남기기 (_출처.txt)", AutoSize = true, Margin = new Padding(0, 3, 18, 0) };
            chkWebp2 = new CheckBox { Text = "WEBP를 JPG로 바꿔 저장", AutoSize = true, Margin = new Padding(0, 3, 18, 0) };
            chkOpen = new CheckBox { Text = "끝나면 폴더 열기", AutoSize = true, Margin = new Padding(0, 3, 18, 0) };
            flChecks = new FlowLayoutPanel { WrapContents = false };
            flChecks.Controls.AddRange(new Control[] { chkSource, chkWebp2, chkOpen });
            grpSave.Controls.AddRange(new Control[] { lblFolder, txtFolder, btnBrowse, flName, flChecks });

            // footer
            logo = Ui.LogoBox(tip, 46);
            lblExample = new Label { AutoSize = false, ForeColor = AppInfo.Dim, AutoEllipsis = true };
            lblCopy = new LinkLabel { AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline, LinkColor = AppInfo.Dim, ActiveLinkColor = AppInfo.Accent, Font = Ui.Small };
            lblCopy.Text = "ⓘ 개인 보관용 · 재배포는 저작권자 허락 필요 · 사용 책임은 사용자에게 있습니다";
            lblCopy.Links.Clear();
            lblCopy.Links.Add(0, lblCopy.Text.Length);
            lblCopy.LinkArea = new LinkArea(0, lblCopy.Text.Length);
            lblCopy.LinkClicked += (s, e) => ShowTerms();
            btnSave = Ui.AccentButton("저장");
            btnSave.Font = new Font("맑은 고딕", 12.5f * Ui.Scale, FontStyle.Bold);
            btnSave.Click += (s, e) => DoSave();
            btnSave.Enabled = false;
            status = new Label { AutoSize = false, BackColor = Color.FromArgb(240, 240, 240), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Text = "준비" };
            status.Paint += (s, e) => { using var p = new Pen(Color.FromArgb(221, 221, 221)); e.Graphics.DrawLine(p, 0, 0, status.Width, 0); };

            Controls.AddRange(new Control[] { banner, lblAddr, cbUrl, btnLoad, btnStop, lblPage, grpFilter, listPanel,
                btnHowto, btnReport, lblStart, btnStartReg, btnStartUnreg, grpSave, logo, lblExample, lblCopy, btnSave, status });

            // config → widgets
            setting = true;
            nudW.Value = cfg.MinW; nudH.Value = cfg.MinH;
            chkJpg.Checked = cfg.Jpg; chkPng.Checked = cfg.Png; chkWebp.Checked = cfg.Webp; chkGif.Checked = cfg.Gif; chkSvg.Checked = cfg.Svg; chkDedupe.Checked = cfg.Dedupe;
            cbSort.SelectedIndex = cfg.Sort == "big" ? 1 : cfg.Sort == "bytes" ? 2 : 0;
            rbOrig.Checked = cfg.NameRule == "orig"; rbCustom.Checked = cfg.NameRule == "custom"; rbTitle.Checked = !rbOrig.Checked && !rbCustom.Checked;
            txtCustom.Text = cfg.CustomName;
            chkSource.Checked = cfg.SourceTxt; chkWebp2.Checked = cfg.WebpToJpg; chkOpen.Checked = cfg.OpenAfter;
            txtFolder.Text = cfg.Base;
            txtCustom.Enabled = rbCustom.Checked;
            setting = false;

            void ApplyF() { if (setting) return; SaveCfg(); ApplyFilter(); }
            nudW.ValueChanged += (s, e) => ApplyF();
            nudH.ValueChanged += (s, e) => ApplyF();
            foreach (var b in new[] { chkJpg, chkPng, chkWebp, chkGif, chkSvg, chkDedupe }) b.CheckedChanged += (s, e) => ApplyF();
            cbSort.SelectedIndexChanged += (s, e) => ApplyF();
            EventHandler onName = (s, e) => {
                if (setting) return;
                txtCustom.Enabled = rbCustom.Checked; SaveCfg(); UpdateCounts();
            };
            rbOrig.CheckedChanged += onName; rbTitle.CheckedChanged += onName; rbCustom.CheckedChanged += onName; txtCustom.TextChanged += onName;
            foreach (var b in new[] { chkSource, chkWebp2, chkOpen }) b.CheckedChanged += onName;

            RefreshStartMenu();
            UpdateCounts();
        }

        private void BuildOverlay() {
            overlay = new Panel { BackColor = Color.White, Visible = false, BorderStyle = BorderStyle.FixedSingle };
            stepLabels = new[] { new Label(), new Label(), new Label() };
            foreach (var l in stepLabels) { l.AutoSize = false; l.Font = Ui.Mid; overlay.Controls.Add(l); }
            prog = new ProgressBar { Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
            lblHint = new Label { AutoSize = false, ForeColor = AppInfo.Dim, Text = "새 그림이 더 나오지 않으면 저절로 멈춥니다 · [멈추기]를 누르면 지금까지 찾은 그림만 보여 줍니다" };
            overlay.Controls.Add(prog);
            overlay.Controls.Add(lblHint);
        }

        // EM_SETCUEBANNER through p/invoke
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
        private static void SetCue(TextBox t, string cue) {
#if !MONO
            t.HandleCreated += (s, e) => SendMessage(t.Handle, 0x1501, (IntPtr)1, cue);
#endif
        }

        // ---------------- layout ----------------
        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }
#if !MONO
        protected override void OnDpiChanged(DpiChangedEventArgs e) { base.OnDpiChanged(e); Relayout(); }
#else
        private int DeviceDpi => 96;
#endif

        private void Relayout() {
            if (banner == null || ClientSize.Width < 50) return;
            float k = Ui.K(this);
            int S(double v) => (int)Math.Round(v * k);
            int W = ClientSize.Width, H = ClientSize.Height;
            int m = S(12);
            banner.SetBounds(0, 0, W, S(32));
            lnkBanner.Location = new Point(W - m - lnkBanner.Width, (banner.Height - lnkBanner.Height) / 2);
            lblBanner.SetBounds(m, 0, lnkBanner.Left - m - S(8), banner.Height);

            int r1 = banner.Bottom + S(10);
            int rowH = S(32);
            int gap = S(8);
            btnStop.SetBounds(W - m - S(76), r1, S(76), rowH);
            btnLoad.SetBounds(btnStop.Left - gap - S(96), r1, S(96), rowH);
            int lb = m + S(40);
            cbUrl.SetBounds(lb, r1 + (rowH - cbUrl.Height) / 2, btnLoad.Left - gap - lb, cbUrl.Height);
            lblAddr.Location = new Point(m, r1 + (rowH - lblAddr.Height) / 2);
            int r2 = r1 + rowH + S(4);
            lblPage.SetBounds(lb, r2, W - lb - m, S(20));
            int r3 = r2 + S(24);
            grpFilter.SetBounds(m, r3, W - m * 2, S(58));
            flFilter.SetBounds(S(10), S(22), grpFilter.Width - S(20), S(30));
            int r4 = grpFilter.Bottom + S(8);

            int statusH = S(24);
            status.SetBounds(0, H - statusH, W, statusH);
            int footH = S(64);
            int logoY = status.Top - footH;
            int saveH = S(118);
            int saveT = logoY - S(6) - saveH;
            int belowTop = saveT - S(10) - S(30);
            int listH = belowTop - S(8) - r4;
            listPanel.SetBounds(m, r4, W - m * 2, listH);
            int lw = listPanel.ClientSize.Width, lh = listPanel.ClientSize.Height;
            toolbar.SetBounds(0, 0, lw, S(40));
            btnAll.SetBounds(S(8), S(6), S(86), S(28));
            btnNone.SetBounds(btnAll.Right + S(8), S(6), S(86), S(28));
            lblSort.Location = new Point(btnNone.Right + S(18), S(6) + (S(28) - lblSort.Height) / 2);
            cbSort.SetBounds(lblSort.Right + S(6), S(6) + (S(28) - cbSort.Height) / 2, S(130), cbSort.Height);
            lblCount.SetBounds(cbSort.Right + S(10), S(6), lw - cbSort.Right - S(20), S(28));
            gridHost.SetBounds(0, toolbar.Bottom, lw, lh - toolbar.Bottom);
            web.SetBounds(0, 0, (int)(1280 * DeviceDpi / 96f), (int)(1000 * DeviceDpi / 96f));
            int ow = Math.Min(S(460), gridHost.Width - S(20));
            int oh = S(170);
            overlay.SetBounds((gridHost.Width - ow) / 2, Math.Max(S(10), (gridHost.Height - oh) / 2), ow, oh);
            for (int i = 0; i < 3; i++) stepLabels[i].SetBounds(S(18), S(14) + i * S(30), ow - S(36), S(26));
            prog.SetBounds(S(18), S(14) + 3 * S(30) + S(4), ow - S(36), S(14));
            lblHint.SetBounds(S(18), prog.Bottom + S(8), ow - S(36), S(36));

            int r5 = belowTop;
            btnHowto.SetBounds(m, r5, S(84), S(30));
            btnReport.SetBounds(btnHowto.Right + S(10), r5, S(92), S(30));
            btnStartUnreg.SetBounds(W - m - S(78), r5, S(78), S(30));
            btnStartReg.SetBounds(btnStartUnreg.Left - gap - S(78), r5, S(78), S(30));
            lblStart.Location = new Point(btnStartReg.Left - gap - lblStart.Width, r5 + (S(30) - lblStart.Height) / 2);
            grpSave.SetBounds(m, saveT, W - m * 2, saveH);
            int sw = grpSave.Width;
            btnBrowse.SetBounds(sw - S(10) - S(92), S(20), S(92), S(28));
            lblFolder.Location = new Point(S(10), S(20) + (S(28) - lblFolder.Height) / 2);
            txtFolder.SetBounds(S(84), S(20) + (S(28) - txtFolder.Height) / 2, btnBrowse.Left - gap - S(84), txtFolder.Height);
            flName.SetBounds(S(10), S(54), sw - S(20), S(28));
            flChecks.SetBounds(S(10), S(84), sw - S(20), S(28));

            logo.SetBounds(m, logoY + S(9), S(46) * logo.Image.Width / logo.Image.Height, S(46));
            btnSave.SetBounds(W - m - S(180), logoY + S(8), S(180), S(48));
            int fx = logo.Right + S(14);
            lblExample.SetBounds(fx, logoY + S(12), btnSave.Left - S(12) - fx, S(20));
            lblCopy.Location = new Point(fx, logoY + S(36));
        }

        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            StartMenu.FixIfMoved();
            RefreshStartMenu();
            CleanOldCache();
            if (!Web.Ready) {
                lblPage.ForeColor = AppInfo.Bad;
                lblPage.Text = "이 PC에 Microsoft Edge WebView2 런타임이 없어 페이지를 열 수 없습니다. 설치한 뒤 다시 켜 주세요.";
                btnLoad.Enabled = false;
                if (plan == null && MessageBox.Show(this, "페이지를 열려면 Microsoft Edge WebView2 런타임이 필요합니다.\n설치 페이지를 열까요?", "ValdaTro Image Downloader", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Ui.OpenUrl(AppInfo.WebView2Url);
                if (plan != null) { plan.Log?.AppendLine("ERROR\twebview2 none"); plan.Bad++; Close(); }
                return;
            }
            finder = new Finder(web);
            try { await finder.InitAsync(); }
            catch (Exception ex) { failures.Add("WebView2 시작: " + ex.Message); }

            if (plan != null) { cbUrl.Text = Shot.Host(plan.Url); await LoadAsync(plan.Url); return; }

            if (cbUrl.Text.Length == 0) {
                string clip = ClipUrl();
                if (clip != null) { cbUrl.Text = clip; cbUrl.SelectionStart = cbUrl.Text.Length; }
            }
            cbUrl.Focus();

            string newer = await UpdateCheck.NewerVersionAsync();
            if (newer != null && !IsDisposed) Ui.ShowNewVersion(this, newer);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (finder != null) finder.Stop = true;
            dlCts?.Cancel();
            if (plan == null) {
                SaveCfg();
                cfg.MainWin = WindowState == FormWindowState.Normal
                    ? string.Format("{0},{1},{2},{3},0", Left, Top, Width, Height)
                    : string.Format("{0},{1},{2},{3},{4}", RestoreBounds.Left, RestoreBounds.Top, RestoreBounds.Width, RestoreBounds.Height, WindowState == FormWindowState.Maximized ? 1 : 0);
                cfg.Save();
                if (cfg.ClearCookies) finder?.ClearCookies();
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            try { if (cacheDir != null && Directory.Exists(cacheDir)) Directory.Delete(cacheDir, true); } catch { }
            base.OnFormClosed(e);
        }

        private void RestoreWindow() {
            if (plan != null || Shot.On) return;
            try {
                int[] p = cfg.MainWin.Split(',').Select(int.Parse).ToArray();
                if (p.Length < 5) return;
                var r = new Rectangle(p[0], p[1], p[2], p[3]);
                if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r))) return;
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
                if (p[4] == 1) WindowState = FormWindowState.Maximized;
            } catch { }
        }

        private static void CleanOldCache() {
            try {
                string root = Path.Combine(AppInfo.DataDir, "cache");
                if (!Directory.Exists(root)) return;
                foreach (string d in Directory.GetDirectories(root))
                    if (Directory.GetCreationTime(d) < DateTime.Now.AddHours(-12))
                        try { Directory.Delete(d, true); } catch { }
            } catch { }
        }

        private void ShowTerms() { using var f = new AgreeForm(false); f.ShowDialog(this); }

        private void Msg(string t) { MessageBox.Show(this, t, "ValdaTro Image Downloader", MessageBoxButtons.OK, MessageBoxIcon.Information); }

        private void RefreshRecent() {
            string keep = cbUrl.Text;
            cbUrl.Items.Clear();
            foreach (string u in Recent.Load()) cbUrl.Items.Add(u);
            cbUrl.Text = keep;
            if (grid != null) { grid.Recent = Recent.Load(); grid.Invalidate(); }
        }

        private void RefreshStartMenu() {
            bool on = StartMenu.IsRegistered;
            btnStartReg.Look = on ? ButtonLook.Accent : ButtonLook.Outline;
            btnStartUnreg.Look = ButtonLook.Native;
        }

        private static string ClipUrl() {
            try { return Clipboard.ContainsText() ? Names.AsUrl(Clipboard.GetText()) : null; } catch { return null; }
        }

        protected override bool ProcessCmdKey(ref Message m, Keys k) {
            if (k == (Keys.V | Keys.Control) && !(ActiveControl is TextBoxBase) && !(ActiveControl is ComboBox) && !(ActiveControl is NumericUpDown) && !busy) {
                string u = ClipUrl();
                if (u != null) { cbUrl.Text = u; cbUrl.Focus(); cbUrl.SelectionStart = cbUrl.Text.Length; return true; }
            }
            return base.ProcessCmdKey(ref m, k);
        }

        /// <summary>Read the option widgets into the config.</summary>
        private Config ReadCfg() {
            cfg.MinW = (int)nudW.Value; cfg.MinH = (int)nudH.Value;
            cfg.Jpg = chkJpg.Checked; cfg.Png = chkPng.Checked; cfg.Webp = chkWebp.Checked; cfg.Gif = chkGif.Checked; cfg.Svg = chkSvg.Checked; cfg.Dedupe = chkDedupe.Checked;
            cfg.Sort = cbSort.SelectedIndex == 1 ? "big" : cbSort.SelectedIndex == 2 ? "bytes" : "page";
            cfg.NameRule = rbOrig.Checked ? "orig" : rbCustom.Checked ? "custom" : "title";
            cfg.CustomName = txtCustom.Text.Trim();
            cfg.SourceTxt = chkSource.Checked;
            cfg.WebpToJpg = chkWebp2.Checked;
            cfg.OpenAfter = chkOpen.Checked;
            return cfg;
        }

        private void SaveCfg() { ReadCfg(); if (plan == null) cfg.Save(); }

        /// <summary>Test mode only: apply the options given by the test run.</summary>
        public void ApplyTestOptions(Dictionary<string, string> o) {
            setting = true;
            if (o.TryGetValue("minw", out string minW)) nudW.Value = int.Parse(minW);
            if (o.TryGetValue("minh", out string minH)) nudH.Value = int.Parse(minH);
            if (o.TryGetValue("svg", out string svg)) chkSvg.Checked = svg == "1";
            if (o.TryGetValue("dedupe", out string dedupe)) chkDedupe.Checked = dedupe == "1";
            if (o.TryGetValue("webp2jpg", out string toJpg)) chkWebp2.Checked = toJpg == "1";
            if (o.TryGetValue("src", out string source)) chkSource.Checked = source == "1";
            if (o.TryGetValue("name", out string rule)) {
                rbOrig.Checked = rule == "orig"; rbCustom.Checked = rule.StartsWith("custom"); rbTitle.Checked = rule == "title";
                if (rule.StartsWith("custom:")) txtCustom.Text = rule.Substring(7);
            }
            setting = false;
            ReadCfg();
        }

        // ---------------- loading ----------------
        private void StopNow() {
            if (finder != null) finder.Stop = true;
            dlCts?.Cancel();
            status.Text = "멈추는 중…";
        }

        private async void DoLoad() {
            if (busy) return;
            string raw = cbUrl.Text.Trim();
            string url;
            if (raw.Length == 0) {
                url = ClipUrl();
                if (url == null) { ShowPageMsg("웹페이지 주소를 붙여 넣으세요. (복사해 둔 글이 웹페이지 주소가 아닙니다)", true); cbUrl.Focus(); return; }
                cbUrl.Text = url;
            } else {
                url = Names.AsUrl(raw);
                if (url == null) { ShowPageMsg("웹페이지 주소가 아닙니다. https://로 시작하는 주소를 넣어 주세요.", true); cbUrl.Focus(); return; }
                if (url != raw) cbUrl.Text = url;
            }
            await LoadAsync(url);
        }

        private void ShowPageMsg(string t, bool bad) { lblPage.ForeColor = bad ? AppInfo.Bad : AppInfo.Dim; lblPage.Text = t; }

        private void SetBusy(bool on, bool isLoading) {
            busy = on;
            loading = on && isLoading;
            btnLoad.Enabled = !on && Web.Ready;
            btnStop.Enabled = on;
            cbUrl.Enabled = !on;
            btnSave.Enabled = !on && shown.Any(i => i.Checked);
            btnAll.Enabled = btnNone.Enabled = !on;
            grpSave.Enabled = !on;
            UseWaitCursor = false;
        }

        private void SetStep(int step, string text, int pct = -1) {
            string[] names = { "페이지 여는 중", "아래로 넘기며 그림 찾는 중", "크기·형식 확인" };
            for (int i = 0; i < 3; i++) {
                var l = stepLabels[i];
                if (i + 1 < step) { l.Text = "✓  " + names[i]; l.ForeColor = AppInfo.Ok; l.Font = Ui.Mid; }
                else if (i + 1 == step) { l.Text = "●  " + text; l.ForeColor = AppInfo.Navy; l.Font = Ui.MidBold; }
                else { l.Text = "○  " + names[i]; l.ForeColor = AppInfo.Gray; l.Font = Ui.Mid; }
            }
            prog.Value = Math.Max(0, Math.Min(100, pct >= 0 ? pct : (step == 1 ? 8 : step == 2 ? 15 + Math.Min(50, (finder?.Screens ?? 0) * 50 / Finder.MaxScreens) : 70)));
        }

        private async Task LoadAsync(string url) {
            Recent.Add(url); RefreshRecent();
            loadStart = DateTime.Now;
            foreach (var it in all) it.Thumb?.Dispose();
            all = new List<Item>(); shown = new List<Item>();
            grid.EmptyText = ""; grid.EmptySub = "";
            grid.SetItems(shown);
            UpdateCounts();
            ShowPageMsg("찾는 중…", false);
            try { if (cacheDir != null && Directory.Exists(cacheDir)) Directory.Delete(cacheDir, true); } catch { }
            cacheDir = Path.Combine(AppInfo.DataDir, "cache", DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            SetBusy(true, true);
            overlay.Visible = true; overlay.BringToFront();
            SetStep(1, "페이지 여는 중");
            status.Text = "불러오는 중 · [멈추기]를 누르면 지금까지 찾은 그림만 보여 줍니다";

            string err = null;
            try {
                all = await finder.FindAsync(url, (step, t) => SetStep(step, t));
                pageTitle = finder.Title; pageUrl = finder.PageUrl; userAgent = finder.UserAgent;
                // Cookies only for the hosts we will actually fetch from.
                cookies = new Dictionary<string, string>();
                string[] hosts = all.Select(i => Downloader.HostKey(i.Url)).Where(h => h.StartsWith("http")).Distinct().ToArray();
                foreach (string h in hosts) {
                    string c = await finder.CookieHeaderAsync(h + "/");
                    if (c != null) cookies[h] = c;
                }
                txtFolder.Text = Path.Combine(cfg.Base, Saver.TitleBase(pageTitle, pageUrl));
                ShowPageMsg((pageTitle.Length > 0 ? pageTitle : "(제목 없음)") + " · " + Shot.Host(HostOf(pageUrl)), false);
                await DownloadNeededAsync(first: true);
            } catch (FinderException fx) { err = fx.Message;
            } catch (Exception ex) { err = "불러오지 못했습니다. " + ex.Message; failures.Add("불러오기: " + ex.Message); }

            overlay.Visible = false;
            SetBusy(false, false);
            if (err != null) {
                ShowPageMsg(err, true);
                grid.EmptyText = "사진을 불러오지 못했습니다"; grid.EmptySub = "주소와 인터넷 연결을 확인해 주세요";
                status.Text = "불러오기 실패";
                plan?.Log?.AppendLine("LOADERR\t" + err);
            } else {
                grid.EmptyText = "이 페이지에서 사진을 찾지 못했습니다";
                grid.EmptySub = "보기 조건(최소 크기·형식)을 바꿔 보세요. 로그인해야 보이는 페이지나 일부 SNS는 사진이 안 잡힐 수 있습니다";
                ApplyFilter();
                int nFail = all.Count(i => i.Error != null);
                int nLink = all.Count(i => i.Kind == "link" && i.Downloaded);
                status.Text = string.Format("불러오기 완료 · {0:0.0}초 · 아래로 {1}화면 넘김", (DateTime.Now - loadStart).TotalSeconds, finder.Screens)
                            + (nLink > 0 ? string.Format(" · 그림 링크 {0}개 따라감(큰 그림)", nLink) : "")
                            + (nFail > 0 ? string.Format(" · 받지 못한 그림 {0}개", nFail) : "");
                foreach (var i in all.Where(i => i.Error != null).Take(5)) failures.Add("받기 실패: " + i.Error);
            }
            grid.Invalidate();
            await AfterLoadForTest(err);
        }

        private static string HostOf(string u) { try { return new Uri(u).Host; } catch { return ""; } }

        /// <summary>Download every item that needs it (not yet downloaded, and allowed by the current filter).</summary>
        private async Task DownloadNeededAsync(bool first) {
            ReadCfg();
            var need = all.Where(i => !i.Downloaded && i.Error == null
                                      && (i.Fmt == null || cfg.Allows(i.Fmt))
                                      && (!i.SizeKnown || i.W >= cfg.MinW && i.H >= cfg.MinH)).ToList();
            if (need.Count == 0) return;
            dlCts = new CancellationTokenSource();
            int total = need.Count;
            if (first) SetStep(3, string.Format("그림 받는 중 · 0 / {0}", total), 72);
            else status.Text = string.Format("그림 더 받는 중 · 0 / {0}", total);
            var dl = new Downloader(cacheDir, pageUrl, userAgent, cookies);
            dl.ThumbW = (int)(352 * Ui.Scale);
            dl.ThumbH = (int)(236 * Ui.Scale);
            string why = "멈춤";
            try {
                await dl.RunAsync(need, n => BeginInvoke((Action)(() => {
                    if (first) SetStep(3, string.Format("그림 받는 중 · {0} / {1}", n, total), 72 + n * 28 / Math.Max(1, total));
                    else status.Text = string.Format("그림 더 받는 중 · {0} / {1}", n, total);
                })), dlCts.Token);
            } catch (Exception ex) { why = ex.Message; throw;
            } finally { foreach (var it in need) if (!it.Downloaded && it.Error == null) it.Error = why; }
            dlCts = null;
        }

        private bool downloadingMore;

        /// <summary>Download whatever the current (lower) filter wants, if anything is missing.</summary>
        private async void DownloadMore() {
            if (downloadingMore || busy || cacheDir == null) return;
            downloadingMore = true;
            SetBusy(true, false);
            try { await DownloadNeededAsync(first: false); } catch { }
            SetBusy(false, false);
            downloadingMore = false;
            status.Text = "준비";
            ApplyFilter();
        }

        private void ApplyFilter() {
            ReadCfg();
            var seen = new HashSet<string>();
            var view = new List<Item>();
            bool pending = false;
            foreach (var it in all.OrderBy(i => i.Order)) {
                if (it.Error != null) { it.State = "fail"; continue; }
                if (it.Fmt != null && !cfg.Allows(it.Fmt)) { it.State = "fmt"; continue; }
                if (it.SizeKnown && (it.W < cfg.MinW || it.H < cfg.MinH)) { it.State = "small"; continue; }
                if (!it.Downloaded) { it.State = "wait"; pending = true; continue; }
                if (cfg.Dedupe && it.Hash != null && !seen.Add(it.Hash)) { it.State = "dup"; continue; }
                it.State = "shown";
                view.Add(it);
            }
            if (cfg.Sort == "big") view = view.OrderByDescending(i => (long)i.W * i.H).ThenBy(i => i.Order).ToList();
            else if (cfg.Sort == "bytes") view = view.OrderByDescending(i => i.Bytes).ThenBy(i => i.Order).ToList();
            shown = view;
            grid.SetItems(shown);
            UpdateCounts();
            if (pending && !busy && plan == null) BeginInvoke((Action)DownloadMore);
        }

        private void UpdateCounts() {
            if (lblCount == null) return;
            int picked = shown.Count(i => i.Checked);
            long pb = shown.Where(i => i.Checked).Sum(i => i.Bytes);
            int hidden = all.Count - shown.Count;
            lblCount.Text = all.Count == 0 ? "" :
                string.Format("{0}개 중 {1}개 표시", all.Count, shown.Count) + (hidden > 0 ? string.Format(" (숨김 {0}개)", hidden) : "") + string.Format(" · {0}개 선택 · 약 {1}", picked, Ui.SizeText(pb));
            btnSave.Text = picked > 0 ? string.Format("저장 ({0})", picked) : "저장";
            btnSave.Enabled = !busy && picked > 0;

            ReadCfg();
            string baseTitle = pageUrl.Length > 0 ? Saver.TitleBase(pageTitle, pageUrl) : "페이지제목";
            var first = shown.FirstOrDefault(i => i.Checked);
            string ex = first != null ? Saver.BaseName(first, 1, Math.Max(1, picked), cfg, baseTitle) + Img.Ext(Saver.OutFmt(first, cfg))
                      : (cfg.NameRule == "orig" ? "원래 이름.jpg" : (cfg.NameRule == "custom" ? Names.Safe(cfg.CustomName, baseTitle) : baseTitle) + "_001.jpg");
            lblExample.Text = "예: " + ex + " · 같은 이름이 있으면 '" + Path.GetFileNameWithoutExtension(ex) + " (2)" + Path.GetExtension(ex) + "'";
        }

        private void OpenPreview(int i) {
            if (i < 0 || i >= shown.Count) return;
            using var p = new PreviewForm(shown, i, () => { grid.Invalidate(); UpdateCounts(); });
            p.ShowDialog(this);
        }

        private void Browse() {
            using var d = new FolderBrowserDialog { Description = "저장할 폴더를 고르세요. 불러올 때마다 이 폴더 아래에 페이지 제목 폴더가 생깁니다.", SelectedPath = Directory.Exists(cfg.Base) ? cfg.Base : "" };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            cfg.BaseDir = d.SelectedPath;
            txtFolder.Text = pageUrl.Length > 0 ? Path.Combine(d.SelectedPath, Saver.TitleBase(pageTitle, pageUrl)) : d.SelectedPath;
            SaveCfg();
        }

        // ---------------- saving ----------------
        private async void DoSave() {
            if (busy) return;
            var sel = shown.Where(i => i.Checked).ToList();
            if (sel.Count == 0) return;
            string dir = txtFolder.Text.Trim();
            if (dir.Length == 0 || !Path.IsPathRooted(dir)) { Msg("저장 폴더를 확인해 주세요."); return; }
            ReadCfg();
            string baseTitle = Saver.TitleBase(pageTitle, pageUrl);
            string ex1 = Saver.BaseName(sel[0], 1, sel.Count, cfg, baseTitle) + Img.Ext(Saver.OutFmt(sel[0], cfg));
            string exN = cfg.NameRule == "orig" ? Saver.BaseName(sel[sel.Count - 1], sel.Count, sel.Count, cfg, baseTitle) + Img.Ext(Saver.OutFmt(sel[sel.Count - 1], cfg)) : "_" + Names.Num(sel.Count, sel.Count);

            using (var cf = new ConfirmForm(sel.Count, sel.Sum(i => i.Bytes), dir, ex1, exN))
                if (cf.ShowDialog(this) != DialogResult.OK) return;
            await SaveAndReport(sel, dir);
        }

        private async Task SaveAndReport(List<Item> sel, string dir) {
            for (;;) {
                SetBusy(true, false);
                var cts = new CancellationTokenSource();
                dlCts = cts;
                int total = sel.Count;
                Saver.Result res;
                try {
                    res = await Task.Run(() => Saver.Save(sel, dir, cfg, pageTitle, pageUrl, n =>
                        BeginInvoke((Action)(() => status.Text = string.Format("저장 중 · {0} / {1}", n, total))), cts.Token));
                } catch (Exception ex) { SetBusy(false, false); dlCts = null; Msg("저장하지 못했습니다. " + ex.Message); return; }
                dlCts = null;
                SetBusy(false, false);
                status.Text = string.Format("저장 끝 · {0}개 저장", res.Saved.Count) + (res.Failed.Count > 0 ? string.Format(" · {0}개 실패", res.Failed.Count) : "");
                foreach (var f in res.Failed.Take(5)) failures.Add("저장 실패: " + f.Item2);

                DoneForm.Choice pick;
                using (var df = new DoneForm(res, total)) { df.ShowDialog(this); pick = df.Picked; }

                bool noOpen = Environment.GetEnvironmentVariable("IZ_NO_OPEN") == "1";
                if (res.Saved.Count > 0 && !noOpen)
                    if (pick == DoneForm.Choice.OpenFolder || (pick == DoneForm.Choice.Close && cfg.OpenAfter))
                        Ui.OpenFolder(dir);
                if (pick != DoneForm.Choice.Retry) return;

                // Retry: download the failed ones again.
                var again = res.Failed.Select(f => f.Item1).ToList();
                foreach (var it in again) { it.Error = null; it.Cache = null; }
                SetBusy(true, false);
                status.Text = "실패한 그림 다시 받는 중";
                var dl = new Downloader(cacheDir, pageUrl, userAgent, cookies);
                dlCts = new CancellationTokenSource();
                try { await dl.RunAsync(again, null, dlCts.Token); }
                catch (Exception ex) { SetBusy(false, false); dlCts = null; Msg("저장하지 못했습니다. " + ex.Message); return; }
                dlCts = null;
                SetBusy(false, false);
                sel = again;
            }
        }

        // ---------------- test ----------------
        private async Task AfterLoadForTest(string err) {
            if (plan == null) return;
            if (plan.ShotAfterLoad && plan.PreviewIndex < 0) { Shot.SaveNow(this, 1.5); return; }
            if (plan.PreviewIndex >= 0) { BeginInvoke((Action)(() => OpenPreview(Math.Min(plan.PreviewIndex, shown.Count - 1)))); return; }

            var log = plan.Log;
            log.AppendLine(string.Format("PAGE\t{0}\t{1}\t{2}\t{3}\t{4}", pageTitle, all.Count, shown.Count, finder?.Screens, pageUrl));
            foreach (var it in all.OrderBy(i => i.Order))
                log.AppendLine(string.Format("ITEM\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}", it.Order, it.Kind, it.Fmt, it.W, it.H, it.Bytes, it.State, it.Url, it.Error));
            if (err != null) plan.Bad++;
            if (plan.SaveDir != null && err == null) {
                var sel = shown.Where(i => i.Checked).ToList();
                var res = await Task.Run(() => Saver.Save(sel, plan.SaveDir, cfg, pageTitle, pageUrl, null, CancellationToken.None));
                foreach (var (item, path, bytes) in res.Saved) {
                    string fmt = null;
                    try { fmt = Img.Sniff(File.ReadAllBytes(path)); } catch { }
                    log.AppendLine(string.Format("SAVED\t{0}\t{1}\t{2}", Path.GetFileName(path), bytes, fmt));
                }
                foreach (var (it, d) in res.Failed) log.AppendLine("SAVEFAIL\t" + d + "\t" + it.Url);
                log.AppendLine("SOURCE\t" + (res.SourcePath ?? "none"));
                log.AppendLine("NOTCONVERTED\t" + res.NotConverted);
            }
            Close();
        }

        // ---------------- small helpers ----------------
        internal static Label FilterLabel(string t, int left = 0) { return new Label { Text = t, AutoSize = true, Margin = new Padding(left, 6, 4, 0) }; }
        internal static CheckBox FilterCheck(string t, int left = 0) { return new CheckBox { Text = t, AutoSize = true, Margin = new Padding(left, 5, 6, 0) }; }
    }
}
