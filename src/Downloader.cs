using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebImage
{
    /// <summary>찾은 그림을 몇 개씩 함께 받아 캐시 폴더에 두고 크기·미리 보기·해시를 채운다.</summary>
    class Downloader
    {
        static readonly HttpClient http = new HttpClient(new HttpClientHandler
        {
            UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        }) { Timeout = TimeSpan.FromSeconds(30) };

        readonly string cacheDir, pageUrl, userAgent;
        readonly Dictionary<string, string> cookies;
        public int ThumbW = 352, ThumbH = 236;

        public Downloader(string cacheDir, string pageUrl, string userAgent, Dictionary<string, string> cookies)
        {
            this.cacheDir = cacheDir; this.pageUrl = pageUrl; this.userAgent = userAgent; this.cookies = cookies;
        }

        /// <summary>"scheme://host[:port]". http(s)가 아닌 주소(data: 등)는 그 scheme만.</summary>
        public static string HostKey(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https"))
                return u.Scheme + "://" + u.Authority;
            int p = (url ?? "").IndexOf(':');
            return p > 0 ? url.Substring(0, p + 1) : "";
        }

        /// <summary>멈추면(ct) 남은 것은 받지 않은 채로 두고 돌아온다. progress는 아무 스레드에서나 불린다.</summary>
        public async Task RunAsync(List<Item> items, Action<int> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(cacheDir);
            int done = 0;
            using (var gate = new SemaphoreSlim(4))
                await Task.WhenAll(items.Select(it => Task.Run(async () =>
                {
                    try { await gate.WaitAsync(ct); } catch (OperationCanceledException) { return; }
                    try { await One(it, ct); }
                    catch (Exception) when (ct.IsCancellationRequested) { return; }
                    catch (Exception ex) { it.Error = ex is HttpRequestException || ex is TaskCanceledException ? "받지 못함" : ex.Message; }
                    finally { gate.Release(); }
                    progress?.Invoke(Interlocked.Increment(ref done));
                })));
        }

        async Task One(Item it, CancellationToken ct)
        {
            byte[] data;
            if (it.Url.StartsWith("data:"))
            {
                int comma = it.Url.IndexOf(',');
                string meta = it.Url.Substring(5, Math.Max(0, comma - 5)), body = it.Url.Substring(comma + 1);
                data = meta.EndsWith(";base64") ? Convert.FromBase64String(Uri.UnescapeDataString(body))
                                                : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(body));
            }
            else
            {
                var req = new HttpRequestMessage(HttpMethod.Get, it.Url);
                if (!string.IsNullOrEmpty(userAgent)) req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                if (!string.IsNullOrEmpty(pageUrl)) req.Headers.TryAddWithoutValidation("Referer", pageUrl);
                if (cookies != null && cookies.TryGetValue(HostKey(it.Url), out string c)) req.Headers.TryAddWithoutValidation("Cookie", c);
                using (var res = await http.SendAsync(req, ct))
                {
                    if (!res.IsSuccessStatusCode) { it.Error = "HTTP " + (int)res.StatusCode; return; }
                    data = await res.Content.ReadAsByteArrayAsync();
                }
            }
            string fmt = Img.Sniff(data);
            if (fmt == null) { it.Error = "그림이 아님"; return; }
            string path = Path.Combine(cacheDir, it.Order.ToString("0000") + Img.Ext(fmt));
            File.WriteAllBytes(path, data);
            using (var sha = SHA1.Create()) it.Hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            using (var img = Img.Decode(data, out int w, out int h))
                if (img != null)
                {
                    it.W = w; it.H = h; it.SizeKnown = true;
                    double k = Math.Min(1, Math.Max(ThumbW / (double)w, ThumbH / (double)h));
                    var th = new Bitmap(Math.Max(1, (int)(w * k)), Math.Max(1, (int)(h * k)));
                    using (var g = Graphics.FromImage(th))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, 0, 0, th.Width, th.Height);
                    }
                    it.Thumb?.Dispose();
                    it.Thumb = th;
                }
            it.Fmt = fmt; it.Bytes = data.Length; it.Cache = path;
            it.Downloaded = true;
        }
    }
}
