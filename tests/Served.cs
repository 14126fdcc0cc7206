/*
 * Runs a small HttpListener on loopback that answers each path from a table the test fills in. The
 * pages and pictures the tests load come from here. The last request headers for every path are
 * kept so a test can inspect them. Static helpers make one-colour picture bytes and unique
 * temporary folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebImage.Tests
{
    /// <summary>A small web server on 127.0.0.1 (a free port) for the tests' pages and pictures.</summary>
    sealed class Served : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Maps a path to its status code, content type and body.
        /// </summary>
        readonly ConcurrentDictionary<string, (int, string, byte[])> answers = new ConcurrentDictionary<string, (int, string, byte[])>();
        /// <summary>
        /// Holds only the latest headers per path; each request overwrites them.
        /// </summary>
        public readonly ConcurrentDictionary<string, NameValueCollection> Seen = new ConcurrentDictionary<string, NameValueCollection>();
        public readonly string Root;

        public Served()
        {
            // Port 0 lets the system pick a free port; the probe listener is stopped and the
            // number is handed to HttpListener.
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            Root = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/";
            t.Stop();
            listener.Prefixes.Add(Root);
            listener.Start();
            // The serving loop runs in the background and is not awaited.
            Task.Run(Loop);
        }

        /// <summary>
        /// Replaces any earlier answer for the same path.
        /// </summary>
        public void Add(string path, string type, byte[] body, int status = 200) => answers[path] = (status, type, body);
        public void Add(string path, string html) => Add(path, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { c = await listener.GetContextAsync(); } catch { return; }
                string path = c.Request.Url.AbsolutePath;
                Seen[path] = c.Request.Headers;
                // Paths with no answer get a plain 404 "not found".
                var (status, type, body) = answers.TryGetValue(path, out var a) ? a : (404, "text/plain", Encoding.ASCII.GetBytes("not found"));
                c.Response.StatusCode = status;
                c.Response.ContentType = type;
                // Write errors, such as a client that hung up, are swallowed so the loop keeps
                // serving.
                try { c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close(); } catch { }
            }
        }

        public static byte[] Picture(int w, int h, Color color, ImageFormat format)
        {
            using (var bmp = new Bitmap(w, h))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(ms, format);
                return ms.ToArray();
            }
        }

        public static string TempDir()
        {
            // A GUID folder under the system temp path is unique per call; nothing here deletes
            // it.
            string d = Path.Combine(Path.GetTempPath(), "webimage-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public void Dispose() => listener.Close();
    }
}
