// Stand-in for the WebView2 runtime: drives headless Chromium over the Chrome DevTools protocol.
// This file holds the WinForms control; the page runs off-screen and is never painted in it.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Task initTask;
        BrowserProcess browser;
        DevToolsConnection connection;
        EventHandler onProcessExit;
        UnhandledExceptionEventHandler onCrash;
        volatile bool disposed;

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (disposed) throw new ObjectDisposedException(nameof(WebView2));
            // This stub fixes the page size when it first starts, from the control's size at that
            // moment, and uses 1280 or 1000 for a side that is zero. The real WebView2 control
            // instead keeps its page sized to the control as the control is resized.
            if (initTask == null)
                initTask = InitializeAsync(environment, SynchronizationContext.Current,
                    Width > 0 ? Width : 1280, Height > 0 ? Height : 1000);
            return initTask;
        }

        async Task InitializeAsync(CoreWebView2Environment environment, SynchronizationContext context, int width, int height)
        {
            browser = new BrowserProcess();
            onProcessExit = (s, e) => browser.Kill(1000);
            onCrash = (s, e) => { if (e.IsTerminating) browser.Kill(500); };
            AppDomain.CurrentDomain.ProcessExit += onProcessExit;
            AppDomain.CurrentDomain.UnhandledException += onCrash;
            try
            {
                string url = await browser.StartAsync(environment?.UserDataFolder, width, height).ConfigureAwait(false);
                connection = await DevToolsConnection.ConnectAsync(url).ConfigureAwait(false);
                var core = await CoreWebView2.CreateAsync(connection, browser.MainFrameId, context).ConfigureAwait(false);
                if (disposed) throw new ObjectDisposedException(nameof(WebView2));
                CoreWebView2 = core;
            }
            catch (Exception)
            {
                Shutdown();
                throw;
            }
        }

        void Shutdown()
        {
            connection?.Close();
            browser?.Kill(3000);
            if (onProcessExit != null) AppDomain.CurrentDomain.ProcessExit -= onProcessExit;
            if (onCrash != null) AppDomain.CurrentDomain.UnhandledException -= onCrash;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
                Shutdown();
            }
            base.Dispose(disposing);
        }
    }
}
