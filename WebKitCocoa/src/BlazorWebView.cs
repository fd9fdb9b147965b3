using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Foundation;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WebKit;

namespace WebKitCocoa;

/// <summary>
/// A native WebKit implementation of <see cref="WebView"/> used by Blazor Hybrid apps.
/// </summary>
[SupportedOSPlatform("macos13.0")]
public class BlazorWebView : WKWebView
{
    // Referenced by the scheme handler ("app") and the web message handler, both
    // of which are created before the manager is. The box is filled in right
    // after construction, well before the web view goes live.
    internal sealed class ManagerRef
    {
        public WebViewManager? Manager;
    }

    private readonly WebViewManager manager;

    // Held in a field so the navigation delegate stays alive as long as the
    // web view does.
    private readonly MainFrameNavigationDelegate navigationDelegate;

    /// <summary>
    /// Creates the web view, pulling its configuration from the provided service provider.
    /// </summary>
    public BlazorWebView(System.IServiceProvider serviceProvider)
        // The scheme handler and the web message handler need the manager, and
        // the manager needs the web view - a box breaks the cycle.
        : this(serviceProvider, new ManagerRef())
    {
    }

    private BlazorWebView(System.IServiceProvider serviceProvider, ManagerRef managerRef)
        : base(CoreGraphics.CGRect.Empty, CreateConfiguration(managerRef, serviceProvider))
    {
        // The manager is created only after base() returns, because it needs this web view; the
        // handlers built in CreateConfiguration reach it through the box instead.
        manager = new WebViewManager(this, serviceProvider);
        // Until this runs, Manager is null, so any scheme request fails with "not ready" and any
        // bridge message is dropped.
        managerRef.Manager = manager;
        // Both values come from the service provider; a missing BlazorWebViewOptions throws here,
        // while a missing logger or null OpenExternally is tolerated.
        navigationDelegate = new MainFrameNavigationDelegate(
            serviceProvider.GetRequiredService<BlazorWebViewOptions>().OpenExternally,
            serviceProvider.GetService<ILogger<WebViewManager>>());
        NavigationDelegate = navigationDelegate;

        // Stretch to fill the container, and kick off the initial render.
        AutoresizingMask = AppKit.NSViewResizingMask.WidthSizable | AppKit.NSViewResizingMask.HeightSizable;
        // Start must come last, after the box and the navigation delegate are set, since it queues
        // the root mount and triggers the first load.
        manager.Start();
    }

    /// <summary>
    /// Enables or disables the Web Inspector for the web view.
    /// </summary>
    public void SetDeveloperExtrasEnabled(bool enabled)
        => Configuration.Preferences.SetValueForKey(NSNumber.FromBoolean(enabled), new NSString("developerExtrasEnabled"));

    /// <summary>
    /// Disposes the Blazor renderer, ending all components and the render loop.
    /// Run this before disposing the web view itself.
    /// </summary>
    public ValueTask DisposeManagerAsync() => manager.DisposeAsync();

    /// <summary>
    /// Runs inside the base constructor call, before any instance field is assigned, so it may only
    /// use its arguments.
    /// </summary>
    private static WKWebViewConfiguration CreateConfiguration(ManagerRef managerRef,
        System.IServiceProvider serviceProvider)
    {
        WKWebViewConfiguration configuration = new();
        ILogger<WebViewManager>? logger = serviceProvider.GetService<ILogger<WebViewManager>>();

        // Serves the Blazor content files under app://localhost.
        configuration.SetUrlSchemeHandler(new SchemeHandler(managerRef, logger), WebViewManager.Scheme);

        // The outgoing half: the JS external.sendMessage shim, and the web
        // message handler ("webview") that receives it.
        WKUserContentController contentController = configuration.UserContentController;
        // Injected at document start so window.external exists before the Blazor framework script
        // runs; the protocol check keeps it off non-app pages, and the true flag limits it to the
        // main frame.
        contentController.AddUserScript(new WKUserScript(
            (NSString)
            "if (location.protocol === \"app:\") {\n" +
            "    window.__receiveMessageCallbacks = [];\n" +
            "\n" +
            "    window.__dispatchMessageCallback = function(message) {\n" +
            "        window.__receiveMessageCallbacks.forEach(function(callback) { callback(message); });\n" +
            "    };\n" +
            "\n" +
            "    window.external = {\n" +
            "        sendMessage: function(message) {\n" +
            "            window.webkit.messageHandlers.webview.postMessage(message);\n" +
            "        },\n" +
            "        receiveMessage: function(callback) {\n" +
            "            window.__receiveMessageCallbacks.push(callback);\n" +
            "        }\n" +
            "    };\n" +
            "}",
            // Only load on app://, and before the blazor framework
            // script
            WKUserScriptInjectionTime.AtDocumentStart,
            true));
        // The name "webview" must match window.webkit.messageHandlers.webview in the script above.
        contentController.AddScriptMessageHandler(new ScriptMessageHandler(managerRef), "webview");

        return configuration;
    }
}
