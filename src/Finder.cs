using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace WebImage
{
    /// <summary>이 PC에 WebView2 런타임이 있는지.</summary>
    static class Web
    {
        static readonly Lazy<bool> ready = new Lazy<bool>(() =>
        {
            try { return CoreWebView2Environment.GetAvailableBrowserVersionString() != null; }
            catch { return false; }
        });
        public static bool Ready => ready.Value;
    }

    /// <summary>페이지를 열지 못했을 때. Message는 사용자에게 그대로 보여 준다.</summary>
    class FinderException : Exception
    {
        public FinderException(string message) : base(message) { }
    }

    /// <summary>WebView2로 페이지를 열고 한 화면씩 내려가며 그림 주소를 모은다.</summary>
    class Finder
    {
        public const int MaxScreens = 30;
        const int QuietScreens = 3;

        // 지금 페이지에 있는 그림(img의 현재 주소와 다 읽힌 크기)과 그림 파일로 가는 링크, 페이지 순서대로.
        const string ListScript = @"(() => {
  const out = [], pic = /\.(jpe?g|png|gif|webp|bmp|svg)$/i;
  for (const e of document.querySelectorAll('img, a[href]')) {
    if (e.tagName === 'IMG') {
      const u = e.currentSrc || e.src;
      if (u) out.push([u, 'img', e.complete ? e.naturalWidth : 0, e.complete ? e.naturalHeight : 0]);
    } else if (/^https?:$/.test(e.protocol) && pic.test(e.pathname)) out.push([e.href, 'link', 0, 0]);
  }
  return out;
})()";
        const string ScrollScript = "window.scrollBy(0, window.innerHeight); window.innerHeight + window.scrollY >= document.documentElement.scrollHeight - 2";

        readonly WebView2 web;
        public string Title = "", PageUrl = "", UserAgent = "";
        public int Screens;
        public volatile bool Stop;

        public Finder(WebView2 web) { this.web = web; }

        public async Task InitAsync()
        {
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppInfo.DataDir, "webview2"));
            await web.EnsureCoreWebView2Async(env);
            UserAgent = web.CoreWebView2.Settings.UserAgent;
        }

        public async Task<List<Item>> FindAsync(string url, Action<int, string> step)
        {
            Stop = false; Screens = 0;
            step?.Invoke(1, "페이지 여는 중");
            var cw = web.CoreWebView2;
            var done = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> h = (s, e) => done.TrySetResult(e);
            cw.NavigationCompleted += h;
            try
            {
                cw.Navigate(url);
                if (await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(40))) != done.Task)
                    throw new FinderException("페이지를 열지 못했습니다. (40초 안에 답이 없음)");
            }
            finally { cw.NavigationCompleted -= h; }
            var r = done.Task.Result;
            if (!r.IsSuccess)
                throw new FinderException(r.HttpStatusCode >= 400 ? $"페이지를 열지 못했습니다. (HTTP {r.HttpStatusCode})"
                                                                  : $"페이지를 열지 못했습니다. ({r.WebErrorStatus})");
            Title = cw.DocumentTitle ?? "";
            PageUrl = cw.Source ?? url;

            var items = new List<Item>();
            var byUrl = new Dictionary<string, Item>();
            for (int quiet = 0; ; )
            {
                int added = 0;
                foreach (JArray p in JArray.Parse(await cw.ExecuteScriptAsync(ListScript)))
                {
                    string u = (string)p[0];
                    int w = (int)p[2], ht = (int)p[3];
                    if (!byUrl.TryGetValue(u, out var it))
                    {
                        it = new Item { Url = u, Kind = (string)p[1], Fmt = Guess(u), Order = items.Count + 1 };
                        byUrl[u] = it; items.Add(it); added++;
                    }
                    if (!it.SizeKnown && w > 0) { it.W = w; it.H = ht; it.SizeKnown = true; }
                }
                quiet = added > 0 ? 0 : quiet + 1;
                if (Stop || Screens >= MaxScreens) break;
                bool bottom = await cw.ExecuteScriptAsync(ScrollScript) == "true";
                if (bottom && quiet >= QuietScreens) break;
                Screens++;
                step?.Invoke(2, $"아래로 넘기며 그림 찾는 중 · {Screens}화면");
                await Task.Delay(400);
            }
            return items;
        }

        /// <summary>받기 전에 형식 거르기를 할 수 있도록 주소의 확장자나 data: 형식으로 짐작한다.</summary>
        static string Guess(string url)
        {
            var m = url.StartsWith("data:") ? Regex.Match(url, @"^data:image/([\w.+-]+)")
                                            : Regex.Match(url.Split('?', '#')[0], @"\.(\w+)$");
            string f = m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
            return f == "jpeg" ? "jpg" : f == "svg+xml" ? "svg" : new[] { "jpg", "png", "gif", "webp", "bmp", "svg" }.Contains(f) ? f : null;
        }

        /// <summary>그 주소에 보낼 브라우저의 쿠키 — "a=1; b=2". 없으면 null.</summary>
        public async Task<string> CookieHeaderAsync(string url)
        {
            var list = await web.CoreWebView2.CookieManager.GetCookiesAsync(url);
            return list.Count == 0 ? null : string.Join("; ", list.Select(c => c.Name + "=" + c.Value));
        }

        public void ClearCookies() => web.CoreWebView2?.CookieManager.DeleteAllCookies();
    }
}
