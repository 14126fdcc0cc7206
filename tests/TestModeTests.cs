/*
 * Runs the built WebImage.exe under mono in test mode against a Served page. Environment variables
 * place its data folder and save folder inside a temporary folder and set IZ_NO_OPEN. Results come
 * from the tab-separated log it writes, whose PAGE, ITEM, SAVED and LOADERR lines are checked by
 * field position.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace WebImage.Tests
{
    /// <summary>The built program in test mode: load a served page, download its pictures and save them.</summary>
    public class TestModeTests
    {
        /// <summary>
        /// Each run gets a fresh temporary folder, so data, cache and pictures never carry over
        /// between tests.
        /// </summary>
        static (int, string[]) Run(string url, params string[] more) => RunIn(Served.TempDir(), url, more);

        static (int, string[]) RunIn(string dir, string url, params string[] more)
        {
            string log = Path.Combine(dir, "log.txt");
            // The URL and extra arguments are joined without quoting, so callers quote paths
            // themselves, as with --save.
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "WebImage.exe")}\" --test {url} --log \"{log}\" " + string.Join(" ", more))
            { UseShellExecute = false };
            psi.EnvironmentVariables["IZ_DATA_DIR"] = Path.Combine(dir, "data");
            psi.EnvironmentVariables["IZ_SAVE_BASE"] = Path.Combine(dir, "pictures");
            psi.EnvironmentVariables["IZ_NO_OPEN"] = "1";
            using (var p = Process.Start(psi))
            {
                // Waits up to 180 seconds, so a hung program fails the test instead of blocking
                // the run.
                Assert.True(p.WaitForExit(180000), "the program did not end");
                // A missing log gives an empty array, so the later Single and Contains checks fail
                // as assertions.
                return (p.ExitCode, File.Exists(log) ? File.ReadAllLines(log) : new string[0]);
            }
        }

        [Fact]
        public void LoadsScrollsDownloadsAndSaves()
        {
            using (var s = new Served())
            {
                s.Add("/a.jpg", "image/jpeg", Served.Picture(300, 200, Color.Red, ImageFormat.Jpeg));
                s.Add("/b.png", "image/png", Served.Picture(260, 240, Color.Green, ImageFormat.Png));
                s.Add("/big.png", "image/png", Served.Picture(800, 600, Color.Blue, ImageFormat.Png));
                s.Add("/far.png", "image/png", Served.Picture(320, 330, Color.Gold, ImageFormat.Png));
                // At 16 by 16 the icon is expected to be marked "small" rather than shown.
                s.Add("/icon.png", "image/png", Served.Picture(16, 16, Color.Black, ImageFormat.Png));
                // big.png appears only as a link, and far.png is lazy-loaded below a 6000px
                // spacer, so reaching it needs the page scrolled.
                s.Add("/", "<html><head><title>Pictures</title></head><body>" +
                    "<img src='a.jpg'><img src='b.png'><img src='icon.png'><a href='big.png'>big one</a>" +
                    "<div style='height:6000px'></div><img src='far.png' loading='lazy'></body></html>");
                string save = Path.Combine(Served.TempDir(), "out");

                var (rc, log) = Run(s.Root, "--save", $"\"{save}\"");

                Assert.Equal(0, rc);
                var page = log.Single(l => l.StartsWith("PAGE\t")).Split('\t');
                // Fields 1 to 3 are the title, the five pictures found and the four kept once the
                // small icon is left out; field 5 is the page address.
                Assert.Equal(new[] { "Pictures", "5", "4" }, page.Skip(1).Take(3));
                Assert.Equal(s.Root, page[5]);
                var items = log.Where(l => l.StartsWith("ITEM\t")).Select(l => l.Split('\t')).ToDictionary(f => f[8].Substring(s.Root.Length));
                // Fields 2, 3, 4, 5 and 7 hold the kind, format, width, height and state.
                Assert.Equal(new[] { "img", "jpg", "300", "200", "shown" }, new[] { 2, 3, 4, 5, 7 }.Select(i => items["a.jpg"][i]));
                Assert.Equal(new[] { "link", "png", "800", "600", "shown" }, new[] { 2, 3, 4, 5, 7 }.Select(i => items["big.png"][i]));
                Assert.Equal(new[] { "img", "png", "320", "330", "shown" }, new[] { 2, 3, 4, 5, 7 }.Select(i => items["far.png"][i]));
                Assert.Equal("small", items["icon.png"][7]);
                var saved = log.Where(l => l.StartsWith("SAVED\t")).Select(l => l.Split('\t')).ToList();
                // The title rule names the saved files from the page title with a three-digit
                // index, in page order; field 3 holds the saved format.
                Assert.Equal(new[] { "Pictures_001.jpg", "Pictures_002.png", "Pictures_003.png", "Pictures_004.png" }, saved.Select(f => f[1]));
                Assert.Equal(new[] { "jpg", "png", "png", "png" }, saved.Select(f => f[3]));
                Assert.True(File.Exists(Path.Combine(save, "_출처.txt")));
            }
        }

        [Fact]
        public void APageThatAnswers404EndsWithLoadError()
        {
            using (var s = new Served())
            {
                // No answer is registered for this path, so Served replies 404.
                var (rc, log) = Run(s.Root + "missing.html");
                Assert.NotEqual(0, rc);
                Assert.Contains(log, l => l.StartsWith("LOADERR\t") && l.Contains("404"));
            }
        }

        [Fact]
        public void ACacheFolderThatCannotBeMadeFailsThePicturesItWasToHold()
        {
            using (var s = new Served())
            {
                s.Add("/a.png", "image/png", Served.Picture(300, 200, Color.Red, ImageFormat.Png));
                s.Add("/", "<html><body><img src='a.png'></body></html>");
                string dir = Served.TempDir();
                Directory.CreateDirectory(Path.Combine(dir, "data"));
                // A plain file named cache sits where the cache folder must go, so creating the
                // folder fails.
                File.WriteAllText(Path.Combine(dir, "data", "cache"), "a file where the cache folder goes");

                var (rc, log) = RunIn(dir, s.Root);

                Assert.NotEqual(0, rc);
                Assert.Contains(log, l => l.StartsWith("LOADERR\t"));
                var item = log.Single(l => l.StartsWith("ITEM\t")).Split('\t');
                Assert.Equal(s.Root + "a.png", item[8]);
                // Field 9 holds the item's error text, which must not be empty.
                Assert.NotEqual("", item[9]);
            }
        }
    }
}
