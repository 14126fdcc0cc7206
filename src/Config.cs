/*
 * Keeps user settings in a key=value settings.ini and the recently used addresses in recent.txt,
 * both inside AppInfo.DataDir. Config.Load starts from the field defaults and replaces only the
 * keys it finds and can parse, so a missing or broken file leaves the defaults in place. Save
 * writes every field back in one pass. Load, Save and the Recent methods all swallow file errors.
 * Recent keeps at most Max addresses, newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WebImage
{
    /// <summary>설정. settings.ini (key=value).</summary>
    class Config
    {
        /// <summary>
        /// MinW and MinH default to 200, and Load clamps them to 0..5000.
        /// </summary>
        public int Agreed, MinW = 200, MinH = 200;
        public string AgreedAt = "", Sort = "page", NameRule = "title", CustomName = "",
                      BaseDir = "", MainWin = "";
        public bool Jpg = true, Png = true, Webp = true, Gif = true, Dedupe = true,
                    Svg, SourceTxt = true, OpenAfter = true, ClearCookies = true,
                    WebpToJpg;

        static string IniPath => Path.Combine(AppInfo.DataDir, "settings.ini");

        /// <summary>저장 위치 기본값 — PC의 "사진" 폴더 아래 "Contoso Web Image".</summary>
        public static string DefaultBase => Environment.GetEnvironmentVariable("IZ_SAVE_BASE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Contoso Web Image");

        /// <summary>
        /// A blank or whitespace-only BaseDir falls back to DefaultBase, so an empty base_dir line
        /// still gives a usable folder.
        /// </summary>
        public string Base => string.IsNullOrWhiteSpace(BaseDir) ? DefaultBase : BaseDir;

        /// <summary>헤더/결과에 보여 줄 켜진 형식줄 — "JPG·PNG·GIF".</summary>
        public string FormatText() =>
            string.Join("·", new[] { Jpg ? "JPG" : null, Png ? "PNG" : null, Webp ? "WEBP" : null,
                                     Gif ? "GIF" : null, Svg ? "SVG" : null }.Where(x => x != null));

        /// <summary>
        /// Expects lowercase keys. Any other value, such as "jpeg" or "JPG", returns true, so
        /// unrecognised formats are never filtered out.
        /// </summary>
        public bool Allows(string fmt) => fmt switch
        {
            "jpg" => Jpg, "png" => Png, "webp" => Webp, "gif" => Gif, "svg" => Svg, _ => true,
        };

        public static Config Load()
        {
            var c = new Config();
            try
            {
                if (!File.Exists(IniPath)) return c;
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in File.ReadAllLines(IniPath, Encoding.UTF8))
                {
                    // Splits at the first '=' only, so a value may itself contain '='. Lines with
                    // no '=' or starting with '=' are skipped, and a repeated key keeps its last
                    // value.
                    int p = line.IndexOf('=');
                    if (p <= 0) continue;
                    d[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
                }
                int I(string k, int def) => d.TryGetValue(k, out var v) && int.TryParse(v, out var x) ? x : def;
                bool B(string k, bool def) => d.TryGetValue(k, out var v) ? v == "1" : def;
                string S(string k, string def) => d.TryGetValue(k, out var v) ? v : def;

                c.Agreed = I("agreed", 0); c.AgreedAt = S("agreed_at", "");
                // Clamps the value, for example min_w=9000 becomes 5000 and min_w=-5 becomes 0.
                c.MinW = Math.Max(0, Math.Min(5000, I("min_w", 200)));
                c.MinH = Math.Max(0, Math.Min(5000, I("min_h", 200)));
                c.Jpg = B("jpg", true); c.Png = B("png", true);
                c.Webp = B("webp", true); c.Gif = B("gif", true); c.Svg = B("svg", false);
                c.Dedupe = B("dedupe", true);
                c.Sort = S("sort", "page"); c.NameRule = S("name_rule", "title");
                c.CustomName = S("custom_name", "");
                c.BaseDir = S("base_dir", "");
                c.SourceTxt = B("source_txt", true);
                c.WebpToJpg = B("webp2jpg", false);
                c.OpenAfter = B("open_after", true); c.ClearCookies = B("clear_cookies", true);
                c.MainWin = S("main_win", "");
            }
            catch { }
            return c;
        }

        public void Save()
        {
            string B(bool v) => v ? "1" : "0";
            var lines = new List<string>
            {
                "agreed=" + Agreed, "agreed_at=" + AgreedAt,
                "min_w=" + MinW, "min_h=" + MinH,
                "jpg=" + B(Jpg), "png=" + B(Png), "webp=" + B(Webp), "gif=" + B(Gif), "svg=" + B(Svg),
                "dedupe=" + B(Dedupe), "sort=" + Sort, "name_rule=" + NameRule,
                "custom_name=" + (CustomName ?? "").Replace("\r", "").Replace("\n", ""),
                "base_dir=" + BaseDir,
                "source_txt=" + B(SourceTxt), "webp2jpg=" + B(WebpToJpg),
                "open_after=" + B(OpenAfter), "clear_cookies=" + B(ClearCookies),
                "main_win=" + MainWin,
            };
            // Written as UTF-8 without a byte-order mark. A write failure is ignored, so the
            // settings are simply not kept.
            try { File.WriteAllLines(IniPath, lines, new UTF8Encoding(false)); } catch { }
        }
    }

    /// <summary>최근에 모은 주소(최대 10) — recent.txt.</summary>
    static class Recent
    {
        public const int Max = 10;
        static string PathTxt => Path.Combine(AppInfo.DataDir, "recent.txt");

        public static List<string> Load()
        {
            try
            {
                // Blank lines are dropped and only the first Max entries are kept.
                return File.Exists(PathTxt)
                    ? File.ReadAllLines(PathTxt, Encoding.UTF8).Where(l => l.Trim().Length > 0).Take(Max).ToList()
                    : new List<string>();
            }
            catch { return new List<string>(); }
        }

        public static void Add(string url)
        {
            // Reads the file again on every call; there is no in-memory copy.
            var l = Load();
            // A case-insensitive remove followed by inserting at the front moves a repeated
            // address to the top instead of adding it twice. With ten stored and a new one added,
            // eleven exist briefly and Take(Max) drops the oldest.
            l.RemoveAll(x => string.Equals(x, url, StringComparison.OrdinalIgnoreCase));
            l.Insert(0, url);
            try { File.WriteAllLines(PathTxt, l.Take(Max), new UTF8Encoding(false)); } catch { }
        }
    }
}
