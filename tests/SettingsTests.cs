/*
 * Checks that settings.ini and recent.txt are written, read back and parsed. The constructor
 * points IZ_DATA_DIR at a fresh temporary folder. xUnit builds a new instance for every test, so
 * each test reads and writes only its own files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WebImage.Tests
{
    /// <summary>settings.ini and recent.txt, in a data folder of the test's own (IZ_DATA_DIR).</summary>
    public class SettingsTests
    {
        readonly string dir = Served.TempDir();

        public SettingsTests() => Environment.SetEnvironmentVariable("IZ_DATA_DIR", dir);

        [Fact]
        public void SavedSettingsLoadBack()
        {
            // CR and LF in the custom name are dropped, so "제주\r\n도" returns as "제주도", while a
            // value containing '=' comes back whole.
            var c = new Config { MinW = 320, MinH = 0, Png = false, Svg = true, NameRule = "custom", CustomName = "제주\r\n도", BaseDir = "/x=y" };
            c.Save();
            var l = Config.Load();
            Assert.Equal((320, 0, false, true, "custom", "제주도", "/x=y"), (l.MinW, l.MinH, l.Png, l.Svg, l.NameRule, l.CustomName, l.BaseDir));
        }

        [Fact]
        public void LoadClampsTheMinimumSizeAndReadsOnlyOneAsTrue()
        {
            // Keys are matched without regard to case. Only "1" reads as true, so "yes" and "true"
            // stay false. A line without '=' is ignored, and an unknown sort value is kept as
            // written.
            File.WriteAllLines(Path.Combine(dir, "settings.ini"), new[] { "min_w=9000", "MIN_H=-5", "jpg=yes", "svg=1", "dedupe=true", "junk", "sort=big" });
            var c = Config.Load();
            // 9000 is clamped down to 5000 and -5 up to 0.
            Assert.Equal((5000, 0, false, true, false, "big"), (c.MinW, c.MinH, c.Jpg, c.Svg, c.Dedupe, c.Sort));
            // png is absent from the file, so it keeps its default of true.
            Assert.True(c.Png);
        }

        [Fact]
        public void RecentMovesAnAddressToTheFrontAndKeepsTen()
        {
            for (int i = 0; i < 12; i++) Recent.Add("https://a.example/" + i);
            // Re-adding an address that differs only in case moves it to the front with the new
            // spelling, and the old entry is removed.
            Recent.Add("HTTPS://A.EXAMPLE/5");
            var l = Recent.Load();
            Assert.Equal(10, l.Count);
            Assert.Equal("HTTPS://A.EXAMPLE/5", l[0]);
            Assert.Equal(1, l.Count(u => u.EndsWith("/5", StringComparison.OrdinalIgnoreCase)));
            Assert.Equal("https://a.example/11", l[1]);
            // With 0 to 11 added and 5 moved, the list is 5, 11, 10, 9, 8, 7, 6, 4, 3, 2, so 0 and
            // 1 fall off the end.
            Assert.DoesNotContain("https://a.example/1", l);
        }
    }
}
