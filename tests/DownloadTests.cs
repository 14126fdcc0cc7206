/*
 * Tests for format sniffing, WebP decoding, host keys and one full Downloader run; each builds its
 * input as in-memory bytes or on a local Served instance and checks the outcome with xUnit
 * asserts. The download test blocks on RunAsync with Wait, then reads back every Item it filled
 * and the request headers that Served recorded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace WebImage.Tests
{
    /// <summary>Telling picture formats apart, decoding them, and downloading the found pictures.</summary>
    public class DownloadTests
    {
        [Fact]
        public void SniffTellsEachFormatFromItsContent()
        {
            Assert.Equal("jpg", Img.Sniff(Served.Picture(2, 2, Color.Red, ImageFormat.Jpeg)));
            Assert.Equal("png", Img.Sniff(Served.Picture(2, 2, Color.Red, ImageFormat.Png)));
            Assert.Equal("gif", Img.Sniff(Served.Picture(2, 2, Color.Red, ImageFormat.Gif)));
            Assert.Equal("bmp", Img.Sniff(Served.Picture(2, 2, Color.Red, ImageFormat.Bmp)));
            Assert.Equal("webp", Img.Sniff(Convert.FromBase64String(SaveTests.Webp5x3)));
            // The SVG text starts with a byte order mark and an XML declaration, so sniffing has
            // to look past both before it reaches the svg tag.
            Assert.Equal("svg", Img.Sniff(Encoding.UTF8.GetBytes("\uFEFF<?xml version=\"1.0\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\"/>")));
            // Markup that is not SVG is expected to give null rather than a format name.
            Assert.Null(Img.Sniff(Encoding.UTF8.GetBytes("<html><body>not found</body></html>")));
            // Two bytes are too short to name any format, so a cut-off header gives null.
            Assert.Null(Img.Sniff(new byte[] { 0xFF, 0xD8 }));
        }

        [Fact]
        public void WebpDecodesToItsTrueSize()
        {
            // Both the out width and height and the decoded bitmap must report the same 5×3 size.
            using (var bmp = Img.Decode(Convert.FromBase64String(SaveTests.Webp5x3), out int w, out int h))
                Assert.Equal((5, 3, 5, 3), (w, h, bmp.Width, bmp.Height));
        }

        [Fact]
        public void DownloaderFillsItemsAndSendsPageHeaders()
        {
            using (var s = new Served())
            {
                // The same bytes are served at two paths, so the hash test below compares
                // identical content fetched from different URLs.
                byte[] png = Served.Picture(500, 300, Color.Teal, ImageFormat.Png);
                s.Add("/a.png", "image/png", png);
                s.Add("/same.png", "image/png", png);
                // This path serves HTML, and its item below already claims Fmt "jpg". The download
                // must fail yet leave that Fmt untouched.
                s.Add("/page.jpg", "<html>not a picture</html>");
                // A data URL carries its own 30×20 picture and needs no request to the server.
                string data = "data:image/png;base64," + Convert.ToBase64String(Served.Picture(30, 20, Color.Red, ImageFormat.Png));
                var items = new List<Item>
                {
                    new Item { Url = s.Root + "a.png", Order = 1 }, new Item { Url = s.Root + "same.png", Order = 2 },
                    new Item { Url = s.Root + "missing.png", Order = 3 }, new Item { Url = data, Order = 4 },
                    new Item { Url = s.Root + "page.jpg", Fmt = "jpg", Order = 5 },
                };
                // The cookie entry is keyed by HostKey of the server root, the same key form that
                // the last test pins down.
                var cookies = new Dictionary<string, string> { [Downloader.HostKey(s.Root)] = "sid=7; b=2" };
                var done = new List<int>();
                new Downloader(Served.TempDir(), s.Root + "page", "TestAgent/1", cookies)
                    .RunAsync(items, n => { lock (done) done.Add(n); }, CancellationToken.None).Wait();

                Assert.Equal(5, done.Count);
                Assert.Equal((true, 500, 300, "png", (long)png.Length), (items[0].Downloaded, items[0].W, items[0].H, items[0].Fmt, items[0].Bytes));
                Assert.Equal(items[0].Hash, items[1].Hash);
                // The 500×300 picture is expected to get a shrunk thumbnail that stays at least
                // 352×236.
                Assert.True(items[0].Thumb.Width >= 352 && items[0].Thumb.Height >= 236 && items[0].Thumb.Width < 500);
                // A missing path fails with the error text "HTTP 404", not with an exception.
                Assert.Equal((false, "HTTP 404"), (items[2].Downloaded, items[2].Error));
                Assert.Equal((true, 30, 20), (items[3].Downloaded, items[3].W, items[3].H));
                Assert.NotEqual(items[0].Hash, items[3].Hash);
                Assert.Equal((false, "jpg"), (items[4].Downloaded, items[4].Fmt));
                Assert.NotNull(items[4].Error);
                var h = s.Seen["/a.png"];
                // Served keeps the headers of each request by path. These must carry the cookie
                // for this host, the page URL as Referer and the given agent.
                Assert.Equal(("sid=7; b=2", s.Root + "page", "TestAgent/1"), (h["Cookie"], h["Referer"], h["User-Agent"]));
            }
        }

        [Fact]
        public void HostKeyIsSchemeHostAndPort()
        {
            // The key keeps the scheme, host and an explicit port, and drops the path and query.
            Assert.Equal("http://a.example:8080", Downloader.HostKey("http://a.example:8080/x/y.png?q=1"));
            // No port appears when the URL gives none.
            Assert.Equal("https://a.example", Downloader.HostKey("https://a.example/y.png"));
            Assert.False(Downloader.HostKey("data:image/png;base64,AAAA").StartsWith("http"));
        }
    }
}
