using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace WebImage
{
    /// <summary>사용법 — 맨 위에 처음 사용 안내, 그 아래 쓰는 순서.</summary>
    class HowtoForm : DialogBase
    {
        public HowtoForm() : base("사용법", "?", AppInfo.Navy)
        {
            SuspendLayout();
            AddText("처음 사용 안내", Ui.MidBold, null, 6);
            AddText("1. " + AppInfo.TermsCopyright);
            AddText("2. " + AppInfo.TermsPersonal);
            AddText("3. " + AppInfo.TermsSite);
            Body.Controls.Add(Ui.NoteBox("4. " + AppInfo.TermsResponsibility, AppInfo.TermsNoLiability, 470));
            AddText("쓰는 순서", Ui.MidBold, null, 6).Margin = new Padding(0, 14, 0, 6);
            AddText("1. 웹페이지 주소를 [주소] 칸에 붙여 넣고 [불러오기](또는 Enter)를 누릅니다. 칸이 비어 있으면 복사해 둔 주소로 불러옵니다.");
            AddText("2. 페이지를 아래로 넘기며 그림을 찾고 받습니다. [멈추기]를 누르면 지금까지 찾은 그림만 보여 줍니다.");
            AddText("3. [보기 조건]에서 최소 가로·세로, 형식, 같은 그림 빼기를 고르면 목록이 바로 바뀝니다.");
            AddText("4. 그림을 눌러 저장할 것을 고르거나 [전체 선택]·[선택 해제]를 씁니다. 두 번 누르면 큰 미리 보기가 열립니다.");
            AddText("5. [저장]에서 저장 폴더와 파일 이름 규칙, 출처 기록, WEBP를 JPG로 바꾸기, 끝나면 폴더 열기를 고릅니다.");
            AddText("6. [저장]을 누르고 확인하면 페이지 제목 폴더에 저장됩니다.");
            var link = new LinkLabel { Text = "자세한 사용법 보기", AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            link.LinkClicked += (s, e) => Ui.OpenUrl(AppInfo.HowtoUrl);
            Body.Controls.Add(link);
            CancelButton = AddButton("닫기", 92, false, () => Close());
            ResumeLayout(true);
            Shot.Attach(this, new Size(560, 560));
        }
    }

    /// <summary>오류 신고 — 보낼 정보를 보여 주고 복사·문의 게시판 열기.</summary>
    class ReportForm : DialogBase
    {
        public ReportForm(string info) : base("오류 신고", "!", AppInfo.Accent)
        {
            SuspendLayout();
            AddText("아래 내용을 복사해 문의 게시판에 붙여 넣어 주세요.", Ui.MidBold, null, 8);
            Body.Controls.Add(new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = info,
                Width = TextW, Height = 220, BackColor = Color.FromArgb(250, 250, 250), TabStop = false,
            });
            CancelButton = AddButton("닫기", 80, false, () => Close());
            AddButton("문의 게시판 열기", 130, false, () => Ui.OpenUrl(AppInfo.QnaUrl));
            Button copy = null;
            copy = AddButton("복사", 92, true, () => { Clipboard.SetText(info); copy.Text = "복사함"; });
            ResumeLayout(true);
            Shot.Attach(this, new Size(560, 400));
        }
    }

    /// <summary>오류 신고에 붙일 정보.</summary>
    static class Report
    {
        public static string Info(Config cfg, List<string> failures)
        {
            string web;
            try { web = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch { web = "없음"; }
            var sb = new StringBuilder();
            sb.AppendLine(AppInfo.Name + " " + AppInfo.VersionText)
              .AppendLine("OS: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " 64비트" : " 32비트"))
              .AppendLine("런타임: " + Environment.Version)
              .AppendLine("WebView2: " + web)
              .AppendLine("형식: " + cfg.FormatText())
              .AppendLine($"최소 크기: {cfg.MinW}×{cfg.MinH}")
              .AppendLine("같은 그림 빼기: " + (cfg.Dedupe ? "켬" : "끔"))
              .AppendLine("정렬: " + cfg.Sort)
              .AppendLine("파일 이름: " + cfg.NameRule)
              .AppendLine("WEBP를 JPG로: " + (cfg.WebpToJpg ? "켬" : "끔"))
              .AppendLine("출처 기록: " + (cfg.SourceTxt ? "켬" : "끔"));
            if (failures.Count == 0) sb.AppendLine("최근 실패: 없음");
            else { sb.AppendLine("최근 실패:"); foreach (string f in failures) sb.AppendLine("- " + f); }
            return sb.ToString();
        }
    }

    /// <summary>새 버전 알아보기 — version.json의 {"version":"1.0.1.0"}.</summary>
    static class UpdateCheck
    {
        public static async Task<string> NewerVersionAsync()
        {
            if (AppInfo.Store) return null;
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    string v = (string)JObject.Parse(await http.GetStringAsync(AppInfo.UpdateUrl))["version"];
                    return new Version(v) > new Version(AppInfo.Version) ? v : null;
                }
            }
            catch { return null; }
        }
    }
}
