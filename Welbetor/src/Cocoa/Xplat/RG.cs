using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Welbetor.Crawler;
using Welbetor.Utils;
using Microsoft.Playwright;
using RenderGet.Core;

namespace Welbetor.Cocoa.Xplat;

[SupportedOSPlatform("macos13.0")]

public class RG : IRenderGet
{
    private static readonly SemaphoreSlim InitSemaphore = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim BrowserSemaphore = new SemaphoreSlim(1, 1);

    private static IPlaywright? playwright;
    private static bool playwrightInitialized = false;
    // One browser for the whole host session. Each crawl rents a context from
    // it — contexts are cheap to create and isolated, so crawls still cannot
    // observe each other's state, without paying for a full browser launch
    // on every render.
    private static IBrowser? sharedBrowser;
    private static bool sharedBrowserHeadless;
    private static bool chromiumSandboxUsable = true;

    static RG()
    {
        string UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        PlaywrightUserPath = Path.Combine(UserProfile, "Library", "Application Support", "WelbeTor", "playwright");
        PlaywrightUserBrowsersPath = Path.Combine(PlaywrightUserPath, "browsers");
    }

    public static readonly string PlaywrightUserPath;
    public static readonly string PlaywrightUserBrowsersPath;

    internal static bool CanRender => true;

    public bool IsAvailable() => CanRender;

    public static bool BrowsersInstalled() => PlaywrightBrowsers.Installed(PlaywrightUserBrowsersPath);

    public static async Task EnsurePlaywrightInitialized()
    {
        // This unlocked read is a fast path. The check is repeated under the semaphore, so
        // concurrent first callers create only one Playwright instance.
        if (playwrightInitialized) return;

        await InitSemaphore.WaitAsync();
        try
        {
            if (playwrightInitialized) return;

            Directory.CreateDirectory(PlaywrightUserBrowsersPath);
            // The variable must be set before CreateAsync, so that the driver and the install
            // command look for browsers under the user's Application Support folder.
            Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", PlaywrightUserBrowsersPath);

            // NuGet does not always carry the execute bit onto the driver binaries;
            // launching with a non-executable driver fails with "Permission denied".
            FixDriverPermissions();

            // The flag is set only after creation succeeds. If creation throws, the next caller
            // tries again.
            playwright = await Microsoft.Playwright.Playwright.CreateAsync();
            playwrightInitialized = true;
        }
        finally
        {
            InitSemaphore.Release();
        }
    }

    public static async Task InstallBrowsers()
    {
        await EnsurePlaywrightInitialized();

        // The install runs only when no browsers are found, so repeated calls are cheap.
        if (BrowsersInstalled()) return;

        // Runs the Playwright command-line installer in this process. Because the environment
        // variable is set first, the install lands in PlaywrightUserBrowsersPath.
        int ExitCode = Microsoft.Playwright.Program.Main(new[] { "install", "chromium" });
        if (ExitCode != 0)
        {
            throw new InvalidOperationException($"Browser installation failed with exit code {ExitCode}");
        }
    }

    public static void RemovePlaywrightBrowserFiles()
    {
        try
        {
            // Remove all browser files
            if (!Directory.Exists(PlaywrightUserBrowsersPath)) return;

            foreach (var Dir in Directory.GetDirectories(PlaywrightUserBrowsersPath))
            {
                Directory.Delete(Dir, true);
            }
            foreach (var File in Directory.GetFiles(PlaywrightUserBrowsersPath))
            {
                System.IO.File.Delete(File);
            }

            // The flag is cleared so the next render runs initialisation again.
            playwrightInitialized = false;
        }
        catch (Exception Ex)
        {
            // Any IO failure is rethrown as InvalidOperationException, with the original exception
            // kept as the inner one.
            throw new InvalidOperationException("Failed to uninstall Playwright browsers: " + Ex.Message, Ex);
        }
    }

