/*
 * Tests for the update check against a local server, for the text that Report.Info builds from a
 * Config and a failure list, and for the strings SizeText gives at each unit boundary.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace WebImage.Tests
{
    /// <summary>The update check, the report's text and the short sizes.</summary>
    public class HelpTests
    {
        [Theory]
        [InlineData("{\"version\":\"1.0.1.0\"}", "1.0.1.0")]
        [InlineData("{\"version\":\"1.0.0.0\"}", null)]
        [InlineData("{\"version\":\"0.9.9.9\"}", null)]
        [InlineData("<html>oops</html>", null)]
        public void UpdateCheckGivesOnlyANewerVersion(string answer, string expected)
        {
            using (var s = new Served())
            {
                s.Add("/version.json", "application/json", System.Text.Encoding.UTF8.GetBytes(answer));
                // The update URL is set process-wide and stays set after this test ends.
                Environment.SetEnvironmentVariable("IZ_UPDATE_URL", s.Root + "version.json");
                Assert.Equal(expected, UpdateCheck.NewerVersionAsync().Result);
            }
        }

        [Fact]
        public void ReportHoldsTheSettingsAndFailures()
        {
            var cfg = new Config { MinW = 321, MinH = 123, Gif = false };
            string with = Report.Info(cfg, new List<string> { "받기 실패: HTTP 404" });
            Assert.Contains(AppInfo.VersionText, with);
            // With Gif off, the format list is expected to read exactly JPG·PNG·WEBP.
            Assert.Contains("JPG·PNG·WEBP", with);
            Assert.Contains("321×123", with);
            Assert.Contains("받기 실패: HTTP 404", with);
            Assert.Contains("없음", Report.Info(cfg, new List<string>()));
        }

        [Fact]
        public void SizeTextPicksTheUnit()
        {
            // 1023 stays in bytes, and 1024 is the first value shown as 1 KB. KB are whole
            // numbers, while MB and GB carry one decimal. 2L << 30 is two GiB, which gives "2.0
            // GB".
            Assert.Equal("1023 B", Ui.SizeText(1023));
            Assert.Equal("1 KB", Ui.SizeText(1024));
            Assert.Equal("820 KB", Ui.SizeText(820 * 1024));
            Assert.Equal("3.4 MB", Ui.SizeText((long)(3.4 * 1048576)));
            Assert.Equal("2.0 GB", Ui.SizeText(2L << 30));
        }
    }
}
