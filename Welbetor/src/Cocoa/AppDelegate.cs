/*
 * Starts the .NET generic host with the app's services, builds the AppKit menu bar and one window
 * whose content is a BlazorWebView, and tears these down on termination. DidFinishLaunching runs
 * in a fixed order: the host is built and published through ServiceHelper.Default, then started,
 * then the menu and window are created from its services. The window and webView fields are shared
 * by the reopen handler, the menu actions and the zoom helpers, which check them for null.
 * WillTerminate runs ShutdownOnce, whose guard makes any later call return at once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;

using AppKit;
using CoreGraphics;
using Foundation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WebKit;
using ObjCRuntime;
using WebKitCocoa;

using Welbetor.Utils;
using Welbetor.ViewModels;
using Welbetor.Cocoa.Xplat;

namespace Welbetor.Cocoa;

// The native AppKit shell around the Blazor app, which runs in-process inside a BlazorWebView.
[Register(nameof(AppDelegate))]
[SupportedOSPlatform("macos13.0")]
internal sealed class AppDelegate : NSApplicationDelegate
{
    /// <summary>
    /// Set in DidFinishLaunching; BuildWindow dereferences it with '!', so BuildHost must run
    /// before BuildWindow.
    /// </summary>
    private IHost? host;
    private NSWindow? window;
    private BlazorWebView? webView;
    /// <summary>
    /// 0 until ShutdownOnce first runs, then 1 for good; it is swapped atomically so only one
    /// caller gets past the guard.
    /// </summary>
    private int shutdownState;

    public override void DidFinishLaunching(NSNotification notification)
    {
        host = BuildHost();
        // Published from the built provider before Start, so it is already set while the host
        // starts.
        ServiceHelper.Default = new ServiceHelper(host.Services);
        // The crawler's JavaScript path renders through RGD's delegate: handed to the renderer once
        // its browser is installed, else left unset.
        RGD.RenderGetDelegate = Welbetor.Crawler.RenderGetProxy.IsAvailable() ? Welbetor.Crawler.RenderGetProxy.Invoke : null;

        // The synchronous Start blocks until the host's startup completes, and only then is the
        // theme provider resolved and handed to Options.
        host.Start();
        Welbetor.ViewModels.Options.SetThemeProvider(host.Services.GetRequiredService<IThemeProvider>());

        BuildMainMenu();
        BuildWindow();

        // From macOS 14 the parameterless Activate is used; older systems take the
        // ignoring-other-apps call below.
        if (OperatingSystem.IsMacOSVersionAtLeast(14, 0, 0))
        {
            NSApplication.SharedApplication.Activate();
        }
        else
        {
            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        }
    }

    /// <summary>
    /// Closing the one window quits the app, which ends in WillTerminate and ShutdownOnce.
    /// </summary>
    public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => true;

    /// <summary>
    /// With no visible window, a reopen brings back the existing window rather than building a new
    /// one; returning true keeps AppKit's default reopen handling.
    /// </summary>
    public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
    {
        if (!hasVisibleWindows)
        {
            window?.MakeKeyAndOrderFront(null);
        }

        return true;
    }

    public override void WillTerminate(NSNotification notification) => ShutdownOnce();

    private IHost BuildHost()
    {
        var builder = Host.CreateApplicationBuilder();

        var configuration = Settings.GetConfiguration();
        // Settings' configuration is added after the builder's default sources, so its keys take
        // precedence on conflict.
        builder.Configuration.AddConfiguration(configuration);

        // Every form, view and platform service is a singleton, so all Blazor components resolve
        // the same instance of each.
        builder.Services.AddSingleton<ApiCrawlsForm>();
        builder.Services.AddSingleton<ApiProjectsForm>();
        builder.Services.AddSingleton<ApiResourcesForm>();
        builder.Services.AddSingleton<SearchForm>();
        builder.Services.AddSingleton<FeedbackForm>();
        builder.Services.AddSingleton<LicenseValidationForm>();
        builder.Services.AddSingleton<AddProjectSettingsHeaderForm>();
        builder.Services.AddSingleton<AddProjectSettingsDisallowForm>();
        builder.Services.AddSingleton<Menu>();
        builder.Services.AddSingleton<News>();
        builder.Services.AddSingleton<Projects>();
        builder.Services.AddSingleton<Crawl>();
        builder.Services.AddSingleton<Search>();
        builder.Services.AddSingleton<IOpenInBrowser, OpenInBrowser>();
        builder.Services.AddSingleton<IFileSaveDialogue, FileSaveDialogue>();
        builder.Services.AddSingleton<ISecretVault, KeychainSecretVault>();
        builder.Services.AddSingleton<INetworkStatus, NetworkStatus>();
        builder.Services.AddSingleton<IHttpHandler, HttpHandler>();
        builder.Services.AddSingleton<IThemeProvider, ThemeProvider>();
        builder.Services.AddSingleton<IPlatform, Platform>();
        builder.Services.AddSingleton<IUserLicense, UserLicense>();
        builder.Services.AddSingleton<IRenderGetDependencies, RenderGetDependencies>();
        builder.Services.AddSingleton<IRenderGet, RG>();

        builder.Logging.AddConsole();
        // Off by default: WELBETOR_WEBVIEW_DEBUG=1 brings the WebKitCocoa debug events to the
        // console for diagnosing the packaged app from a shell.
        if (Environment.GetEnvironmentVariable("WELBETOR_WEBVIEW_DEBUG") == "1")
        {
            builder.Logging.AddFilter("WebKitCocoa", LogLevel.Debug);
        }

        // Links the Blazor app opens externally are passed to Openers.ExternalUrl as absolute URI
        // strings.
        builder.Services.AddBlazorWebViewOptions(new()
        {
            RootComponent = typeof(App),
            HostPath = Program.HostPagePath,
            OpenExternally = uri => Openers.ExternalUrl(uri.AbsoluteUri),
        });

        return builder.Build();
    }

    private void BuildWindow()
    {
        // The 1028×800 frame applies only when no saved frame exists; the check after ContentView
        // is assigned decides that.
        window = new NSWindow(new CGRect(0, 0, 1028, 800), NSWindowStyle.Titled
                | NSWindowStyle.Closable
                | NSWindowStyle.Miniaturizable
                | NSWindowStyle.Resizable,
            NSBackingStore.Buffered,
            false)
        {
            Title = "WelbeTor",
            MinSize = new CGSize(760, 560),
            TabbingMode = NSWindowTabbingMode.Disallowed,
        };

        // With an autosave name, AppKit stores the window frame in user defaults as it moves or
        // resizes.
        window.FrameAutosaveName = "WelbeTorMainWindow";

        webView = new(host!.Services);
        // The webview inspector is enabled only when the user's licence supports
        // AppFeature.DeveloperTools.
        webView.SetDeveloperExtrasEnabled(
            host.Services.GetRequiredService<IUserLicense>().Supports(AppFeature.DeveloperTools));

        window.ContentView = webView;
        // SetFrameUsingName returns false when nothing has been saved yet, for example on first
        // launch, and the window is centred instead.
        if (!window.SetFrameUsingName(window.FrameAutosaveName))
        {
            window.Center();
        }
        window.MakeKeyAndOrderFront(null);
    }

    private void BuildMainMenu()
    {
        var main = new NSMenu();

        var appItem = new NSMenuItem();
        main.AddItem(appItem);
        var appMenu = new NSMenu();
        appItem.Submenu = appMenu;
        // Items built with a selector and no target are sent along the responder chain, where
        // NSApplication or the key window handles them.
        appMenu.AddItem(new NSMenuItem("About WelbeTor", new Selector("orderFrontStandardAboutPanel:"), string.Empty));
        appMenu.AddItem(NSMenuItem.SeparatorItem);
        // Command-, opens the options page through Navigate.
        appMenu.AddItem(new NSMenuItem("Settings…", ",", (_, _) => this.Navigate("/options/")));
        appMenu.AddItem(NSMenuItem.SeparatorItem);
        var servicesItem = new NSMenuItem("Services");
        var servicesMenu = new NSMenu("Services");
        servicesItem.Submenu = servicesMenu;
        appMenu.AddItem(servicesItem);
        // Registering this menu as ServicesMenu lets AppKit fill it with the system services.
        NSApplication.SharedApplication.ServicesMenu = servicesMenu;
        appMenu.AddItem(NSMenuItem.SeparatorItem);
        appMenu.AddItem(new NSMenuItem("Hide WelbeTor", new Selector("hide:"), "h"));
        // Shares "h" with Hide WelbeTor. The Option modifier tells the two apart:
        // Command-Option-H.
        appMenu.AddItem(new NSMenuItem("Hide Others", new Selector("hideOtherApplications:"), "h")
        {
            KeyEquivalentModifierMask = NSEventModifierMask.CommandKeyMask | NSEventModifierMask.AlternateKeyMask,
        });
        appMenu.AddItem(new NSMenuItem("Show All", new Selector("unhideAllApplications:"), string.Empty));
        appMenu.AddItem(NSMenuItem.SeparatorItem);
        appMenu.AddItem(new NSMenuItem("Quit WelbeTor", new Selector("terminate:"), "q"));

        var fileItem = new NSMenuItem();
        main.AddItem(fileItem);
        var fileMenu = new NSMenu("File");
        fileItem.Submenu = fileMenu;
        fileMenu.AddItem(new NSMenuItem("Close", new Selector("performClose:"), "w"));

        var editItem = new NSMenuItem();
        main.AddItem(editItem);
        var editMenu = new NSMenu("Edit");
        editItem.Submenu = editMenu;
        editMenu.AddItem(new NSMenuItem("Undo", new Selector("undo:"), "z"));
        // An uppercase key equivalent implies Shift, giving Command-Shift-Z.
        editMenu.AddItem(new NSMenuItem("Redo", new Selector("redo:"), "Z"));
        editMenu.AddItem(NSMenuItem.SeparatorItem);
        editMenu.AddItem(new NSMenuItem("Cut", new Selector("cut:"), "x"));
        editMenu.AddItem(new NSMenuItem("Copy", new Selector("copy:"), "c"));
        editMenu.AddItem(new NSMenuItem("Paste", new Selector("paste:"), "v"));
        editMenu.AddItem(new NSMenuItem("Delete", new Selector("delete:"), string.Empty));
        editMenu.AddItem(new NSMenuItem("Select All", new Selector("selectAll:"), "a"));

        // View commands drive the webview directly, so they work whatever page it is showing
        // and whether or not it has keyboard focus.
        var viewItem = new NSMenuItem();
        main.AddItem(viewItem);
        var viewMenu = new NSMenu("View");
        viewItem.Submenu = viewMenu;
        viewMenu.AddItem(new NSMenuItem("Reload", "r", (_, _) => this.webView?.Reload()));
        viewMenu.AddItem(NSMenuItem.SeparatorItem);
        viewMenu.AddItem(new NSMenuItem("Actual Size", "0", (_, _) => this.SetZoom(1.0)));
        // Each step multiplies by 1.1, e.g. 1.0 → 1.1 → 1.21; SetZoom clamps the result.
        viewMenu.AddItem(new NSMenuItem("Zoom In", "+", (_, _) => this.SetZoom(this.CurrentZoom * 1.1)));
        // A second Zoom In bound to "=" is hidden, so the menu shows a single Zoom In entry.
        viewMenu.AddItem(new NSMenuItem("Zoom In", "=", (_, _) => this.SetZoom(this.CurrentZoom * 1.1)) { Hidden = true });
        viewMenu.AddItem(new NSMenuItem("Zoom Out", "-", (_, _) => this.SetZoom(this.CurrentZoom / 1.1)));
        viewMenu.AddItem(NSMenuItem.SeparatorItem);
        // Control-Command-F, the usual full-screen shortcut.
        viewMenu.AddItem(new NSMenuItem("Enter Full Screen", new Selector("toggleFullScreen:"), "f")
        {
            KeyEquivalentModifierMask = NSEventModifierMask.ControlKeyMask | NSEventModifierMask.CommandKeyMask,
        });

        var windowItem = new NSMenuItem();
        main.AddItem(windowItem);
        var windowMenu = new NSMenu("Window");
        windowItem.Submenu = windowMenu;
        windowMenu.AddItem(new NSMenuItem("Minimize", new Selector("performMiniaturize:"), "m"));
        windowMenu.AddItem(new NSMenuItem("Zoom", new Selector("performZoom:"), string.Empty));
        windowMenu.AddItem(NSMenuItem.SeparatorItem);
        windowMenu.AddItem(new NSMenuItem("Bring All to Front", new Selector("arrangeInFront:"), string.Empty));

        var helpItem = new NSMenuItem();
        main.AddItem(helpItem);
        var helpMenu = new NSMenu("Help");
        helpItem.Submenu = helpMenu;
        helpMenu.AddItem(new NSMenuItem("WelbeTor Help", "?", (_, _) => Openers.ExternalUrl(Settings.WebsiteHomeUrl)));

        NSApplication.SharedApplication.MainMenu = main;
        // As WindowsMenu, AppKit lists open windows here; as HelpMenu, it adds its help search
        // field.
        NSApplication.SharedApplication.WindowsMenu = windowMenu;
        NSApplication.SharedApplication.HelpMenu = helpMenu;
    }

    /// <summary>
    /// The path goes between single quotes as is, so it must not contain a quote; the completion
    /// handler ignores both result and error.
    /// </summary>
    private void Navigate(string path) =>
        webView?.EvaluateJavaScript("window.location.href = '" + path + "'", (_, _) => { });

    /// <summary>
    /// With no webview, 1.0 is reported, so Zoom In then asks for 1.1.
    /// </summary>
    private double CurrentZoom => webView != null ? (double)webView.PageZoom : 1.0;

    private void SetZoom(double zoom)
    {
        if (webView == null)
        {
            return;
        }

        // The zoom stays between 0.5 and 3.0: 2.9 × 1.1 = 3.19 becomes 3.0, and 0.5 / 1.1 ≈ 0.45
        // becomes 0.5.
        webView.PageZoom = (NFloat)Math.Clamp(zoom, 0.5, 3.0);
    }

    // Runs at most once: stops the renderer, the webview's manager and the host, each with a
    // bounded wait.
    private void ShutdownOnce()
    {
        // Exchange returns the previous value; only the first caller sees 0.
        if (Interlocked.Exchange(ref shutdownState, 1) != 0)
        {
            return;
        }

        try
        {
            // Running RG.Shutdown on the thread pool lets the wait give up after 5 seconds; a
            // timeout or exception is ignored so the later steps still run.
            Task.Run(() => RG.Shutdown()).Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }

        try
        {
            // The webview's manager gets 2 seconds; failures are ignored.
            webView?.DisposeManagerAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        try
        {
            // The host gets 5 seconds to stop, and the outer wait allows 6, one second longer than
            // the host's own timeout.
            host?.StopAsync(TimeSpan.FromSeconds(5)).Wait(TimeSpan.FromSeconds(6));
        }
        catch
        {
        }
    }
}
