/*
 * Holds the per-request state shared between BrowserEventSequencer and its caller: options, window
 * and control, status code, headers, terminal URI, flags and the finished ResultJson, plus a
 * stopwatch for elapsed request time. The sequencer writes Code, headers, TerminalUri, Result and
 * Completed, and OuterWatcher polls Result from outside with a margin beyond the configured
 * timeout.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using RenderGet.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Window = Microsoft.UI.Xaml.Window;

namespace Welbetor.Maui.Xplat
{
    internal class BrowserWindowState: IDisposable
    {
        private Window window;
        private RenderGetOptions rgo;
        private WebView2 webView2;
        /// <summary>
        /// The list is refilled in place by AddHeaders and handed out by reference from
        /// GetSimpleHeaders.
        /// </summary>
        private List<System.Collections.Generic.KeyValuePair<string, string>> simpleHeaders;
        /// <summary>
        /// The stopwatch reads zero until RequestTimerStart, and Stop freezes the elapsed value
        /// that GetRequestSeconds reports.
        /// </summary>
        private System.Diagnostics.Stopwatch responseTimer;

        public BrowserWindowState(Window window, WebView2 webview2, RenderGetOptions rgo)
        {
            webView2 = webview2;
            this.window = window;
            this.rgo = rgo;
            this.simpleHeaders = new();
            this.responseTimer = new System.Diagnostics.Stopwatch();
            this.Completed = false;
            this.Errored = false;
            this.Closed = false;
            this.Result = null;
        }

        public bool Completed { get; set; }
        public bool Errored { get; set; }
        public bool Closed { get; set; }
        public Window? BrowserWindow { get; private set; }
        public ResultJson Result { get; set; }
        public int Code { get; set; }
        public Uri? TerminalUri { get; set; }

        public void RequestTimerStart()
        {
            this.responseTimer.Start();
            return;
        }
        public void RequestTimerStop()
        {
            this.responseTimer.Stop();
            return;
        }
        public double GetRequestSeconds()
        {
            return responseTimer.Elapsed.TotalSeconds;
        }
        public List<KeyValuePair<string, string>> GetSimpleHeaders()
        {
            return this.simpleHeaders;
        }
        public RenderGetOptions GetRenderGetOptions()
        {
            return this.rgo;
        }
        public WebView2 GetWebView2()
        {
            return this.webView2;
        }
        public Window GetWindow()
        {
            return this.window;
        }

        public void AddHeaders(CoreWebView2HttpResponseHeaders webView2Headers)
        {
            if (webView2Headers != null)
            {
                // Clearing first makes a later call replace rather than merge; a null argument
                // keeps earlier headers, and repeated header names stay as separate pairs.
                simpleHeaders.Clear();
                foreach (KeyValuePair<string, string> kvp in webView2Headers)
                {
                    simpleHeaders.Add(kvp);
                }
            }
            return;
        }

        public static async Task<bool> OuterWatcher(BrowserWindowState bws)
        {
            /* WAIT FOR REQUEST TO PROCESS */
            Stopwatch wrapTimer = Stopwatch.StartNew();
            // With a timeout of 30 the watcher gives up after 35 seconds, checking every 100 ms.
            double wrapTimeout = 5 + bws.GetRenderGetOptions().timeout;
            while (bws.Result == null)
            {
                await Task.Delay(100);
                if (wrapTimer.Elapsed.TotalSeconds >= wrapTimeout)
                {
                    // False means Result is still null; the watcher changes no state, so the
                    // caller decides what to do with an unfinished load.
                    return false;
                }
            }
            /* ALL REQUESTS HAVE NOW BEEN HANDLED */
            return true;
        }

        public void Dispose()
        {
            // Only finalization is suppressed; the window, control and stopwatch are not released
            // here.
            GC.SuppressFinalize(this);
            // nothing more to do
            return;
        }
    }
}
