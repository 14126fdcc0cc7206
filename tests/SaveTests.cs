/*
 * Checks how picked pictures are named and saved, through Saver and Names. The naming checks call
 * BaseName under each name rule with an item's index and the total count, then check the
 * Windows-safe cleanup and the step that turns typed text into a web address. The save check
 * builds finished downloads as files in a temporary cache folder. It runs Save into a folder that
 * already holds a clashing name, then checks the written files, the progress calls, the totals and
 * the source list on disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WebImage.Tests
{
    /// <summary>File names and saving the picked pictures.</summary>
    public class SaveTests
    {
        /// <summary>
        /// Base64 webp data that the save test caches as w.webp and expects Save to convert into
        /// w.jpg.
        /// </summary>
        internal const string Webp5x3 = "UklGRh4AAABXRUJQVlA4TBEAAAAvBIAAAAdQvCoUuf+BiOh/AAA=";

        [Fact]
        public void EachNameRuleNamesTheFile()
        {
            var it = new Item { Url = "https://h.example/p/photo%20one.jpg?size=big", Fmt = "jpg" };
            var data = new Item { Url = "data:image/png;base64,AAAA", Fmt = "png" };
            var cfg = new Config { NameRule = "orig" };
            // The orig rule takes the last path segment, percent-decoded and without its extension
            // or query, so "photo%20one.jpg?size=big" gives "photo one".
            Assert.Equal("photo one", Saver.BaseName(it, 2, 9, cfg, "T"));
            // A data: URL has no file name, so orig falls back to the title plus the index, padded
            // to three digits for a count of 9.
            Assert.Equal("T_002", Saver.BaseName(data, 2, 9, cfg, "T"));
            cfg.NameRule = "title";
            // The padding widens with the count: 1500 items need four digits, so index 12 becomes
            // "0012".
            Assert.Equal("T_0012", Saver.BaseName(it, 12, 1500, cfg, "T"));
            cfg.NameRule = "custom"; cfg.CustomName = "제주:도";
            // Custom names get the same cleanup as other names, so ':' becomes '_' and Korean
            // letters are kept.
            Assert.Equal("제주_도_003", Saver.BaseName(it, 3, 3, cfg, "T"));
            cfg.CustomName = " . ";
            // A custom name of only spaces and dots cleans to nothing, so the title is used
            // instead.
            Assert.Equal("T_003", Saver.BaseName(it, 3, 3, cfg, "T"));
        }

        [Fact]
        public void NamesAreMadeSafeForWindows()
        {
            // Each of \ / : * ? " < > | and the tab becomes '_', the leading space is trimmed and
            // the trailing dots are dropped.
            Assert.Equal("a_b_c_d_e_f_g_h_i_j_", Names.Safe(" a\\b/c:d*e?f\"g<h>i|j\t..", "x"));
            Assert.Equal("x", Names.Safe(" .. ", "x"));
            // A URL that ends in '/' has no file name to take.
            Assert.Null(Names.OrigBase("https://h.example/dir/"));
            // Decoding %7C gives '|', which the cleanup then turns into '_'.
            Assert.Equal("a_b", Names.OrigBase("https://h.example/a%7Cb.png"));
            // An empty title falls back to the page's host.
            Assert.Equal("h.example", Saver.TitleBase("", "https://h.example/page"));
            // Long titles are cut to 50 characters.
            Assert.Equal(50, Saver.TitleBase(new string('가', 80), "https://h.example/").Length);
        }

        [Fact]
        public void AsUrlFindsTheWebAddress()
        {
            Assert.Equal("https://a.example/x", Names.AsUrl("  https://a.example/x\n"));
            Assert.Equal("HTTP://a.example", Names.AsUrl("HTTP://a.example"));
            Assert.Equal("https://example.com/a", Names.AsUrl("example.com/a"));
            Assert.Equal("https://127.0.0.1:8080/p", Names.AsUrl("127.0.0.1:8080/p"));
            // Empty or null text, spaces, other schemes, a single word without a dot and a scheme
            // with no host all give null.
            foreach (string bad in new[] { "", null, "a b.example", "ftp://a.example", "hello", "mailto:a@b.example", "https://" })
                Assert.Null(Names.AsUrl(bad));
        }

        /// <summary>
        /// Writes the bytes into the cache folder and returns an Item shaped like a finished
        /// download: marked downloaded, pointing at that file, with Bytes set to the length.
        /// </summary>
        static Item Cached(string dir, string name, byte[] bytes, string fmt, string url)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            return new Item { Url = url, Fmt = fmt, Cache = path, Downloaded = true, Bytes = bytes.Length };
        }

        [Fact]
        public void SaveNumbersCollisionsConvertsWebpAndWritesTheSource()
        {
            string cache = Served.TempDir(), dir = Path.Combine(Served.TempDir(), "out");
            byte[] png = Served.Picture(4, 4, Color.Red, ImageFormat.Png);
            var sel = new List<Item>
            {
                Cached(cache, "1.png", png, "png", "https://h.example/photo.png"),
                Cached(cache, "2.png", png, "png", "https://h.example/other/photo.png"),
                new Item { Url = "https://h.example/gone.png", Fmt = "png", Error = "HTTP 404" },
                Cached(cache, "3.webp", Convert.FromBase64String(Webp5x3), "webp", "https://h.example/w.webp"),
                Cached(cache, "4.webp", new byte[] { 82, 73, 70, 70, 0, 0, 0, 0, 87, 69, 66, 80, 1, 2, 3 }, "webp", "https://h.example/broken.webp"),
            };
            Directory.CreateDirectory(dir);
            // A photo.png already in the output folder pushes the first picture to "photo
            // (2).png", and the second picture, with the same base name, to "photo (3).png".
            File.WriteAllText(Path.Combine(dir, "photo.png"), "already here");
            var cfg = new Config { NameRule = "orig", WebpToJpg = true, SourceTxt = true };
            // Collects every value Save reports through its progress callback.
            var seen = new List<int>();

            var r = Saver.Save(sel, dir, cfg, "제목", "https://h.example/page", seen.Add, CancellationToken.None);

            // The failed item is absent from Saved, and the webp that cannot be converted keeps
            // its webp name.
            Assert.Equal(new[] { "photo (2).png", "photo (3).png", "w.jpg", "broken.webp" }, r.Saved.Select(s => Path.GetFileName(s.Item2)));
            Assert.Equal("jpg", Img.Sniff(File.ReadAllBytes(Path.Combine(dir, "w.jpg"))));
            Assert.Equal(1, r.NotConverted);
            Assert.Equal(("https://h.example/gone.png", "HTTP 404"), (r.Failed.Single().Item1.Url, r.Failed.Single().Item2));
            // Progress is reported once per selected item, the failed one included, counting 1 to
            // 5.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, seen);
            Assert.Equal(r.Saved.Sum(s => s.Item3), r.TotalBytes);
            string src = File.ReadAllText(r.SourcePath);
            Assert.Equal(Path.Combine(dir, "_출처.txt"), r.SourcePath);
            Assert.Contains("제목", src);
            Assert.Contains("https://h.example/page", src);
            // Each source line holds the saved file name, a tab and the picture's URL.
            Assert.Contains("photo (3).png\thttps://h.example/other/photo.png", src);
        }
    }
}