    /// <summary>
    /// NuGet does not reliably preserve the execute bit on the Playwright driver
    /// binaries, and without it launching the driver fails with "Permission denied".
    /// Add the execute bit to anything under .playwright that should be runnable.
    /// </summary>
    private static void FixDriverPermissions()
    {
        try
        {
            string DriverRoot = Path.Combine(AppContext.BaseDirectory, ".playwright");
            if (!Directory.Exists(DriverRoot)) return;

            // Only files named node, and shell scripts, are made executable; other files under the
            // driver folder keep their modes.
            foreach (string Pattern in new[] { "node", "*.sh" })
            {
                foreach (string FilePath in Directory.GetFiles(DriverRoot, Pattern, SearchOption.AllDirectories))
                {
                    UnixFileMode Mode = File.GetUnixFileMode(FilePath);
                    UnixFileMode Want = Mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
                    // Files that already have all three execute bits are left untouched.
                    if (Mode != Want)
                    {
                        File.SetUnixFileMode(FilePath, Want);
                    }
                }
            }
        }
        catch (Exception Ex)
        {
            // A failure here is only logged. Initialisation carries on, and the launch reports its
            // own error.
            Console.WriteLine("[RG] could not normalise driver permissions: " + Ex.Message);
        }
    }

    // The outer deadline is independent of how the Playwright timeouts are set
    // or behave, so a render that hangs still returns a timeout failure.
    public RenderGet.Core.ResultJson RenderGetWrapper(RenderGet.Core.RenderGetOptions rgo)
    {
        double outerMilliseconds = rgo.timeoutRequest + 10;
        try
        {
            // Blocks the calling thread until the render finishes or the outer deadline passes.
            return RenderGetWrapperAsync(rgo, TimeSpan.FromSeconds(outerMilliseconds)).GetAwaiter().GetResult();
        }
        catch (Exception ExceptionContext)
        {
            Console.WriteLine("RenderGet error: " + ExceptionContext.Message);
            // Any exception that escapes the render is reported to the client as the timeout
            // shape.
            return TimeoutFailure(rgo);
        }
    }

    /// <summary>
    /// The synchronous entry point's async half: runs the render under the outer
    /// deadline and turns a cancelled render into a timeout failure.
    /// </summary>
    private async Task<ResultJson> RenderGetWrapperAsync(RenderGet.Core.RenderGetOptions rgo, TimeSpan outerTimeout)
    {
        using CancellationTokenSource cts = new CancellationTokenSource(outerTimeout);
        try
        {
            return await RenderGetAsync(rgo, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return TimeoutFailure(rgo);
        }
    }

    /// <summary>
    /// The client-visible failure for an outer timeout: a 524 the client can act
    /// on, with no signal header.
    /// </summary>
    private static ResultJson TimeoutFailure(RenderGet.Core.RenderGetOptions rgo)
    {
        // The final address equals the requested one, the load time is 0, the HTML is empty, and
        // both timing arrays are "[]".
        return new ResultJson(rgo.uri, rgo.uri, 524, new List<KeyValuePair<string, string>>(), 0, rgo.timeoutRequest, string.Empty, "[]", "[]");
    }

    /// <summary>
    /// The client-visible failure for a non-timeout transport error, carrying the
    /// coded signal for the client to translate. The signal travels as a response
    /// header because there is no dedicated field for it.
    /// </summary>
    private static ResultJson NetworkFailure(RenderGet.Core.RenderGetOptions rgo, string signal, double seconds)
    {
        return new ResultJson(rgo.uri, rgo.uri, 524, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("X-WelbeTor", signal) }, seconds, rgo.timeoutRequest, string.Empty, "[]", "[]");
    }

    /// <summary>
    /// Returns the shared browser, launching one if none is running — and
    /// relaunching if the headless setting changed.
    /// </summary>
    private static async Task<IBrowser> EnsureBrowserAsync(bool headless, Proxy? proxy)
    {
        await BrowserSemaphore.WaitAsync();
        try
        {
            // A connected browser is reused only when its headless mode matches the request. A
            // disconnected browser, or a change of mode, closes the old one first. The proxy is
            // applied only at launch, so a reused browser keeps the proxy it was launched with.
            if (sharedBrowser is { IsConnected: true } && sharedBrowserHeadless == headless)
            {
                return sharedBrowser;
            }
            // Closing also clears the context pool, because contexts belong to the browser being
            // replaced.
            await CloseSharedBrowserCoreAsync();
            sharedBrowser = await LaunchChromiumAsync(headless, proxy);
            sharedBrowserHeadless = headless;
            return sharedBrowser;
        }
        finally
        {
            BrowserSemaphore.Release();
        }
    }

