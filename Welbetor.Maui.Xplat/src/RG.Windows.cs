/*
 * Renders a URI in a separate WinUI window that hosts a WebView2 and returns the page result. A
 * synchronous wrapper runs that render on the MAUI dispatcher. RenderGetAsync builds the window
 * and hands the WebView2 and options to BrowserWindowState and BrowserEventSequencer. It then
 * polls until the state reports an error or a completed result, and substitutes a 524 result on
 * timeout or when the outer watcher reports false. The static jsCrawlWindow holds the window being
 * rendered, so the wrapper can close it after an exception or when its own deadline passes.
 */
using Welbetor.Fetch;
using Welbetor.Utils;
using Microsoft.Maui.Dispatching;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using RenderGet.Core;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Graphics;
using WinUIEx;
using Frame = Microsoft.UI.Xaml.Controls.Frame;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Window = Microsoft.UI.Xaml.Window;

namespace Welbetor.Maui.Xplat
{
    public class RG : IRenderGet
    {
        /// <summary>
        /// Holds the window of the current render. Code here sets it back to null each time it
        /// closes that window, and RenderGetWrapper reads it to close a leftover window.
        /// </summary>
        private static Window jsCrawlWindow = null;

        [Flags]
        public enum DwmWindowAttribute : uint
        {
            DWMWA_NCRENDERING_ENABLED = 1,
            DWMWA_NCRENDERING_POLICY,
            DWMWA_TRANSITIONS_FORCEDISABLED,
            DWMWA_ALLOW_NCPAINT,
            DWMWA_CAPTION_BUTTON_BOUNDS,
            DWMWA_NONCLIENT_RTL_LAYOUT,
            DWMWA_FORCE_ICONIC_REPRESENTATION,
            DWMWA_FLIP3D_POLICY,
            DWMWA_EXTENDED_FRAME_BOUNDS,
            DWMWA_HAS_ICONIC_BITMAP,
            DWMWA_DISALLOW_PEEK,
            DWMWA_EXCLUDED_FROM_PEEK,
            DWMWA_CLOAK,
            DWMWA_CLOAKED,
            DWMWA_FREEZE_REPRESENTATION,
            DWMWA_LAST
        }

        /// <summary>
        /// Win32 DWM call taking a pointer to the value plus its size in bytes, so the int is
        /// passed by ref.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, DwmWindowAttribute dwAttribute, ref int pvAttribute, int cbAttribute);

        public static bool IsAvailable()
        {
            return true;
        }

        [SupportedOSPlatform("windows10.0.19041")]
        public static async Task<ResultJson> RenderGetAsync(RenderGetOptions rgo)
        {
            Window window = new();

            Microsoft.UI.Xaml.Controls.Page page = new();
            Grid grid = new();
            page.Content = grid;

            PointInt32 hPos = new PointInt32(50, 50);
            // Start position used when rgo.minimized: y = -2400 puts the window far above the top
            // edge of the screen before it is minimized.
            PointInt32 fPos = new PointInt32(50, -2400);

            int cloakAttribute = 1;
            // Sets DWMWA_TRANSITIONS_FORCEDISABLED to 1 for the new window, which turns off DWM
            // transition animations; the size argument is that of an int, 4 bytes.
            DwmSetWindowAttribute(window.GetWindowHandle(), DwmWindowAttribute.DWMWA_TRANSITIONS_FORCEDISABLED, ref cloakAttribute, Marshal.SizeOf(typeof(int)));

            // Registered before the remaining setup, so an exception thrown later still leaves the
            // wrapper a window to close.
            jsCrawlWindow = window;
            if (rgo.minimized)
            {
                window.MoveAndResize(fPos.X, fPos.Y, 1152, 720);
            }
            else
            {
                window.MoveAndResize(hPos.X, hPos.Y, 1152, 720);
            }
            window.Activate();

            WebView2 webview2 = new()
            {
                DefaultBackgroundColor = Windows.UI.Color.FromArgb(255, 30, 30, 30),
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
                MinWidth = 500,
                MinHeight = 350,
            };
            if (webview2 is null)
            {
                throw new Exception("WebView2 unavailable");
            }

            Frame frame = new Frame();
            frame.Content = page;

            int titleMaxLength = 20;
            var titleFix = rgo.uri.AbsoluteUri.Length <= titleMaxLength ? rgo.uri.AbsoluteUri : rgo.uri.AbsoluteUri.Substring(0, titleMaxLength) + "…";
            var icoPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "welbetor.ico");
            if (!System.IO.Path.Exists(icoPath))
            {
                throw new Exception("missing welbetor.ico");
            }

            window.Title = $"WelbeTor [⤓{titleFix}]";
            window.SetIcon(icoPath);
            window.Content = frame;
            // In the minimized case the window is minimized while it is still off screen, and
            // after one yield it is moved to (50, 50) at the same 1152x720 size.
            if (rgo.minimized)
            {
                window.Minimize();
                await Task.Yield();
                window.MoveAndResize(hPos.X, hPos.Y, 1152, 720);
            }

