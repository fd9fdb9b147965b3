/*
 * Reuses Playwright browser contexts across renders. RentAsync pops an idle context that matches
 * the browser and user agent, or creates one, and ReleaseAsync resets a cleanly finished context
 * before pushing it back, closing it otherwise.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Microsoft.Playwright;

namespace Welbetor.Cocoa.Xplat
{
    [SupportedOSPlatform("macos13.0")]
    internal static class RenderContextPool
    {
        private static readonly ConcurrentStack<RenderContext> Idle = new();

        private const int MaxRendersPerContext = 100;

        private const string SiteStorageTypes =
            "local_storage,indexeddb,cache_storage,service_workers,file_systems,websql";

        public static async Task<RenderContext> RentAsync(IBrowser browser, string userAgent)
        {
            while (Idle.TryPop(out var rendering))
            {
                // Contexts that don't match or whose browser has disconnected are closed, not
                // pushed back, so a rent drains them from the stack.
                if (ReferenceEquals(rendering.Browser, browser) && rendering.Browser.IsConnected && rendering.UserAgent == userAgent)
                {
                    rendering.Renders++;
                    return rendering;
                }

                try { await rendering.Context.CloseAsync(); } catch { }
            }

            var context = await browser.NewContextAsync(new BrowserNewContextOptions
            {
                UserAgent = userAgent,
                AcceptDownloads = false,
                ServiceWorkers = ServiceWorkerPolicy.Block,
            });

            return new RenderContext(context, browser, userAgent);
        }

        public static async Task ReleaseAsync(RenderContext rendering, IPage? page, bool clean)
        {
            // With Renders starting at 1 and rising per reuse, the limit of 100 lets one context
            // serve 100 renders before it is closed.
            if (clean && page != null && !page.IsClosed && rendering.Renders < MaxRendersPerContext && rendering.Browser.IsConnected)
            {
                try
                {
                    await ResetAsync(rendering, page);
                    Idle.Push(rendering);
                    return;
                }
                catch { }
            }

            // Reached when a reset fails or any reuse condition is unmet; close errors are
            // ignored.
            try { await rendering.Context.CloseAsync(); } catch { }
        }

        public static void Clear()
        {
            // Only drops idle references; their contexts are not closed.
            Idle.Clear();
        }

        private static async Task ResetAsync(RenderContext rendering, IPage page)
        {
            // The page moves to a blank document before its recorded origins' storage is cleared.
            await page.GotoAsync("about:blank", new PageGotoOptions { Timeout = 5000 });

            var cdp = await rendering.Context.NewCDPSessionAsync(page);
            try
            {
                foreach (var origin in rendering.TakeOrigins())
                {
                    await cdp.SendAsync("Storage.clearDataForOrigin", new Dictionary<string, object?>
                    {
                        ["origin"] = origin,
                        ["storageTypes"] = SiteStorageTypes,
                    });
                }
            }
            finally
            {
                // Detached in finally so a failing clear still releases the CDP session.
                await cdp.DetachAsync();
            }

            await rendering.Context.ClearCookiesAsync();

            // Closes every page, the passed one included, looping over a copy of the list.
            foreach (var other in rendering.Context.Pages.ToList())
            {
                await other.CloseAsync();
            }
        }
    }
}
