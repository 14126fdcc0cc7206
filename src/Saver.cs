using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;

namespace WebImage
{
    /// <summary>고른 그림을 이름을 붙여 폴더에 저장한다.</summary>
    static class Saver
    {
        public class Result
        {
            public List<(Item, string, long)> Saved = new List<(Item, string, long)>();
            public List<(Item, string)> Failed = new List<(Item, string)>();
            public string Dir, SourcePath;
            public long TotalBytes;
            public double Seconds;
            public int NotConverted;
        }

        /// <summary>폴더·파일 이름에 쓰는 페이지 제목. 제목이 없으면 페이지의 호스트.</summary>
        public static string TitleBase(string title, string pageUrl)
        {
            string host = Uri.TryCreate(pageUrl, UriKind.Absolute, out var u) ? u.Host : "";
            string t = Names.Safe(title, Names.Safe(host, "웹페이지"));
            return t.Length > 50 ? Names.Safe(t.Substring(0, 50), "웹페이지") : t;
        }

        public static string OutFmt(Item it, Config cfg) => cfg.WebpToJpg && it.Fmt == "webp" ? "jpg" : it.Fmt;

        public static string BaseName(Item it, int n, int count, Config cfg, string baseTitle)
        {
            if (cfg.NameRule == "orig") return Names.OrigBase(it.Url) ?? baseTitle + "_" + Names.Num(n, count);
            if (cfg.NameRule == "custom") return Names.Safe(cfg.CustomName, baseTitle) + "_" + Names.Num(n, count);
            return baseTitle + "_" + Names.Num(n, count);
        }

        public static Result Save(List<Item> sel, string dir, Config cfg, string title, string pageUrl,
                                  Action<int> progress, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            var r = new Result { Dir = dir };
            Directory.CreateDirectory(dir);
            string baseTitle = TitleBase(title, pageUrl);
            for (int i = 0; i < sel.Count && !ct.IsCancellationRequested; i++)
            {
                var it = sel[i];
                try
                {
                    if (it.Cache == null || !File.Exists(it.Cache))
                        r.Failed.Add((it, it.Error ?? "받은 파일이 없음"));
                    else
                    {
                        byte[] data = File.ReadAllBytes(it.Cache);
                        string fmt = OutFmt(it, cfg);
                        if (fmt != it.Fmt)
                        {
                            byte[] jpg = ToJpg(data);
                            if (jpg != null) data = jpg;
                            else { fmt = it.Fmt; r.NotConverted++; }
                        }
                        string name = BaseName(it, i + 1, sel.Count, cfg, baseTitle), ext = Img.Ext(fmt);
                        string path = Path.Combine(dir, name + ext);
                        for (int k = 2; File.Exists(path); k++) path = Path.Combine(dir, $"{name} ({k}){ext}");
                        File.WriteAllBytes(path, data);
                        r.Saved.Add((it, path, data.Length));
                        r.TotalBytes += data.Length;
                    }
                }
                catch (Exception ex) { r.Failed.Add((it, ex.Message)); }
                progress?.Invoke(i + 1);
            }
            if (cfg.SourceTxt && r.Saved.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine("페이지 제목: " + title).AppendLine("페이지 주소: " + pageUrl)
                  .AppendLine("저장한 때: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")).AppendLine();
                foreach (var (it, path, _) in r.Saved)
                    sb.AppendLine(Path.GetFileName(path) + "\t" + (it.Url.StartsWith("data:") ? "(페이지 안에 들어 있던 그림)" : it.Url));
                r.SourcePath = Path.Combine(dir, "_출처.txt");
                File.AppendAllText(r.SourcePath, sb.ToString(), new UTF8Encoding(true));
            }
            r.Seconds = sw.Elapsed.TotalSeconds;
            return r;
        }

        /// <summary>흰 바탕에 옮겨 JPG로. 읽지 못하면 null.</summary>
        static byte[] ToJpg(byte[] data)
        {
            using (var img = Img.Decode(data, out int w, out int h))
            {
                if (img == null) return null;
                using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                using (var ms = new MemoryStream())
                {
                    using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.DrawImage(img, 0, 0, w, h); }
                    bmp.Save(ms, ImageFormat.Jpeg);
                    return ms.ToArray();
                }
            }
        }
    }
}
