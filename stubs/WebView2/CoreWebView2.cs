// Stand-in for the WebView2 runtime: drives headless Chromium over the Chrome DevTools protocol.
// This file holds the Microsoft.Web.WebView2.Core types the callers use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Empty in this stub, whereas the WebView2 options class carries settings such as
    /// AdditionalBrowserArguments and Language.
    /// </summary>
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
        public WebView2RuntimeNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }

        // Null means a fresh temporary profile per WebView2, deleted when it is disposed.
        public string UserDataFolder { get; }

        /// <summary>
        /// Ignores browserExecutableFolder and options, which in WebView2 choose the runtime and
        /// its settings. A null folder here gives each view a temporary profile, while WebView2
        /// uses a default folder beside the program.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                userDataFolder = Path.GetFullPath(userDataFolder);
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }

        /// <summary>
        /// Ignores its argument and reports the version printed by Chromium, not the version of an
        /// installed WebView2 runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            string exe = BrowserProcess.ExecutablePath;
            if (!File.Exists(exe)) throw new WebView2RuntimeNotFoundException("Chromium was not found at " + exe + ".");
            try
            {
                var info = new ProcessStartInfo(exe, "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(info))
                {
                    p.ErrorDataReceived += (s, e) => { };
                    p.BeginErrorReadLine();
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(10000);
                    var m = Regex.Match(output, @"\d+(\.\d+)+");
                    if (m.Success) return m.Value;
                }
            }
            catch (Exception e) { throw new WebView2RuntimeNotFoundException("Chromium at " + exe + " did not run: " + e.Message, e); }
            throw new WebView2RuntimeNotFoundException("Chromium at " + exe + " reported no version.");
        }
    }

    /// <summary>
    /// Holds only some of WebView2's values, under the same numbers. Certificate, redirect and
    /// other failures have no member here.
    /// </summary>
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        ServerUnreachable = 6,
        Timeout = 7,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        Disconnected = 11,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14,
    }

    /// <summary>
    /// WebView2's arguments also carry a NavigationId, which this stub lacks.
    /// </summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status, int httpStatusCode)
        {
            IsSuccess = isSuccess; WebErrorStatus = status; HttpStatusCode = httpStatusCode;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
        public int HttpStatusCode { get; }
    }

    /// <summary>
    /// Holds only a name and a value, while WebView2 cookies also expose domain, path, expiry and
    /// flags.
    /// </summary>
    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value) { Name = name; Value = value; }

        public string Name { get; }
        public string Value { get; }
    }

    public class CoreWebView2CookieManager
    {
        readonly DevToolsConnection connection;

        internal CoreWebView2CookieManager(DevToolsConnection connection) { this.connection = connection; }

        public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var result = await connection.SendAsync("Network.getCookies", new { urls = new[] { uri } }).ConfigureAwait(false);
            var list = new List<CoreWebView2Cookie>();
            foreach (var c in result["cookies"] ?? new JArray())
                list.Add(new CoreWebView2Cookie((string)c["name"], (string)c["value"]));
            return list;
        }

        public void DeleteAllCookies()
        {
            connection.SendAsync("Network.clearBrowserCookies").ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// UserAgent is read-only here, while WebView2 lets it be set. Other WebView2 settings, such as
    /// IsScriptEnabled, are absent.
    /// </summary>
    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings(string userAgent) { UserAgent = userAgent; }

        // The browser's own user agent; the program only reads it.
        public string UserAgent { get; }
    }

    public class CoreWebView2
    {
        /// <summary>
        /// WebView2 sets no such limit. In this stub, a navigation that has not loaded within 30 s
        /// is stopped and reported as Timeout.
        /// </summary>
        const int NavigationTimeoutMs = 30000;

        // One Navigate call: its loader (document) id, the HTTP statuses and loads seen so far.
        sealed class Navigation
        {
            public string LoaderId;
            public readonly Dictionary<string, int> Statuses = new Dictionary<string, int>();
            public readonly HashSet<string> Loaded = new HashSet<string>();
            public readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        readonly DevToolsConnection connection;
        readonly string mainFrameId;
        readonly SynchronizationContext createdOn;
        readonly object gate = new object();
        Navigation current;

        CoreWebView2(DevToolsConnection connection, string mainFrameId, SynchronizationContext context)
        {
            this.connection = connection; this.mainFrameId = mainFrameId; createdOn = context;
            CookieManager = new CoreWebView2CookieManager(connection);
            connection.EventReceived += OnEvent;
        }

        internal static async Task<CoreWebView2> CreateAsync(DevToolsConnection connection, string mainFrameId, SynchronizationContext context)
        {
            var core = new CoreWebView2(connection, mainFrameId, context);
            await connection.SendAsync("Page.enable").ConfigureAwait(false);
            await connection.SendAsync("Page.setLifecycleEventsEnabled", new { enabled = true }).ConfigureAwait(false);
            await connection.SendAsync("Network.enable").ConfigureAwait(false);
            await connection.SendAsync("Runtime.enable").ConfigureAwait(false);
            var version = await connection.SendAsync("Browser.getVersion").ConfigureAwait(false);
            core.Settings = new CoreWebView2Settings((string)version["userAgent"]);
            core.Source = "about:blank";
            core.DocumentTitle = "";
            return core;
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public string DocumentTitle { get; private set; }
        public string Source { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; }

        public void Navigate(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("Not an absolute URI: " + uri, nameof(uri));
            var nav = new Navigation();
            Navigation previous;
            lock (gate) { previous = current; current = nav; }
            previous?.Done.TrySetResult(false);
            _ = NavigateAsync(nav, uri, SynchronizationContext.Current ?? createdOn);
        }

        async Task NavigateAsync(Navigation nav, string uri, SynchronizationContext context)
        {
            bool success = false;
            var status = CoreWebView2WebErrorStatus.Unknown;
            int httpStatus = 0;
            try
            {
                var deadline = Task.Delay(NavigationTimeoutMs);
                var navigate = connection.SendAsync("Page.navigate", new { url = uri });
                if (await Task.WhenAny(navigate, deadline, nav.Done.Task).ConfigureAwait(false) == navigate)
                {
                    var reply = await navigate.ConfigureAwait(false);
                    string error = (string)reply["errorText"];
                    string loaderId = (string)reply["loaderId"];
                    lock (gate) nav.LoaderId = loaderId;
                    if (!string.IsNullOrEmpty(error)) status = MapError(error);
                    else if (loaderId == null) success = true; // same-document navigation: no new load
                    else
                    {
                        lock (gate) if (nav.Loaded.Contains(loaderId)) nav.Done.TrySetResult(true);
                        await Task.WhenAny(deadline, nav.Done.Task).ConfigureAwait(false);
                        success = nav.Done.Task.IsCompleted && nav.Done.Task.Result;
                        if (!nav.Done.Task.IsCompleted) status = CoreWebView2WebErrorStatus.Timeout;
                    }
                }
                else status = nav.Done.Task.IsCompleted ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Timeout;
                if (nav.Done.Task.IsCompleted && !nav.Done.Task.Result) { success = false; status = CoreWebView2WebErrorStatus.OperationCanceled; }
                if (status == CoreWebView2WebErrorStatus.Timeout)
                    _ = connection.SendAsync("Page.stopLoading").ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                nav.Done.TrySetResult(false);
                lock (gate) if (nav.LoaderId != null) nav.Statuses.TryGetValue(nav.LoaderId, out httpStatus);
                if (success && httpStatus >= 400) success = false;

                if (status != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    var page = await connection.SendAsync("Runtime.evaluate",
                        new { expression = "[document.title, location.href]", returnByValue = true }).ConfigureAwait(false);
                    var value = page["result"]?["value"] as JArray;
                    if (value != null)
                    {
                        DocumentTitle = (string)value[0];
                        string href = (string)value[1];
                        Source = href == null || href.StartsWith("chrome-error:") ? uri : href;
                    }
                }
            }
            catch (Exception)
            {
                success = false;
                nav.Done.TrySetResult(false);
            }
            var args = new CoreWebView2NavigationCompletedEventArgs(success, success ? CoreWebView2WebErrorStatus.Unknown : status, httpStatus);
            if (context != null) context.Post(_ => NavigationCompleted?.Invoke(this, args), null);
            else NavigationCompleted?.Invoke(this, args);
        }

        static CoreWebView2WebErrorStatus MapError(string errorText)
        {
            switch (errorText)
            {
                case "net::ERR_CONNECTION_REFUSED":
                case "net::ERR_CONNECTION_FAILED": return CoreWebView2WebErrorStatus.CannotConnect;
                case "net::ERR_NAME_NOT_RESOLVED":
                case "net::ERR_NAME_RESOLUTION_FAILED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case "net::ERR_TIMED_OUT":
                case "net::ERR_CONNECTION_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
                case "net::ERR_CONNECTION_ABORTED": return CoreWebView2WebErrorStatus.ConnectionAborted;
                case "net::ERR_CONNECTION_RESET":
                case "net::ERR_CONNECTION_CLOSED":
                case "net::ERR_EMPTY_RESPONSE": return CoreWebView2WebErrorStatus.ConnectionReset;
                case "net::ERR_INTERNET_DISCONNECTED": return CoreWebView2WebErrorStatus.Disconnected;
                case "net::ERR_ADDRESS_UNREACHABLE": return CoreWebView2WebErrorStatus.ServerUnreachable;
                case "net::ERR_ABORTED": return CoreWebView2WebErrorStatus.OperationCanceled;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        // Runs on the receive thread.
        void OnEvent(string method, JObject p)
        {
            if (method == "Network.responseReceived" && (string)p["type"] == "Document")
            {
                lock (gate) if (current != null) current.Statuses[(string)p["loaderId"] ?? ""] = (int?)p["response"]?["status"] ?? 0;
            }
            else if (method == "Page.lifecycleEvent" && (string)p["frameId"] == mainFrameId)
            {
                string name = (string)p["name"], loaderId = (string)p["loaderId"];
                lock (gate)
                {
                    var nav = current;
                    if (nav == null || nav.Done.Task.IsCompleted) return;
                    // The page moved on by itself (script or meta redirect) before loading: follow it.
                    if (name == "init" && nav.LoaderId != null && loaderId != nav.LoaderId) nav.LoaderId = loaderId;
                    if (name != "load") return;
                    nav.Loaded.Add(loaderId);
                    if (loaderId == nav.LoaderId) nav.Done.TrySetResult(true);
                }
            }
        }

        // Returns the value as JSON, like JSON.stringify; "null" for undefined, unserializable values and exceptions.
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            JObject r;
            try
            {
                // awaitPromise makes a returned promise resolve to its value here, while
                // WebView2's ExecuteScriptAsync returns a promise serialized as an empty object.
                r = await connection.SendAsync("Runtime.evaluate",
                    new { expression = javaScript, awaitPromise = true, returnByValue = true }).ConfigureAwait(false);
            }
            catch (InvalidOperationException) { return "null"; }
            if (r["exceptionDetails"] != null || !(r["result"] is JObject result)) return "null";
            if (result["value"] is JToken value) return value.ToString(Formatting.None);
            if ((string)result["unserializableValue"] == "-0") return "0";
            return "null";
        }
    }
}