    private static Proxy? LaunchProxy(RenderGet.Core.RenderGetOptions rgo)
    {
        // An empty proxy server means no proxy. Proxy credentials are passed only when a username
        // is given.
        if (rgo.GetProxyServer() == string.Empty)
        {
            return null;
        }
        return new Proxy
        {
            Server = rgo.GetProxyServer(),
            Username = rgo.proxyUsername == string.Empty ? null : rgo.proxyUsername,
            Password = rgo.proxyUsername == string.Empty ? null : rgo.proxyPassword,
        };
    }

    /// <summary>
    /// Launches chromium, falling back to a launch without the sandbox option if
    /// the sandboxed launch fails. After the first such failure the sandboxed
    /// launch is not attempted again in this process.
    /// </summary>
    private static async Task<IBrowser> LaunchChromiumAsync(bool headless, Proxy? proxy)
    {
        // Once a sandboxed launch has failed in this process, every later launch goes straight to
        // the unsandboxed form.
        if (!chromiumSandboxUsable)
        {
            return await playwright!.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = headless,
                Proxy = proxy,
            });
        }

        try
        {
            return await playwright!.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = headless,
                ChromiumSandbox = true,
                Proxy = proxy,
            });
        }
        catch (PlaywrightException sandboxEx)
        {
            // Any PlaywrightException from the sandboxed launch leads here. If this retry also
            // fails, its exception goes to the caller and the flag stays true.
            IBrowser browser = await playwright!.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = headless,
                Proxy = proxy,
            });
            // Cached after the first successful recovery launch, so later
            // launches skip the failing sandboxed attempt. The launches are
            // serialised, so writing the flag needs no further synchronisation.
            chromiumSandboxUsable = false;
            Console.WriteLine("[RG] WARNING chromium sandbox unavailable, rendering unsandboxed: " + sandboxEx.Message);
            return browser;
        }
    }

    public void RenderSessionEnd()
    {
        // Fire and forget: the caller does not wait for the close, and any exception from it is
        // not observed.
        _ = CloseSharedBrowserAsync();
    }

    private static async Task CloseSharedBrowserAsync()
    {
        await BrowserSemaphore.WaitAsync();
        try
        {
            await CloseSharedBrowserCoreAsync();
        }
        finally
        {
            BrowserSemaphore.Release();
        }
    }

    private static async Task CloseSharedBrowserCoreAsync()
    {
        // Safe to call with no browser, so it is used both before a launch and at shutdown.
        if (sharedBrowser is null) return;
        try
        {
            await sharedBrowser.CloseAsync();
        }
        catch
        {
            // Nothing to recover; the driver is already gone.
        }
        // The reference is dropped even if CloseAsync failed, so the next request launches a fresh
        // browser.
        sharedBrowser = null;
        RenderContextPool.Clear();
    }

    public Task<ResultJson> RenderGetAsync(RenderGet.Core.RenderGetOptions rgo)
    {
        return RenderGetAsync(rgo, CancellationToken.None);
    }

    /// <summary>
    /// Cancellable core. Cancelling ct closes the page, and the pool lease is
    /// returned through RenderContextPool.ReleaseAsync. rgo.timeoutRequest stays
    /// the internal page-level budget; ct is the outer one.
    /// </summary>
    private async Task<ResultJson> RenderGetAsync(RenderGet.Core.RenderGetOptions rgo, CancellationToken ct)
    {
        // Every render goes through initialisation, so a render after Shutdown or after the
        // browser files are removed starts the driver again.
        await EnsurePlaywrightInitialized();
        var timer = Stopwatch.StartNew();

        RenderContext? renderContext = null;
        IPage? page = null;
        bool roomForMore = false;
        try
        {
            // ONE browser, shared.
            IBrowser browser = await EnsureBrowserAsync(rgo.minimized, LaunchProxy(rgo));

            // The caller's user agent is used only when it is present and no longer than 512
            // characters; otherwise the crawler's own Client.UserAgent applies. The context is
            // rented per crawl, so cookies and storage from one crawl are not visible in another.
            renderContext = await RenderContextPool.RentAsync(browser, (string.IsNullOrEmpty(rgo.userAgent) || rgo.userAgent.Length > 512) ? Client.UserAgent : rgo.userAgent);
            page = await renderContext.Context.NewPageAsync();
            // Cancelling closes the page, so a pending Playwright call returns.
            await using CancellationTokenRegistration cancellation = ct.Register(() =>
            {
                try { page.CloseAsync(); }
                catch { }
            });

            // Incoming authentication credentials, for sources that require them.
            // X-Auth-Token forwards as-is; Authorization is reassembled as
            // "$Type $Value" from the colon-split the client sends.
            Dictionary<string, string> headers = GetCredentials(rgo);

            // Credential rewrite, conditioned on the request's target. A header
            // handler would add the headers to every request the page makes -
            // cross-origin subresources and iframes included.
            if (headers.Count > 0)
            {
                // Seconds are converted to milliseconds for Playwright; for example, a
                // timeoutRequest of 30 gives 30000.
                float fetchTimeout = (float)(rgo.timeoutRequest * 1000);
                // The route is registered only when there are credentials to send. Without it,
                // requests go out unmodified.
                await page.RouteAsync("**/*", route => RouteCredentialedAsync(route, rgo.uri, headers, fetchTimeout));
            }

            // The crawled server's own journey: main-frame, http(s) navigation
            // requests only, capped at 50.
            List<Uri> navigationStarts = new List<Uri>();
            page.Request += (_, request) =>
            {
                // Only navigations of the main frame count, so iframe loads do not appear as
                // redirects of the crawled page. Only http and https addresses are kept, so
                // about:blank, data: and similar schemes never enter the redirect chain.
                if (request.IsNavigationRequest && ReferenceEquals(request.Frame, page.MainFrame) && navigationStarts.Count <= 50 && Uri.TryCreate(request.Url, UriKind.Absolute, out Uri? started) && (started.Scheme == Uri.UriSchemeHttp || started.Scheme == Uri.UriSchemeHttps))
                {
                    navigationStarts.Add(started);
                }
            };

            // Use Stopwatch for precise timing.
            Stopwatch pageLoadTimer = Stopwatch.StartNew();

            // Load the page
            IResponse? response = null;
            bool navigationFinished = true;
            var pageOptions = new PageGotoOptions
            {
                Timeout = (float)(rgo.timeoutRequest * 1000),
                WaitUntil = WaitUntilState.Load
            };

            try
            {
                response = await page.GotoAsync(rgo.uri.AbsoluteUri, pageOptions);
                // The post-ready wait is measured against the same stopwatch as the navigation, so
                // both share one request budget.
                await WaitForPostReadyAsync(page, rgo, pageLoadTimer);
            }
            catch (TimeoutException)
            {
                // Timeout is still a success - we have a partial page.
                // The 524 status will tell the client it's partial.
                navigationFinished = false;
                // A navigation that timed out did not return a response, so none must
                // be reported.
                response = null;
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // The Playwright operations above raise their own error when
                // cancellation closes the page under them; the OCE is the
                // meaningful signal to the caller. Only when ct was actually
                // cancelled — a real load error must still reach the caller as one.
                throw new OperationCanceledException(ct);
            }

            // Enforce the outer bound from here, so no result is produced for a
            // request already declared over.
            ct.ThrowIfCancellationRequested();

            // Calculate load time.
            pageLoadTimer.Stop();
            TimeSpan loadTime = pageLoadTimer.Elapsed;
            // With no response, for example after a timeout, the status is 524 and the header list
            // is empty.
            var statusCode = response?.Status ?? 524;

            var headersList = response?.Headers.ToList() ?? new List<KeyValuePair<string, string>>();

            // Get final URL - handles JavaScript redirects automatically.
            // TryCreate rather than the constructor: an about:blank or unparsable
            // final URL must not throw past the cleanup block. The fallback
            // matches the crawled URL.
            Uri.TryCreate(page.Url, UriKind.Absolute, out Uri? derivedFinalUrl);

            // Get content
            string outerHtml = await page.ContentAsync();

            // Generate performance logs for server-initiated delay analysis (backend only)
            string resources = await GetPerformanceData(page, "resource");
            string navigation = await GetPerformanceData(page, "navigation");

            // Only a navigation that finished within its budget marks the context as fit for
            // reuse. A context whose page timed out is handed back with false, so the pool can act
            // on that.
            roomForMore = navigationFinished;

            var result = new ResultJson(
                rgo.uri,
                derivedFinalUrl ?? rgo.uri,
                statusCode,
                headersList,
                loadTime.TotalSeconds,
                rgo.timeoutRequest,
                outerHtml,
                resources,
                navigation);

            // The redirect chain is built from the recorded navigation starts, ending at the final
            // address.
            result.__meta__.requestRedirects = RenderGet.Core.Utils.GetRedirects(navigationStarts, derivedFinalUrl);
            return result;
        }
        catch (Exception Ex) when (!ct.IsCancellationRequested)
        {
            // A transport-level failure, not a provider returning an HTTP status. The
            // reason is encoded as a coded prefix on the exception message, which is
            // matched here and passed on as a signal. Without it the client cannot
            // tell a refused connection from one that simply hung.
            string? signal = RenderNetworkError.GetSignal(Ex.Message);
            if (signal != null)
            {
                // The elapsed time is taken from the start of the whole render, so it includes
                // launch and context rental.
                return NetworkFailure(rgo, signal, timer.Elapsed.TotalSeconds);
            }

            // If the page failed to load entirely, return the 524 timeout shape.
            return TimeoutFailure(rgo);
        }
        finally
        {
            if (renderContext is not null)
            {
                // Runs on success, failure and cancellation alike, so every rented context goes
                // back to the pool together with its page.
                await RenderContextPool.ReleaseAsync(renderContext, page, roomForMore);
            }
        }
    }

    /// <summary>
    /// Turns the caller's two credential inputs into the header map the
    /// credential route attaches: X-Auth-Token forwarded as-is, and
    /// Authorization reassembled as "Type Value" from the colon-split the
    /// client sends, only for the Basic and Bearer types.
    /// </summary>
    private static Dictionary<string, string> GetCredentials(RenderGet.Core.RenderGetOptions rgo)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(rgo.xAuthToken))
        {
            headers["X-Auth-Token"] = rgo.xAuthToken;
        }
        if (!string.IsNullOrEmpty(rgo.authorization))
        {
            // Splits on the first colon only, so a value that contains colons stays whole; for
            // example, "Bearer:a:b" gives the type "Bearer" and the value "a:b".
            string[]? bearer = rgo.authorization.Split(':', 2);
            if (bearer != null && bearer.Length == 2)
            {
                string type = bearer[0];
                string value = bearer[1];
                // Any type other than Basic or Bearer, or input with no colon, produces no
                // Authorization header. The type keeps the letter case the caller sent.
                if (type.Equals("Basic", StringComparison.OrdinalIgnoreCase) || type.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
                {
                    headers["Authorization"] = $"{type} {value}";
                }
            }
        }
        return headers;
    }

    /// <summary>
    /// If a post-render wait is configured, waits for network idle, bounded by
    /// that wait, the remaining request budget and 60 seconds, then returns
    /// whatever has loaded.
    /// </summary>
    private static async Task WaitForPostReadyAsync(IPage page, RenderGet.Core.RenderGetOptions rgo, Stopwatch stopwatch)
    {
        // Written as a negated comparison so that zero, negative values and NaN all skip the wait.
        if (!(rgo.timeoutPostJsRenderedReady > 0))
        {
            return;
        }
        double remaining = rgo.timeoutRequest - stopwatch.Elapsed.TotalSeconds;
        if (!(remaining > 0))
        {
            return;
        }
        // Takes the smallest of the three limits; for example, a wait of 90, 20 seconds remaining,
        // and the cap of 60 give 20.
        double bounded = Math.Min(rgo.timeoutPostJsRenderedReady, Math.Min(remaining, 60));
        try
        {
            await page.WaitForLoadStateAsync(LoadState.NetworkIdle, new PageWaitForLoadStateOptions
            {
                Timeout = (float)(bounded * 1000)
            });
        }
        catch (TimeoutException)
        {
            // Settling time elapsed; return what the load has produced.
        }
    }

    /// <summary>
    /// The credential route handler. Never throws and never stalls: any failure
    /// aborts the request rather than leaving the navigation hanging.
    /// </summary>
    private static async Task RouteCredentialedAsync(IRoute route, Uri firstParty, Dictionary<string, string> credentials, float fetchTimeout)
    {
        try
        {
            // Requests to any target that AuthScope does not allow for the crawled address
            // continue without the credentials. An unparsable address takes the same path, so
            // credentials never go to a third-party origin.
            if (!Uri.TryCreate(route.Request.Url, UriKind.Absolute, out Uri? target) || !RenderGet.Core.AuthScope.Allows(firstParty, target))
            {
                await route.ContinueAsync();
                return;
            }
            // Fetched rather than route.ContinueAsync(), so redirects are not
            // followed with the credentials attached.
            Dictionary<string, string> headers = new Dictionary<string, string>(route.Request.Headers, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> credential in credentials)
            {
                // The caller's credentials replace any header of the same name,
                // case-insensitively, that the page set itself.
                headers[credential.Key] = credential.Value;
            }
            // The encoding list is fixed, so the fetch never receives an encoding outside these
            // three.
            headers["accept-encoding"] = "gzip, deflate, br";
            // MaxRedirects of 0 means a redirect response is handed to the browser as it is. The
            // browser then follows it as a new request, which passes through this route again and
            // is checked against AuthScope once more.
            IAPIResponse response = await route.FetchAsync(new RouteFetchOptions
            {
                Headers = headers,
                MaxRedirects = 0,
                Timeout = fetchTimeout
            });
            // The fetched body is already decoded, so the encoding and length
            // headers no longer describe it.
            Dictionary<string, string> responseHeaders = new Dictionary<string, string>(response.Headers, StringComparer.OrdinalIgnoreCase);
            // Without this, the browser would try to decode an already decoded body, or trust a
            // length that no longer matches it.
            responseHeaders.Remove("content-encoding");
            responseHeaders.Remove("content-length");
            await route.FulfillAsync(new RouteFulfillOptions
            {
                Response = response,
                Headers = responseHeaders
            });
        }
        catch (Exception Ex) when (Ex is PlaywrightException || Ex is TimeoutException)
        {
            // Ex.Message and the URL stay out of logs: the URL may carry secret
            // query parameters.
            try
            {
                await route.AbortAsync();
            }
            catch
            {
                // Nothing to recover; the navigation is already over.
            }
        }
    }

    private static async Task<string> GetPerformanceData(IPage page, string type)
    {
        try
        {
            // Serialises reduced projections of PerformanceResourceTiming /
            // PerformanceNavigationTiming entries rather than the raw Chromium objects.
            string script = type == "resource" ?
                @"JSON.stringify(performance.getEntriesByType('resource').map(r => ({
    name: r.name,
    startTime: r.startTime,
    duration: r.duration,
    transferSize: r.transferSize || 0
})))" :
                @"JSON.stringify(performance.getEntriesByType('navigation').map(n => ({
    type: n.type,
    startTime: n.startTime,
    duration: n.duration,
    domContentLoadedEventEnd: n.domContentLoadedEventEnd,
    loadEventEnd: n.loadEventEnd
})))";

            // A null result from the script becomes "[]". Any failure also returns "[]", so timing
            // data never fails a render.
            return await page.EvaluateAsync<string>(script) ?? "[]";
        }
        catch
        {
            return "[]";
        }
    }

    public static void Shutdown()
    {
        try
        {
            // Graceful browser close before the driver is torn down, so Chromium
            // is not left running.
            CloseSharedBrowserAsync().Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // Nothing to recover; the driver is being disposed next regardless.
        }
        playwright?.Dispose();
        playwright = null;
        // The flag is cleared so that a later render creates a new Playwright instance.
        playwrightInitialized = false;
    }
}