            BrowserWindowState? bws = new(window, webview2, rgo);
            ResultJson result;
            // The nested finally blocks dispose the sequencer first and then the window state,
            // whether the render returns or throws.
            try
            {
                var seq = new BrowserEventSequencer(webview2, bws);
                try
                {
                    // CoreWebView2 creation is awaited before the control joins the grid and
                    // before the sequencer initializes the web view.
                    await bws.GetWebView2().EnsureCoreWebView2Async();

                    grid.Children.Add(webview2);
                    // The continuation runs on the UI context captured here. A false watcher
                    // result stores a 524 result, with the elapsed request seconds as both
                    // timings, then clears jsCrawlWindow and closes the window.
                    BrowserWindowState.OuterWatcher(bws)
                        .ContinueWith(task =>
                        {
                            if (!task.Result)
                            {
                                var stop = bws.GetRequestSeconds();
                                ResultJson r = new(
                                    rgo.uri,
                                    rgo.uri,
                                    524,
                                    new List<KeyValuePair<string, string>>(),
                                    stop, stop,
                                    string.Empty, "[]", "[]"
                                );
                                bws.Result = r;
                                jsCrawlWindow = null;
                                window.Close();
                            }
                        }, TaskScheduler.FromCurrentSynchronizationContext());

                    await seq.InitializeWebview();

                    // The loop stops on an error, or once the state is marked completed and also
                    // holds a result, checking every 32 ms.
                    while (!bws.Errored && !(bws.Completed && bws.Result is not null))
                    {
                        await Task.Delay(32);
                        // With rgo.timeout = 30, the first poll at which GetRequestSeconds()
                        // reaches 30 stores a 524 result and leaves the loop.
                        if (bws.GetRequestSeconds() >= rgo.timeout)
                        {
                            double stop = bws.GetRequestSeconds();
                            ResultJson r = new(
                                rgo.uri,
                                rgo.uri,
                                524,
                                new List<KeyValuePair<string, string>>(),
                                stop, stop,
                                string.Empty, "[]", "[]"
                            );
                            bws.Result = r;
                            break;
                        }
                    }
                    // Reached only when the loop ended through Errored without any result having
                    // been stored.
                    if (bws.Result is null)
                    {
                        throw new Exception($"RenderGet failed to generate a result for {rgo.uri.AbsoluteUri}");
                    }
                    jsCrawlWindow = null;
                    window.Close();
                    result = bws.Result;
                }
                finally
                {
                    if (seq is not null)
                    {
                        seq.Dispose();
                    }
                }
            }
            finally
            {
                if (bws is not null)
                {
                    bws.Dispose();
                }
            }
            return result;
        }

        /*
         * Execute Render Get from inside of windows app, purely
         */
        [SupportedOSPlatform("windows10.0.19041")]
        public static ResultJson RenderGetWrapper(RenderGetOptions rgo)
        {
            bool complete = false;
            double double_default = 0;
            // Default 524 result with zero timings. It is returned when the render throws, when no
            // dispatcher is available, or when the deadline expires first.
            ResultJson result = new(rgo.uri, rgo.uri,
                524,
                new List<KeyValuePair<string, string>>(),
                double_default, double_default,
                string.Empty, "[]", "[]"
            );
            // complete and result are locals shared with the dispatched lambda, which writes them
            // on the dispatcher thread while this thread polls complete.
            Task.Run(() =>
            {
                // I really hope we're in the maui win ui thread
                IDispatcher? dispatcher = MainPage.GetDispatcher();
                // With no dispatcher nothing is dispatched and complete stays false, so the caller
                // waits out the full deadline and gets the default result.
                if (dispatcher is null)
                {
                    return;
                }
                dispatcher.DispatchAsync(async () =>
                {
                    try
                    {
                        result = await RenderGetAsync(rgo);
                    }
                    catch (Exception)
                    {
                        // The exception is swallowed: result keeps its default, and any window
                        // still registered is closed and unregistered.
                        if (jsCrawlWindow != null)
                        {
                            jsCrawlWindow.Close();
                            jsCrawlWindow = null;
                        }
                    }
                    // Set after both success and failure, which releases the polling loop below.
                    complete = true;
                });
            });
            // this sucks it's sooo ductape
            Stopwatch sw = Stopwatch.StartNew();
            // For example, rgo.timeout = 30 gives the calling thread a 40-second ceiling.
            double dt = rgo.timeout + 10; // 10s margin
            while (!complete && sw.Elapsed.TotalSeconds < dt)
            {
                // Blocks the calling thread in 100 ms steps instead of awaiting.
                Task.Delay(100).Wait();
            }
            sw.Stop();

            // Past the deadline, a close of any remaining render window is dispatched, and the
            // default result is returned without waiting for that close.
            if (sw.Elapsed.TotalSeconds >= dt)
            {
                Task.Run(() =>
                {
                    // I really hope we're in the maui win ui thread
                    IDispatcher? dispatcher = MainPage.GetDispatcher();
                    if (dispatcher is null)
                    {
                        return;
                    }
                    dispatcher.DispatchAsync(async () =>
                    {
                        if (jsCrawlWindow != null)
                        {
                            jsCrawlWindow.Close();
                            jsCrawlWindow = null;
                            await Task.Yield();
                        }
                    });
                });
            }
            return result;
        }
    }
}
