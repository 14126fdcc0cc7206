/*
 * Takes automated screenshots of WinForms windows, and does nothing unless the IZ_SHOT variable
 * names an output file. Attach scales a form at creation, lets its window grow beyond the usual
 * tracking limit, and sizes its client area to a design size once it is shown. After a delay it
 * saves a PNG to that path. Size details go to a side file named the path plus ".log.txt", and
 * errors go to the path plus ".err.txt". Host and ReadScale read further variables, and their
 * results apply even where no capture is taken.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WebImage
{
    // 화면 캡처 도우미 (IZ_SHOT 환경변수가 있을 때만 동작)
    internal static class Shot
    {
        public static readonly string File = Environment.GetEnvironmentVariable("IZ_SHOT");
        public static bool On { get { return !string.IsNullOrEmpty(File); } }

        public static string Host(string s)
        {
            string h = Environment.GetEnvironmentVariable("IZ_SHOW_HOST");
            if (!On || string.IsNullOrEmpty(h) || s == null) return s;
            return s.Replace("http://127.0.0.1:8765", h)
                     .Replace("127.0.0.1", new Uri(h).Host);
        }

        public static string Os { get { return Environment.GetEnvironmentVariable("IZ_SHOT_OS"); } }

        /// <summary>
        /// Any value outside 1 to 3, or one that does not parse, gives 1 rather than being clamped.
        /// "2.5" gives 2.5, while "4" and "abc" both give 1.
        /// </summary>
        public static float ReadScale()
        {
            float v;
            return float.TryParse(Environment.GetEnvironmentVariable("IZ_UI_SCALE"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)
                && v >= 1f && v <= 3f ? v : 1f;
        }

        /// <summary>
        /// Subclasses the form's window so that its size-limit query (the message whose LParam is a
        /// MINMAXINFO) reports a maximum tracking size of 6000 in both directions. This lets
        /// SetWindowPos make windows larger than the screen.
        /// </summary>
        private class BigWindow : NativeWindow
        {
            protected override void WndProc(ref Message m)
            {
                // The default handling runs first so that only the tracking maximum overrides what
                // Windows filled in.
                base.WndProc(ref m);
                if (m.Msg == 0x24)
                {
                    MINMAXINFO mm = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO));
                    mm.MaxTrackX = mm.MaxTrackY = 6000;
                    Marshal.StructureToPtr(mm, m.LParam, false);
                }
            }
        }

        public static void Attach(Form f, Size design, bool scale = true, bool auto = true)
        {
            if (!On) return;

            float k = Ui.K(f);
            // 배율은 생성 시점에 크기와 글씨에 같이 적용한다. 배치가 다 끝난 뒤에 적용하면
            // 한 크기로 마무리된 컨트롤 트리를 다시 늘리는 꼴이 되어 글씨와 배치가 일그러진다.
            if (scale && k != 1f) f.Scale(new SizeF(k, k));

            Action<IntPtr> hook = (handle) =>
            {
                BigWindow w = new BigWindow();
                w.AssignHandle(handle);
                // Each wrapper is kept in the static list for the life of the process, and nothing
                // in this class removes it.
                hooks.Add(w);
            };

            if (f.IsHandleCreated) hook(f.Handle);
            else f.HandleCreated += (s, e) => hook(f.Handle);

            f.Shown += async (s, e) =>
            {
                float now = Ui.K(f);
                // The frame padding is the outer size minus the client size, so the client area
                // becomes exactly the design size times the factor. For example, 800x600 at 1.5
                // with a 16x39 frame asks for 1216x939.
                Size pad = f.Size - f.ClientSize;
                f.StartPosition = FormStartPosition.Manual;
                int w = (int)(design.Width * now) + pad.Width;
                int h = (int)(design.Height * now) + pad.Height;
                SetWindowPos(f.Handle, IntPtr.Zero, 0, 0, w, h, 0x14);

                System.IO.File.WriteAllText(File + ".log.txt",
                    string.Format("k={0} design={1} want={2}x{3} got={4} client={5} track={6}",
                        now, design, w, h, f.Size, f.ClientSize, SystemInformation.MaxWindowTrackSize));

                // With auto off, the form is only sized and logged. A caller can then capture it
                // later with SaveNow.
                if (!auto) return;
                double delay;
                // The delay comes from IZ_SHOT_DELAY in seconds, and it is 4 when that variable is
                // missing or does not parse.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(
                    double.TryParse(Environment.GetEnvironmentVariable("IZ_SHOT_DELAY"),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out delay) ? delay : 4));
                try { Save(f); }
                catch (Exception ex) { System.IO.File.WriteAllText(File + ".err.txt", ex.ToString()); }
            };
        }

        /// <summary>
        /// This is async void, so callers cannot await it. Failures are written to the .err.txt
        /// file instead of being thrown.
        /// </summary>
        public static async void SaveNow(Form f, double delaySec = 1)
        {
            if (!On) return;
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(delaySec));
            try { Save(f); }
            catch (Exception ex) { System.IO.File.WriteAllText(File + ".err.txt", ex.ToString()); }
        }

        private static void Save(Form f)
        {
            RECT wrect, vis;
            GetWindowRect(f.Handle, out wrect);
            // The visible rectangle defaults to the full window rectangle when the DWM query
            // fails.
            vis = wrect;

            // PrintWindow는 DWM 그림자 영역을 검게 남긴다. 그래서 그림은 그림자가 포함된 최대 크기로 받고,
            // 저장은 보이는 테두리 영역만 잘라서 한다.
            RECT dw;
            if (DwmGetWindowAttribute(f.Handle, 9 /*EXTENDED_FRAME_BOUNDS*/, out dw, Marshal.SizeOf(typeof(RECT))) == 0)
                vis = dw;

            // Screen mode copies real screen pixels. So the form is raised, pending messages are
            // processed, and it waits 600 ms so that the window is painted and on top before the
            // copy.
            if (Environment.GetEnvironmentVariable("IZ_SHOT_SCREEN") == "1")
            {
                f.TopMost = true;
                f.Activate();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(600);
                using (Bitmap bmp = new Bitmap(vis.R - vis.L, vis.B - vis.T, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(vis.L, vis.T, 0, 0, bmp.Size);
                    bmp.Save(File, ImageFormat.Png);
                }
                return;
            }

            using (Bitmap bmp = new Bitmap(wrect.R - wrect.L, wrect.B - wrect.T, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    IntPtr hdc = g.GetHdc();
                    PrintWindow(f.Handle, hdc, 2);
                    g.ReleaseHdc(hdc);
                }

                // The crop offset is the visible bounds relative to the window rectangle. For
                // example, wrect.L 100 and vis.L 107 give a crop starting 7 px in.
                Rectangle crop = new Rectangle(vis.L - wrect.L, vis.T - wrect.T,
                    vis.R - vis.L, vis.B - vis.T);
                using (Bitmap shot = bmp.Clone(crop, PixelFormat.Format32bppArgb))
                    shot.Save(File, ImageFormat.Png);
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);

        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }
        [StructLayout(LayoutKind.Sequential)] private struct MINMAXINFO
        {
            public int ResX, ResY, MaxSizeX, MaxSizeY, MaxPosX, MaxPosY;
            public int MinTrackX, MinTrackY, MaxTrackX, MaxTrackY;
        }

        private static readonly System.Collections.Generic.List<NativeWindow> hooks = new System.Collections.Generic.List<NativeWindow>();
    }
}
