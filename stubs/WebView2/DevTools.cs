// Stand-in for the WebView2 runtime: drives headless Chromium over the Chrome DevTools protocol.
// This file starts the browser process and carries the DevTools websocket.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class BrowserProcess
    {
        [DllImport("libc", SetLastError = true)] static extern int kill(int pid, int sig);

        Process process;
        string tempFolder;
        int killed;
        bool ownGroup;

        public string MainFrameId { get; private set; }

        public static string ExecutablePath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("IZ_CHROMIUM");
                return string.IsNullOrEmpty(p) ? "/usr/bin/chromium" : p;
            }
        }

        // Starts chromium and returns the page target's websocket address.
        public async Task<string> StartAsync(string userDataFolder, int width, int height)
        {
            if (!File.Exists(ExecutablePath)) throw new WebView2RuntimeNotFoundException("Chromium was not found at " + ExecutablePath + ".");
            if (string.IsNullOrEmpty(userDataFolder))
                userDataFolder = tempFolder = Path.Combine(Path.GetTempPath(), "webview2-stub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(userDataFolder);

            string args = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking"
                + " --disable-component-update --disable-sync --remote-debugging-port=0"
                + " \"--user-data-dir=" + userDataFolder + "\" --window-size=" + width + "," + height + " about:blank";
            // setsid puts chromium and all its children in a process group of their own, killed as one.
            bool setsid = ownGroup = File.Exists("/usr/bin/setsid");
            var info = new ProcessStartInfo(setsid ? "/usr/bin/setsid" : ExecutablePath,
                setsid ? "\"" + ExecutablePath + "\" " + args : args)
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true,
            };
            var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var stderr = new StringBuilder();
            process = new Process { StartInfo = info };
            process.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null) { listening.TrySetException(new InvalidOperationException("Chromium exited: " + stderr)); return; }
                lock (stderr) if (stderr.Length < 4000) stderr.AppendLine(e.Data);
                var m = Regex.Match(e.Data, @"DevTools listening on (ws://\S+)");
                if (m.Success) listening.TrySetResult(m.Groups[1].Value);
            };
            process.OutputDataReceived += (s, e) => { };
            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();

            if (await Task.WhenAny(listening.Task, Task.Delay(30000)).ConfigureAwait(false) != listening.Task)
                throw new TimeoutException("Chromium did not start within 30 s: " + stderr);
            int port = new Uri(await listening.Task.ConfigureAwait(false)).Port;

            using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
            {
                for (int attempt = 0; ; attempt++)
                {
                    var list = JArray.Parse(await http.GetStringAsync("http://127.0.0.1:" + port + "/json/list").ConfigureAwait(false));
                    foreach (var target in list)
                        if ((string)target["type"] == "page" && target["webSocketDebuggerUrl"] != null)
                        {
                            MainFrameId = (string)target["id"];
                            return (string)target["webSocketDebuggerUrl"];
                        }
                    if (attempt > 50) throw new InvalidOperationException("Chromium has no page target.");
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
        }

        // Asks the browser to quit, then kills whatever is left of its process group. Safe to call more than once.
        public void Kill(int graceMs)
        {
            var p = process;
            if (p == null || Interlocked.Exchange(ref killed, 1) == 1) return;
            try
            {
                int pid = p.Id;
                bool group = ownGroup;
                if (!p.HasExited)
                {
                    kill(pid, 15); // the browser shuts its own children down and reaps them
                    if (!p.WaitForExit(graceMs)) { try { p.Kill(); } catch (Exception) { } }
                }
                if (group)
                {
                    kill(-pid, 9);
                    // Wait (briefly) until init has reaped the group's orphans, so no <defunct> chromium lingers.
                    for (int waited = 0; waited < 2000 && kill(-pid, 0) == 0; waited += 50) Thread.Sleep(50);
                }
                else { try { Process.Start("pkill", "-KILL -P " + pid)?.WaitForExit(2000); } catch (Exception) { } }
            }
            catch (Exception) { }
            if (tempFolder != null)
                try { Directory.Delete(tempFolder, true); } catch (Exception) { }
        }
    }

    internal sealed class DevToolsConnection
    {
        static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None, MaxDepth = 1000,
        };

        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        int lastId;
        volatile bool closed;

        // Raised on the receive thread with the event's method name and params; keep handlers short.
        public event Action<string, JObject> EventReceived;

        public static async Task<DevToolsConnection> ConnectAsync(string url)
        {
            var c = new DevToolsConnection();
            await c.socket.ConnectAsync(new Uri(url), CancellationToken.None).ConfigureAwait(false);
            _ = Task.Run(c.ReceiveLoop);
            return c;
        }

        // Sends a command and completes with its "result" object; faults with the protocol's error message.
        public async Task<JObject> SendAsync(string method, object parameters = null)
        {
            int id = Interlocked.Increment(ref lastId);
            var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = reply;
            if (closed) FailPending();
            var message = new JObject
            {
                ["id"] = id, ["method"] = method,
                ["params"] = parameters == null ? new JObject() : JObject.FromObject(parameters),
            };
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            await sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                pending.TryRemove(id, out _);
                throw;
            }
            finally { sendLock.Release(); }
            return await reply.Task.ConfigureAwait(false);
        }

        async Task ReceiveLoop()
        {
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    Dispatch(text);
                }
            }
            catch (Exception) { }
            closed = true;
            FailPending();
        }

        void Dispatch(string text)
        {
            JObject msg;
            try { msg = JsonConvert.DeserializeObject<JObject>(text, ReadSettings); }
            catch (JsonException) { return; }
            if (msg == null) return;
            if (msg["id"] != null)
            {
                if (pending.TryRemove((int)msg["id"], out var reply))
                {
                    if (msg["error"] is JObject error) reply.TrySetException(new InvalidOperationException((string)error["message"]));
                    else reply.TrySetResult(msg["result"] as JObject ?? new JObject());
                }
            }
            else if (msg["method"] != null)
            {
                try { EventReceived?.Invoke((string)msg["method"], msg["params"] as JObject ?? new JObject()); }
                catch (Exception) { }
            }
        }

        void FailPending()
        {
            foreach (var id in pending.Keys)
                if (pending.TryRemove(id, out var reply))
                    reply.TrySetException(new InvalidOperationException("The DevTools connection to Chromium is closed."));
        }

        public void Close()
        {
            closed = true;
            try { socket.Abort(); } catch (Exception) { }
            FailPending();
        }
    }
}
