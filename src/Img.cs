using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WebImage
{
    /// <summary>그림 형식 알아보기와 읽기.</summary>
    static class Img
    {
        /// <summary>내용으로 본 형식 — jpg, png, gif, webp, bmp, svg. 그림이 아니면 null.</summary>
        public static string Sniff(byte[] d)
        {
            if (d == null || d.Length < 4) return null;
            bool At(int i, string s) => d.Length >= i + s.Length && Encoding.ASCII.GetString(d, i, s.Length) == s;
            if (d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return "jpg";
            if (d[0] == 0x89 && At(1, "PNG\r\n\x1a\n")) return "png";
            if (At(0, "GIF87a") || At(0, "GIF89a")) return "gif";
            if (At(0, "RIFF") && At(8, "WEBP")) return "webp";
            if (At(0, "BM") && d.Length >= 26) return "bmp";
            string head = Encoding.UTF8.GetString(d, 0, Math.Min(d.Length, 1024)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if ((head.StartsWith("<svg") || head.StartsWith("<?xml") || head.StartsWith("<!--")) && head.Contains("<svg")) return "svg";
            return null;
        }

        public static string Ext(string fmt) => fmt == null ? "" : "." + fmt;

        /// <summary>
        /// GDI+가 읽는 형식과 WEBP(libwebp)를 바이트와 떨어진 Bitmap으로 읽는다. 읽지 못하면(SVG,
        /// libwebp가 없는 PC의 WEBP, 깨진 파일) null.
        /// </summary>
        public static Bitmap Decode(byte[] data, out int w, out int h)
        {
            w = h = 0;
            try
            {
                string fmt = Sniff(data);
                if (fmt == "svg") return null;
                if (fmt == "webp") return DecodeWebp(data, out w, out h);
                using (var ms = new MemoryStream(data))
                using (var img = Image.FromStream(ms))
                {
                    w = img.Width; h = img.Height;
                    return new Bitmap(img);
                }
            }
            catch { w = h = 0; return null; }
        }

        static Bitmap DecodeWebp(byte[] data, out int w, out int h)
        {
            if (WebPGetInfo(data, (UIntPtr)data.Length, out w, out h) == 0) return null;
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            IntPtr ok = WebPDecodeBGRAInto(data, (UIntPtr)data.Length, bd.Scan0, (UIntPtr)(bd.Stride * h), bd.Stride);
            bmp.UnlockBits(bd);
            if (ok == IntPtr.Zero) { bmp.Dispose(); return null; }
            return bmp;
        }

        [DllImport("libwebp")]
        static extern int WebPGetInfo(byte[] data, UIntPtr size, out int w, out int h);
        [DllImport("libwebp")]
        static extern IntPtr WebPDecodeBGRAInto(byte[] data, UIntPtr size, IntPtr output, UIntPtr outSize, int stride);
    }
}
