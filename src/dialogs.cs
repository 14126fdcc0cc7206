/*
 * Builds the modal notice and confirmation dialogs and the large preview window in WinForms.
 * DialogBase lays out a two-column table: a round icon on the left, a one-column Body on the
 * right, and a button row spanning the bottom. Subclasses fill it only through AddText and
 * AddButton, each inside its own SuspendLayout/ResumeLayout pair. AgreeForm and ConfirmForm report
 * through DialogResult, and DoneForm through its Picked field. PreviewForm pages through the
 * caller's own list of items and writes check changes straight back to it, then fires a callback
 * so the caller can refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WebImage
{
    /// <summary>안내·확인 창의 공통 틀 — 제목+제목표시줄 아이콘 / 둥근 아이콘+본문 / 오른쪽 아래 단추줄.</summary>
    class DialogBase : Form
    {
        /// <summary>
        /// Has one column, so each control added stacks as a new row under the previous one.
        /// </summary>
        protected readonly TableLayoutPanel Body;
        protected readonly FlowLayoutPanel Buttons;
        /// <summary>
        /// Width at which text labels wrap and the failure list is sized.
        /// </summary>
        protected const int TextW = 500;

        protected DialogBase(string title, string icon, Color iconColor)
        {
            // Layout stays suspended while the frame is built. The full layout pass runs in each
            // subclass's ResumeLayout(true) after its content is added.
            SuspendLayout();
            Ui.AutoScale(this);
            Text = AppInfo.Name + " - " + title;
            Icon = AppInfo.AppIcon; Font = Ui.Font;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // The window has no fixed size; it grows or shrinks to fit whatever the subclass adds.
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var root = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, Padding = new Padding(20, 18, 20, 14),
            };
            root.Controls.Add(Ui.RoundIcon(icon, iconColor, 34), 0, 0);

            Body = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, Margin = new Padding(0),
            };
            root.Controls.Add(Body, 1, 0);

            // Buttons flow right to left, so the first one added ends up at the far right. In
            // AgreeForm, Close is added first and sits rightmost, with Start to its left.
            Buttons = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill, Margin = new Padding(0, 14, 0, 0), WrapContents = false,
            };
            root.Controls.Add(Buttons, 0, 1);
            root.SetColumnSpan(Buttons, 2);

            Controls.Add(root);
            ResumeLayout(false);
        }

        /// <summary>
        /// A maximum width with zero height lets the label wrap onto as many lines as it needs. A
        /// null font falls back to the form's font, and bottom sets the gap before the next row.
        /// </summary>
        protected Label AddText(string t, Font f = null, Color? c = null, int bottom = 6)
        {
            var l = new Label
            {
                Text = t, AutoSize = true, MaximumSize = new Size(TextW, 0),
                Margin = new Padding(0, 0, 0, bottom), Font = f ?? Font,
            };
            if (c.HasValue) l.ForeColor = c.Value;
            Body.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// accent selects a RoundButton in the accent look with bold text; otherwise a standard
        /// system button is used. All buttons are 32 pixels high, with an 8-pixel gap to their
        /// left.
        /// </summary>
        protected Button AddButton(string t, int w, bool accent, Action click)
        {
            Button b;
            if (accent) { var rb = new RoundButton { Look = ButtonLook.Accent, Font = Ui.Bold }; b = rb; }
            else { b = new Button { UseVisualStyleBackColor = true }; }
            b.Text = t;
            b.Size = new Size(w, 32);
            b.Margin = new Padding(8, 0, 0, 0);
            b.Click += (s, e) => click();
            Buttons.Controls.Add(b);
            return b;
        }
    }

    /// <summary>처음 사용 안내 — 아래를 읽어 주세요 + 저작권/동의 안내 4개 + (전체 보기에서는) 동의 체크 + 시작/닫기.</summary>
    class AgreeForm : DialogBase
    {
        /// <summary>
        /// Stays null unless the form was built with needAgree.
        /// </summary>
        public CheckBox Agree;

        public AgreeForm(bool needAgree) : base("처음 사용 안내", "!", AppInfo.Accent)
        {
            SuspendLayout();
            AddText("사용하기 전에 꼭 읽어 주세요", Ui.MidBold, null, 10);
            AddText("1. " + AppInfo.TermsCopyright, null, null, 6);
            AddText("2. " + AppInfo.TermsPersonal, null, null, 6);
            AddText("3. " + AppInfo.TermsSite, null, null, 6);
            Body.Controls.Add(Ui.NoteBox(
                "4. " + AppInfo.TermsResponsibility, AppInfo.TermsNoLiability, 470));
            // In agreement mode, Start stays disabled until the box is ticked and is disabled
            // again if it is unticked. Start returns OK and Close returns Cancel.
            if (needAgree)
            {
                Agree = new CheckBox
                {
                    Text = "위 내용을 이해했고 동의합니다",
                    AutoSize = true, Margin = new Padding(0, 14, 0, 0),
                };
                Body.Controls.Add(Agree);
                AddButton("닫기", 92, false, () => { DialogResult = DialogResult.Cancel; Close(); });
                var start = AddButton("시작", 92, true, () => { DialogResult = DialogResult.OK; Close(); });
                start.Enabled = false;
                Agree.CheckedChanged += (s, e) => start.Enabled = Agree.Checked;
            }
            else
            {
                // Read-only mode has just a Close button, wired to Esc through CancelButton.
                var close = AddButton("닫기", 92, false, () => Close());
                CancelButton = close;
            }
            var hint = new Label
            {
                Text = "이 안내는 [사용법] 맨 위, 메인 창 위쪽 [자세히]와 아래 ⓘ에서 다시 볼 수 있습니다",
                AutoSize = true, ForeColor = AppInfo.Dim, Font = Ui.Small,
                Margin = new Padding(0, 8, 0, 0),
            };
            Body.Controls.Add(hint);
            // Runs the layout that was suspended, now with the content in place.
            ResumeLayout(true);
            Shot.Attach(this, new Size(560, 360));
        }
    }

    /// <summary>저장 전에 한 번 확인 — "사진 N개 (약 용량) 저장할까요?" + 저장 위치 + 파일 이름 + 취소/확인하고 저장.</summary>
    class ConfirmForm : DialogBase
    {
        public ConfirmForm(int count, long bytes, string dir, string firstName, string lastName) :
            base("저장 확인", "!", AppInfo.Accent)
        {
            SuspendLayout();
            AddText($"사진 {count}개(약 {Ui.SizeText(bytes)})를 저장할까요?", Ui.MidBold, null, 8);
            AddText("저장 위치: " + dir, Ui.Font, AppInfo.Dim, 2);
            // A range is shown only for more than one file. With count 1, only firstName appears.
            AddText("파일 이름: " + firstName + (count > 1 ? " ~ " + lastName : ""), Ui.Font, AppInfo.Dim, 2);
            Body.Controls.Add(Ui.NoteBox("다운로드와 사용에 따른 모든 책임은 사용자에게 있습니다.",
                "^" + AppInfo.TermsCopyright, 470));
            var cancel = AddButton("취소", 92, false, () => { DialogResult = DialogResult.Cancel; Close(); });
            AddButton("확인하고 저장", 150, true, () => { DialogResult = DialogResult.OK; Close(); });
            // Esc acts like the Cancel button.
            CancelButton = cancel;
            ResumeLayout(true);
            Shot.Attach(this, new Size(560, 280));
        }
    }

    /// <summary>저장이 끝나고 나오는 창 — "N개 저장 · 실패 M개", 경로, "용량 · 시간", 실패 목록, 닫기/폴더 열기/실패 다시 받기.</summary>
    class DoneForm : DialogBase
    {
        /// <summary>
        /// Picked starts as Close, so closing with the title-bar X or Esc counts as Close.
        /// </summary>
        public enum Choice { Close, OpenFolder, Retry }
        public Choice Picked = Choice.Close;

        /// <summary>
        /// Shows a check mark in Ok green when anything was saved, otherwise "!" in Bad red.
        /// </summary>
        public DoneForm(Saver.Result r, int total) :
            base("저장 완료", r.Saved.Count > 0 ? "✓" : "!", r.Saved.Count > 0 ? AppInfo.Ok : AppInfo.Bad)
        {
            SuspendLayout();
            // With no failures, only the saved count is shown. Otherwise it shows a
            // total-saved-failed line, for example 12 total, 10 saved, 2 failed.
            AddText(r.Failed.Count == 0 ? $"{r.Saved.Count}개 저장"
                : $"{total}개 중 {r.Saved.Count}개 저장 · {r.Failed.Count}개 실패", Ui.MidBold, null, 8);
            AddText(r.Dir, Ui.Font, AppInfo.Dim, 2);
            // The note about the source record is added only when the result carries a SourcePath.
            string speed = $"{Ui.SizeText(r.TotalBytes)} · {r.Seconds:0.0}초" +
                (r.SourcePath != null ? " · 출처 기록 _출처.txt 저장" : "");
            AddText(speed, Ui.Font, AppInfo.Dim, 4);
            if (r.NotConverted > 0)
                AddText($"이 PC에 WEBP 변환 기능이 없어 {r.NotConverted}개는 WEBP 그대로 저장했습니다.",
                    Ui.Font, AppInfo.Accent, 4);

            if (r.Failed.Count > 0)
            {
                // Height grows by 18 per failure from a base of 26, capped at 110. Two failures
                // give 62; five would give 116, which is capped at 110 and scrolls. Each line
                // shows the name from Names.OrigBase for the item's Url, or a fallback word, then
                // the failure text.
                var box = new TextBox
                {
                    Multiline = true, ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    BackColor = Color.FromArgb(250, 250, 250),
                    Width = TextW, Height = Math.Min(110, 26 + r.Failed.Count * 18),
                    Margin = new Padding(0, 6, 0, 0), TabStop = false,
                    Text = $"실패 {r.Failed.Count}개" + Environment.NewLine +
                        string.Join(Environment.NewLine, r.Failed.Select(f =>
                            (Names.OrigBase(f.Item1.Url) ?? "그림") + " — " + f.Item2)),
                };
                Body.Controls.Add(box);
            }

            // With the right-to-left row, Close sits rightmost, Retry is next if there are
            // failures, and Open folder is leftmost. Open folder exists only when something was
            // saved, and it takes focus when present; otherwise Close does.
            var close = AddButton("닫기", 80, false, () => { Picked = Choice.Close; Close(); });
            if (r.Failed.Count > 0)
                AddButton("실패 다시 받기", 120, false, () => { Picked = Choice.Retry; Close(); });
            Button open = null;
            if (r.Saved.Count > 0)
                open = AddButton("폴더 열기", 100, true, () => { Picked = Choice.OpenFolder; Close(); });
            CancelButton = close;
            ActiveControl = open ?? close;
            ResumeLayout(true);
            Shot.Attach(this, new Size(560, 260));
        }
    }

    /// <summary>큰 미리 보기 — 그림 크게 + 전 조건 표시 + 이전/다음 넘기기 + 저장할 그림 체크.</summary>
    class PreviewForm : Form
    {
        /// <summary>
        /// The caller's list itself. Check changes made here update the caller's items directly.
        /// </summary>
        readonly List<Item> list;
        int index;
        readonly PictureBox pic;
        readonly CheckBox chk;
        readonly Label info, src;
        /// <summary>
        /// Called after each check change the user makes, so the owner can update its counts.
        /// </summary>
        readonly Action changed;
        /// <summary>
        /// True while Show sets the checkbox, so that programmatic change is not written back and
        /// does not fire changed.
        /// </summary>
        bool setting;

        public PreviewForm(List<Item> list, int index, Action changed)
        {
            this.list = list; this.index = index; this.changed = changed;
            SuspendLayout();
            Ui.AutoScale(this);
            Icon = AppInfo.AppIcon; Font = Ui.Font;
            BackColor = AppInfo.Back;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = MinimizeBox = false;
            KeyPreview = true;
            ClientSize = new Size(820, 600);
            MinimumSize = new Size(480, 360);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0),
            };
            // The picture row takes all remaining height, and the bottom bar is as tall as its
            // contents.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            pic = new PictureBox
            {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(34, 34, 34),
                SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0),
            };
            root.Controls.Add(pic, 0, 0);

            var bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 6,
                Padding = new Padding(12, 8, 12, 8),
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // This stretching column holds the info label and pushes the three buttons to the
            // right edge.
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 3; i++) bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            chk = new CheckBox
            {
                Text = "저장할 그림", AutoSize = true,
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 16, 0),
            };
            info = new Label
            {
                AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 4, 0, 0),
            };
            var prev = new Button { Text = "◀ 이전", Size = new Size(84, 30), UseVisualStyleBackColor = true, Margin = new Padding(6, 0, 0, 0) };
            var next = new Button { Text = "다음 ▶", Size = new Size(84, 30), UseVisualStyleBackColor = true, Margin = new Padding(6, 0, 0, 0) };
            var close = new Button { Text = "닫기", Size = new Size(84, 30), UseVisualStyleBackColor = true, Margin = new Padding(6, 0, 0, 0) };
            src = new Label
            {
                AutoSize = true, ForeColor = AppInfo.Dim,
                Margin = new Padding(0, 6, 0, 0), MaximumSize = new Size(780, 0),
            };
            var keys = new Label
            {
                Text = "← → 넘기기 · Space 체크 · Esc 닫기", AutoSize = true,
                ForeColor = AppInfo.Dim, Margin = new Padding(0, 2, 0, 0),
            };
            bottom.Controls.Add(chk, 0, 0);
            bottom.Controls.Add(info, 1, 0);
            bottom.Controls.Add(prev, 2, 0);
            bottom.Controls.Add(next, 3, 0);
            bottom.Controls.Add(close, 4, 0);
            bottom.Controls.Add(src, 0, 1);
            // The source line and the key hint each span five columns on their own rows below the
            // controls.
            bottom.SetColumnSpan(src, 5);
            bottom.Controls.Add(keys, 0, 2);
            bottom.SetColumnSpan(keys, 5);
            root.Controls.Add(bottom, 0, 1);
            Controls.Add(root);

            prev.Click += (s, e) => Go(-1);
            next.Click += (s, e) => Go(1);
            close.Click += (s, e) => Close();
            // this.index is the field that Show keeps current, not the constructor's starting
            // index.
            chk.CheckedChanged += (s, e) =>
            {
                if (setting) return;
                list[this.index].Checked = chk.Checked;
                changed?.Invoke();
            };
            CancelButton = close;
            ResumeLayout(true);
            // The list must not be empty and index must be in range here, because Show indexes the
            // list directly; only Go checks for an empty list.
            Show(this.index);
            Shot.Attach(this, new Size(820, 600));
        }

        /// <summary>
        /// Arrow keys and Space are handled before the focused control sees them. Arrows page even
        /// when a button has focus, and Space toggles the check instead of clicking a focused
        /// button.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message m, Keys k)
        {
            if (k == Keys.Left) { Go(-1); return true; }
            if (k == Keys.Right) { Go(1); return true; }
            if (k == Keys.Space) { chk.Checked = !chk.Checked; return true; }
            return base.ProcessCmdKey(ref m, k);
        }

        void Go(int d)
        {
            if (list.Count == 0) return;
            // Wraps around at both ends. With 5 items, +1 from index 4 gives 0, and -1 from index
            // 0 gives (0-1+5)%5=4.
            Show((index + d + list.Count) % list.Count);
        }

        void Show(int i)
        {
            index = i;
            var it = list[i];
            Text = $"큰 미리 보기 - {i + 1} / {list.Count}";
            setting = true; chk.Checked = it.Checked; setting = false;
            // For example "800×600 · JPG · size", or an unknown-size note when SizeKnown is false.
            // A null Fmt shows "?".
            info.Text = (it.SizeKnown ? $"{it.W}×{it.H}" : "크기 모름") + " · " +
                        (it.Fmt ?? "?").ToUpperInvariant() + " · " + Ui.SizeText(it.Bytes);
            // Embedded data: addresses show a note instead of a host, and items whose Kind is
            // "link" get an extra note.
            src.Text = "원래 주소: " + (it.Url.StartsWith("data:") ? "(페이지 안에 들어 있던 그림)" : Shot.Host(it.Url)) +
                       (it.Kind == "link" ? " · 그림 링크를 따라가 받은 큰 그림" : "");

            // The old image is detached before it is disposed, so the PictureBox never holds a
            // disposed image.
            var old = pic.Image;
            pic.Image = null; old?.Dispose();
            try
            {
                // Items without a cache file and SVG items are not decoded. A decode error leaves
                // the image null, which leads to the placeholder below.
                if (it.Cache != null && it.Fmt != "svg")
                    pic.Image = Img.Decode(File.ReadAllBytes(it.Cache), out _, out _);
            }
            catch { }
            if (pic.Image == null)
            {
                // 못 읽는 그림(SVG 등)은 형식 이름만 적은 자리 그림을 보여 준다
                var bmp = new Bitmap(400, 260);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(60, 60, 60));
                    TextRenderer.DrawText(g, (it.Fmt ?? "?").ToUpperInvariant() + " (미리 보기 없음)",
                        Ui.Mid, new Rectangle(0, 0, 400, 260), Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                pic.Image = bmp;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposes the last image shown; earlier ones were already disposed in Show.
            pic.Image?.Dispose();
            base.OnFormClosed(e);
        }
    }
}
