using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WebImage
{
    /// <summary>주소 알아보기와 파일 이름 다듬기.</summary>
    static class Names
    {
        /// <summary>글 속의 웹 주소. "example.com/a"처럼 https://가 빠진 주소는 붙여 준다. 아니면 null.</summary>
        public static string AsUrl(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0 || t.Any(char.IsWhiteSpace)) return null;
            if (!Regex.IsMatch(t, "^https?://", RegexOptions.IgnoreCase))
            {
                if (!Regex.IsMatch(t, @"^[\w-]+(\.[\w-]+)+(:\d+)?(/|$)")) return null;
                t = "https://" + t;
            }
            return Uri.TryCreate(t, UriKind.Absolute, out var u) && u.Host.Length > 0 ? t : null;
        }

        /// <summary>윈도 파일 이름에 못 쓰는 글자를 '_'로 바꾸고 양 끝의 빈칸·점을 뗀다. 남는 게 없으면 fallback.</summary>
        public static string Safe(string name, string fallback)
        {
            var sb = new StringBuilder();
            foreach (char c in name ?? "") sb.Append(c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c);
            string s = sb.ToString().Trim(' ', '.');
            return s.Length > 0 ? s : fallback;
        }

        /// <summary>주소의 파일 이름(확장자 없이). data: 주소나 /로 끝나는 주소는 null.</summary>
        public static string OrigBase(string url)
        {
            if (url == null || url.StartsWith("data:")) return null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
            string f = Uri.UnescapeDataString(u.AbsolutePath.Substring(u.AbsolutePath.LastIndexOf('/') + 1));
            int dot = f.LastIndexOf('.');
            return Safe(dot > 0 ? f.Substring(0, dot) : f, null);
        }

        /// <summary>세 자리 이상, count가 더 길면 그만큼 0을 채운 번호.</summary>
        public static string Num(int n, int count) =>
            n.ToString(new string('0', Math.Max(3, count.ToString().Length)));
    }
}
