/*
 * Owner-drawn, scrollable grid of image tiles that the user toggles by clicking, plus an empty
 * state that lists recent addresses as clickable links. Every size is a base pixel value
 * multiplied by the factor from Ui.K, and it is recomputed on each call, so the layout follows the
 * control's width. Tile positions come from TileRect, which is shared by painting, hit testing and
 * partial invalidation, and they are offset by the scroll value that the VScrollBar and the mouse
 * wheel keep in sync. The recent-link rectangles are rebuilt on each empty-state paint and read by
 * the mouse handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WebImage
{
    internal class TileGrid : Control
    {
        /// <summary>
        /// Pixels scrolled from the top, and always kept equal to bar.Value.
        /// </summary>
        private int scroll = 0;
        private readonly VScrollBar bar = new VScrollBar();
        /// <summary>
        /// Rectangles of the recent addresses drawn in the last empty paint. Index i matches
        /// Recent[i].
        /// </summary>
        private readonly List<Rectangle> recentRects = new List<Rectangle>();
        private int hotRecent = -1;

        public event Action CheckChanged;
        public event Action<int> Open;
        public event Action<string> RecentClick;
        /// <summary>
        /// Replacing the list directly skips the scrollbar update. SetItems handles that.
        /// </summary>
        public List<Item> Items = new List<Item>();
        public List<string> Recent = new List<string>();
        public string EmptyText = "웹페이지 주소를 붙여 넣고 [불러오기]를 누르세요";
        public string EmptySub = "주소 칸이 비어 있으면 복사해 둔 주소로 바로 불러옵니다";

        public TileGrid()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            bar.Dock = DockStyle.Right;
            bar.Scroll += (s, e) => { scroll = bar.Value; Invalidate(); };
            Controls.Add(bar);
        }

        // 타일 크기도 배율에 따른다. Size에는 DPI가 곱해지지 않으므로 직접 곱한다.
        private float K { get { return Ui.K(this); } }
        private int TileW { get { return (int)(176 * K); } }
        private int ThumbH { get { return (int)(118 * K); } }
        private int TileH { get { return ThumbH + (int)(24 * K); } }
        private int Gap { get { return (int)(10 * K); } }
        /// <summary>
        /// For example, width 800, a 17 px bar and k = 1 give (800-17-10)/186 = 4 columns. There is
        /// always at least one column.
        /// </summary>
        private int Cols { get { return Math.Max(1, (Width - bar.Width - Gap) / (TileW + Gap)); } }
        // 남는 폭을 칸 사이에 나누어 준다.
        private int ExtraX { get { return Math.Max(0, (Width - bar.Width - Gap - Cols * (TileW + Gap)) / Cols); } }

        private Rectangle TileRect(int i)
        {
            int col = i % Cols, row = i / Cols;
            int w = TileW + ExtraX;
            // Each tile has a Gap before it. Rows are moved up by the scroll value, so they can
            // get negative Y values.
            return new Rectangle(Gap + col * (w + Gap), Gap + row * (TileH + Gap) - scroll, w, TileH);
        }

        public void SetItems(List<Item> items)
        {
            Items = items;
            UpdateBar();
            Invalidate();
        }

        /// <summary>
        /// The content height is the top gap plus each row's height and gap. When that fits, the
        /// bar is hidden and scrolling resets to 0.
        /// </summary>
        private void UpdateBar()
        {
            int rows = (Items.Count + Cols - 1) / Cols;
            int total = Gap + rows * (TileH + Gap);
            int viewH = Math.Max(1, Height);
            if (total <= viewH)
            {
                bar.Visible = false;
                scroll = 0;
                bar.Value = 0;
                return;
            }
            bar.Visible = true;
            bar.Minimum = 0;
            bar.LargeChange = viewH;
            bar.SmallChange = TileH / 2;
            // With Maximum set to total and LargeChange to the view height, the bar's largest
            // value is total - viewH + 1.
            bar.Maximum = total;
            scroll = Math.Min(scroll, total - viewH);
            bar.Value = Math.Max(0, scroll);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateBar(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (!bar.Visible) return;
            // One wheel notch (Delta 120) moves half a tile height. Downward motion makes Delta
            // negative and so increases scroll. The result is clamped to the bar's largest
            // reachable value.
            int ns = Math.Max(0, Math.Min(bar.Maximum - bar.LargeChange + 1, scroll - e.Delta * TileH / 240));
            scroll = ns;
            bar.Value = ns;
            Invalidate();
        }

        private int HitTest(Point p)
        {
            for (int i = 0; i < Items.Count; i++)
                if (TileRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Focus();
            // In the empty state, clicks only go to recent links, using the rectangles saved at
            // the last paint.
            if (Items.Count == 0)
            {
                for (int i = 0; i < recentRects.Count; i++)
                    if (recentRects[i].Contains(e.Location)) { if (RecentClick != null) RecentClick(Recent[i]); return; }
                return;
            }
            int h = HitTest(e.Location);
            if (h < 0 || e.Button != MouseButtons.Left) return;
            // A left click toggles one tile and repaints only that tile's rectangle.
            Items[h].Checked = !Items[h].Checked;
            Invalidate(TileRect(h));
            if (CheckChanged != null) CheckChanged();
        }

        /// <summary>
        /// The net effect is that the checked state is unchanged, CheckChanged fires a second time,
        /// and Open receives the tile index.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int h = HitTest(e.Location);
            if (h < 0 || e.Button != MouseButtons.Left) return;
            Items[h].Checked = !Items[h].Checked;   // 처음 click에서 이미 뒤집었으므로 원위치
            Invalidate(TileRect(h));
            if (CheckChanged != null) CheckChanged();
            if (Open != null) Open(h);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // With tiles present, only the cursor changes, and the recent highlight is not
            // updated.
            if (Items.Count > 0) { Cursor = HitTest(e.Location) >= 0 ? Cursors.Hand : Cursors.Default; return; }
            int hot = -1;
            for (int i = 0; i < recentRects.Count; i++)
                if (recentRects[i].Contains(e.Location)) hot = i;
            // A full repaint happens only when the highlighted link changes, so that its underline
            // is redrawn.
            if (hot != hotRecent) { hotRecent = hot; Invalidate(); }
            Cursor = hot >= 0 ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (Items.Count == 0) { PaintEmpty(g); return; }
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            for (int i = 0; i < Items.Count; i++)
            {
                Rectangle r = TileRect(i);
                // Tiles completely above or below the visible area are skipped.
                if (r.Bottom < 0 || r.Top > Height) continue;
                PaintTile(g, Items[i], r);
            }
        }

        private void PaintTile(Graphics g, Item it, Rectangle r)
        {
            float k = K;
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(250, 250, 250))) g.FillRectangle(bg, r);

            Rectangle thumb = new Rectangle(r.X + 1, r.Y + 1, r.Width - 2, ThumbH);
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(236, 236, 236))) g.FillRectangle(tb, thumb);

            if (it.Thumb != null)
            {
                // Cover (빈 곳을 남기지 않고 채우되, 넘치는 곳은 잘라낸다)
                double ratio = Math.Max(thumb.Width / (double)it.Thumb.Width, thumb.Height / (double)it.Thumb.Height);
                int sw = (int)(it.Thumb.Width * ratio), sh = (int)(it.Thumb.Height * ratio);
                // Saving and restoring the graphics state keeps the thumbnail clip from affecting
                // the label, box and text drawn afterward.
                GraphicsState st = g.Save();
                g.SetClip(thumb);
                g.DrawImage(it.Thumb, thumb.X + (thumb.Width - sw) / 2, thumb.Y + (thumb.Height - sh) / 2, sw, sh);
                g.Restore(st);
            }
            else
            {
                TextRenderer.DrawText(g, (it.Fmt ?? "?").ToUpperInvariant(), Ui.MidBold, thumb,
                    AppInfo.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            if (!it.Checked)
            {
                // A translucent white wash fades the thumbnails of tiles that are not checked.
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(150, 255, 255, 255))) g.FillRectangle(dim, thumb);
            }

            // 포맷 라벨 (우상단)
            string f = (it.Fmt ?? "?").ToUpperInvariant();
            Size fs = TextRenderer.MeasureText(f, Ui.Small);
            // The label is placed against the thumbnail's top-right corner, 8 px (times k) in,
            // with 4 px (times k) of horizontal padding.
            Rectangle fr = new Rectangle(thumb.Right - fs.Width - (int)(8 * k), thumb.Y + (int)(5 * k), fs.Width + (int)(4 * k), fs.Height);
            using (SolidBrush fb = new SolidBrush(Color.FromArgb(140, 0, 0, 0))) g.FillRectangle(fb, fr);
            TextRenderer.DrawText(g, f, Ui.Small, fr, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // 체크 박스
            int cb = (int)(17 * k);
            Rectangle box = new Rectangle(thumb.X + (int)(6 * k), thumb.Y + (int)(6 * k), cb, cb);
            using (SolidBrush boxFill = new SolidBrush(it.Checked ? AppInfo.Navy : Color.White)) g.FillRectangle(boxFill, box);
            using (Pen boxPen = new Pen(it.Checked ? Color.White : AppInfo.Dim, Math.Max(1f, k))) g.DrawRectangle(boxPen, box);
            if (it.Checked)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen tick = new Pen(Color.White, 2 * k))
                    g.DrawLines(tick, new[] { new PointF(box.X + cb * 0.22f, box.Y + cb * 0.52f),
                        new PointF(box.X + cb * 0.42f, box.Y + cb * 0.72f), new PointF(box.X + cb * 0.78f, box.Y + cb * 0.30f) });
                // Antialiasing is reset so that later rectangles on the same Graphics stay sharp.
                g.SmoothingMode = SmoothingMode.Default;
            }

            // 정보 줄
            Rectangle info = new Rectangle(r.X, thumb.Bottom, r.Width, r.Bottom - thumb.Bottom);
            string line = (it.SizeKnown ? it.W + "×" + it.H : "크기 모름") + " · " + Ui.SizeText(it.Bytes);
            TextRenderer.DrawText(g, line, Ui.Small, info, it.Checked ? Color.FromArgb(68, 68, 68) : AppInfo.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // 테두리
            using (Pen border = new Pen(it.Checked ? Color.FromArgb(210, 210, 210) : Color.FromArgb(230, 230, 230)))
                g.DrawRectangle(border, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        /// <summary>
        /// Text starts 22% down the control. Each line steps y by a height times k, and the recent
        /// rectangles are recorded as they are drawn for the click and hover code.
        /// </summary>
        private void PaintEmpty(Graphics g)
        {
            float k = K;
            recentRects.Clear();
            int y = (int)(Height * 0.22);
            int w = Width - bar.Width;   // 스크롤바 아래에 글이 걸리지 않게 현재 폭을 쓴다

            TextRenderer.DrawText(g, EmptyText, Ui.Mid, new Rectangle(0, y, w, (int)(28 * k)), Color.FromArgb(90, 90, 90), TextFormatFlags.HorizontalCenter);
            y += (int)(30 * k);
            TextRenderer.DrawText(g, EmptySub, Ui.Font, new Rectangle(0, y, w, (int)(22 * k)), AppInfo.Gray, TextFormatFlags.HorizontalCenter);
            y += (int)(40 * k);

            if (Recent.Count == 0) return;
            TextRenderer.DrawText(g, "최근 주소", Ui.Bold, new Rectangle(0, y, w, (int)(22 * k)), AppInfo.Dim, TextFormatFlags.HorizontalCenter);
            y += (int)(26 * k);
            // The list stops about 20 px (times k) above the bottom, so recentRects can hold fewer
            // entries than Recent. Indices still line up because both start at 0.
            for (int i = 0; i < Recent.Count && y < Height - 20 * k; i++)
            {
                Size sz = TextRenderer.MeasureText(Recent[i], Ui.Font);
                // Long addresses are limited to the width minus 40 px (times k), and the ellipsis
                // flag shortens their text.
                int rw = Math.Min(sz.Width, w - (int)(40 * k));
                Rectangle rr = new Rectangle((w - rw) / 2, y, rw, sz.Height + 2);
                recentRects.Add(rr);
                // The underlined font exists only for the hovered link and is disposed right after
                // drawing. A null resource in using is allowed.
                using (Font hot = i == hotRecent ? new Font(Ui.Font, FontStyle.Underline) : null)
                    TextRenderer.DrawText(g, Recent[i], hot ?? Ui.Font,
                        rr, AppInfo.Navy, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
                y += sz.Height + (int)(6 * k);
            }
        }
    }
}
