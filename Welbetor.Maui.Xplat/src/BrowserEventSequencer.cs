/*
 * Drives one WebView2 page load and turns what it observes into a ResultJson stored on the shared
 * BrowserWindowState. InitializeWebview prepares the core and sets the user agent. It wires the
 * request, authentication, response and navigation-completed handlers, starts the request timer,
 * sets the source URI and then waits until the state is completed or the timeout passes. The
 * request-side handlers add an X-Auth-Token header and Basic credentials only for the target
 * authority. The response handler records the first non-redirect status and headers.
 * NavigationCompleted captures markup, performance entries and final location, detaches handlers
 * and sets Result and Completed, which the timeout poll and OuterWatcher observe.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using RenderGet.Core;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WinUIEx;

namespace Welbetor.Maui.Xplat
{
    internal class BrowserEventSequencer : IDisposable
    {
        readonly WebView2 webView2;
        private BrowserWindowState bws;
        /// <summary>
        /// Process-wide counts of sequencers constructed and disposed, incremented in the
        /// constructor and in Dispose respectively.
        /// </summary>
        private static int besCreated = 0;
        private static int besDestroyed = 0;

        public BrowserEventSequencer(WebView2 webView2, BrowserWindowState bws)
        {
            this.webView2 = webView2;
            this.bws = bws;

            // Closing the window is the only trigger for Dispose here, so teardown of the WebView
            // and the state follows the window's lifetime.
            bws.GetWindow().Closed += (o, e) =>
            {
                Dispose();
                return;
            };

            BrowserEventSequencer.besCreated++;
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public async Task InitializeWebview()
        {
            RenderGetOptions rgo = bws.GetRenderGetOptions();
            if (webView2 != null)
            {
                // CoreWebView2 is only usable after this await, so every settings change and
                // handler subscription below depends on it.
                await webView2.EnsureCoreWebView2Async();
                if (rgo.userAgent != null && rgo.userAgent != string.Empty)
                {
                    webView2.CoreWebView2.Settings.UserAgent = rgo.userAgent;
                }

                // The poll task is created before navigation but awaited after it, so it runs
                // alongside the load; it ends when NavigationCompleted sets Completed or elapsed
                // time passes rgo.timeout, and its bool result is discarded.
                var bea = WebviewFormTimeout();
                // The "*" filter with all resource contexts routes every request, including
                // subresources and frames, through WebResourceRequested.
                webView2.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                webView2.CoreWebView2.BasicAuthenticationRequested += WebviewForm_BasicAuthenticationRequested;
                webView2.CoreWebView2.WebResourceRequested += WebviewForm_WebResourceRequested;
                webView2.NavigationCompleted += WebviewForm_NavigationCompleted;
                webView2.CoreWebView2.WebResourceResponseReceived += WebviewForm_WebResourceResponseReceived; // DOES NOT FIRE if no WebResourceRequested filter is specified !? (wow!)
                // The timer starts just before navigation, so elapsed time is measured from the
                // navigation request; before this GetRequestSeconds reads zero.
                bws.RequestTimerStart();
                // Do the navigation
                webView2.Source = rgo.uri;
                await bea;
            }
            return;
        }

        // return true if timeout detected; false otherwise
        protected async Task<bool> WebviewFormTimeout()
        {
            RenderGetOptions rgo = bws.GetRenderGetOptions();
            if (bws.Completed)
            {
                return false;
            }
            // Each pass recurses after a 32 ms delay; with a timeout of 10 this repeats roughly
            // 300 times before returning true, unless Completed becomes true first.
            if (bws.GetRequestSeconds() > rgo.timeout)
            {
                return true;
            }
            else
            {
                await Task.Delay(32); // Task Quantum for 32 ms
                return (await WebviewFormTimeout());
            }
        }

        // used to inject header into both top level and subordinate requests (e.g. requests that resolve the first request, like iframes)
        // see https://learn.microsoft.com/en-us/dotnet/api/microsoft.web.webview2.core.corewebview2.webresourcerequested?view=webview2-dotnet-1.0.1804.49
        protected void WebviewForm_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            RenderGetOptions rgo = bws.GetRenderGetOptions();
            Uri reqUri = new Uri(args.Request.Uri);
            // Authority covers host plus any non-default port, so a request to another host or
            // another port of the same host gets no token.
            if (reqUri.Authority == rgo.uri.Authority)
            {
                if (rgo.xAuthToken != null && rgo.xAuthToken != string.Empty)
                {
                    args.Request.Headers.SetHeader("X-Auth-Token", rgo.xAuthToken);
                }
            }
            return;
        }

        // handle Basic Authentication
        protected void WebviewForm_BasicAuthenticationRequested(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs args)
        {
            
            RenderGetOptions rgo = bws.GetRenderGetOptions();
            // The authorization option is read as "Scheme:Base64Credentials"; when it is absent,
            // nothing is set and WebView2 handles the challenge itself.
            if (rgo.authorization == null || rgo.authorization == string.Empty)
            {
                return;
            }
            if (sender == null)
            {
                return;
            }
            if (sender as CoreWebView2 == null)
            {
                return;
            }
            // Only the main document's source authority is compared, not the authority of the
            // resource that raised the challenge.
            var senderUri = new Uri((sender as CoreWebView2).Source);
            if (senderUri.Authority != rgo.uri.Authority)
            {
                return;
            }
            // The whole option must contain exactly one colon, separating the scheme from the
            // Base64 part.
            string[] authStrings = rgo.authorization.Split(':');
            if (authStrings.Length != 2)
            {
                return;
            }
            string authType = authStrings[0];
            // Convert.FromBase64String throws FormatException on malformed input, and nothing here
            // catches it.
            byte[] authString = Convert.FromBase64String(authStrings[1]);
            string auth = Encoding.UTF8.GetString(authString);
            // The decoded "user:password" must contain exactly one colon, so a password containing
            // a colon leaves the response without credentials.
            string[] creds = auth.Split(":");
            if (creds.Length != 2)
            {
                return;
            }
            args.Response.UserName = creds[0];
            args.Response.Password = creds[1];
            return;
        }

        // handle Response
        protected void WebviewForm_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs args)
        {
            RenderGetOptions rgo = bws.GetRenderGetOptions();

            // Once the state is errored, the handler removes itself so no later response
            // overwrites Code or headers.
            if (bws.Errored)
            {
                webView2.CoreWebView2.WebResourceResponseReceived -= WebviewForm_WebResourceResponseReceived;
                return;
            }

            Uri reqUri = new Uri(args.Request.Uri);
            // A non-HTTP(S) response also detaches the handler, after which later HTTP responses
            // are not recorded.
            if (!(reqUri.Scheme == Uri.UriSchemeHttp || reqUri.Scheme == Uri.UriSchemeHttps))
            {
                webView2.CoreWebView2.WebResourceResponseReceived -= WebviewForm_WebResourceResponseReceived;
                return;
            }
            // A redirect leaves the handler attached so the next hop is examined; for 302 then
            // 200, Code ends as 200 with the 200 response's headers, and the handler detaches.
            List<int> redirectResponses = new() { 301, 302, 303, 307, 308 };
            if (!(redirectResponses.Contains(args.Response.StatusCode)))
            {
                webView2.CoreWebView2.WebResourceResponseReceived -= WebviewForm_WebResourceResponseReceived;
                bws.Code = args.Response.StatusCode;
                bws.AddHeaders(args.Response.Headers);
            }
            return;
        }

        /// <summary>
        /// Builds the result in both outcomes; when Errored, the markup stays empty and the
        /// resource and navigation lists stay "[]".
        /// </summary>
        protected async void WebviewForm_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // effective Content markup (after JavaScript Dom Manipulation)
            string documentHTML = string.Empty;
            string documentResources = "[]";
            string documentNavigation = "[]";

            if (!bws.Errored)
            {
                string ready = string.Empty;
                // Navigation completion can precede a fully loaded document, so readyState is
                // polled about every 64 ms until complete or the configured timeout has elapsed.
                while (ready != "complete" && !(bws.GetRequestSeconds() > bws.GetRenderGetOptions().timeout))
                {
                    await Task.Delay(32); // Task Quantum for 32 ms
                    await Task.Delay(32); // Task Quantum for 32 ms
                    ready = await webView2.ExecuteScriptAsync("document.readyState;");
                    ready = ready.Trim('\"');
                }
                // Stopping here fixes the elapsed seconds reported in ResultJson to the load time,
                // excluding the script calls that follow.
                bws.RequestTimerStop();

                var documentContentJson = await webView2.ExecuteScriptAsync("document.documentElement.outerHTML;");
                // The script result is a JSON string literal; Regex.Unescape turns its backslash
                // escapes back into characters.
                documentHTML = Regex.Unescape(documentContentJson);
                // This drops the first and last characters, the surrounding quotes: a 12-character
                // result keeps characters 1 through 10.
                documentHTML = documentHTML.AsSpan(1, documentHTML.Length - 1 - 1).ToString();

                // Both performance queries come back as JSON array text and are passed into
                // ResultJson without parsing.
                documentResources = await webView2.ExecuteScriptAsync("performance.getEntriesByType('resource').map((x) => x.toJSON())");
                documentNavigation = await webView2.ExecuteScriptAsync("performance.getEntriesByType('navigation').map((x) => x.toJSON())");

                // WARNING!!! ExecuteScriptAsync is actually a state-changing Async Function
                // i.e. the document.location.* will force a return to the previous page as the document state
                //       be sure to follow up with an asynchronous request back to fully set state to the terminal page
                string documentUrl = await webView2.ExecuteScriptAsync("location.toString()");
                // The script result is a quoted JSON string, so the quotes are removed before
                // TryCreate.
                documentUrl = documentUrl.Trim('\"');
                // If the location cannot be parsed as an absolute URI, TerminalUri keeps whatever
                // value it already had.
                if (Uri.TryCreate(documentUrl, UriKind.Absolute, out Uri terminalUri))
                {
                    bws.TerminalUri = terminalUri;
                }
            }

            /* Object cleanup and event detachment */
            webView2.NavigationCompleted -= WebviewForm_NavigationCompleted;
            // Detaching these prevents handlers from running against this state on any later
            // navigation of the same control.
            webView2.CoreWebView2.BasicAuthenticationRequested -= WebviewForm_BasicAuthenticationRequested;
            webView2.CoreWebView2.WebResourceRequested -= WebviewForm_WebResourceRequested;

            /* Form Result JSON */
            RenderGetOptions rgo = bws.GetRenderGetOptions();
            // GetRequestSeconds returns the value frozen by RequestTimerStop when the document was
            // read, or the running time if it was errored.
            ResultJson rj = new ResultJson(rgo.uri, bws.TerminalUri, bws.Code, bws.GetSimpleHeaders(), bws.GetRequestSeconds(), rgo.timeout, documentHTML, documentResources, documentNavigation);
            bws.Result = rj;
            // Result is assigned before Completed, so OuterWatcher, which checks Result, and the
            // timeout poll, which checks Completed, both see a populated result.
            bws.Completed = true;
            return;
        }

        /// <summary>
        /// Blanks the page, waits for the core, then closes the control before disposing the state;
        /// as async void it cannot be awaited, so callers cannot tell when teardown finishes.
        /// </summary>
        public async void Dispose()
        {
            if (webView2 != null)
            {
                webView2.NavigateToString("about:blank");
                await webView2.EnsureCoreWebView2Async();
                System.GC.Collect();
                webView2.Close();
            }
            if (this.bws != null )
            {
                bws.Dispose();
            }
            BrowserEventSequencer.besDestroyed++;
        }
    }
}
