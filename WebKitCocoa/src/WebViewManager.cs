using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using Foundation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using WebKit;
using System.Web;

namespace WebKitCocoa;

/// <summary>
/// Drives a Blazor render cycle inside a WebKit WebView. Simple, for now...
/// </summary>
[SupportedOSPlatform("macos13.0")]
internal sealed class WebViewManager : Microsoft.AspNetCore.Components.WebView.WebViewManager
{
    // The origin the app is served from.
    internal static readonly Uri BaseUri = new("app://localhost/");

    internal const string Scheme = "app";

    private readonly WKWebView webView;
    private readonly Type rootComponent;
    private readonly string relativeHostPath;
    private readonly ILogger<WebViewManager>? logger;

    public WebViewManager(WKWebView webView, System.IServiceProvider serviceProvider) :
        this(webView, serviceProvider, serviceProvider.GetRequiredService<BlazorWebViewOptions>())
    {
    }

    private WebViewManager(WKWebView webView, System.IServiceProvider serviceProvider, BlazorWebViewOptions options) :
        base(serviceProvider,
            // Pump the main queue
            new MainQueueDispatcher(),
            BaseUri,
            new PhysicalFileProvider(options.ContentRoot),
            new JSComponentConfigurationStore(),
            options.RelativeHostPath)
    {
        this.webView = webView;
        rootComponent = options.RootComponent;
        relativeHostPath = options.RelativeHostPath;
        logger = serviceProvider.GetService<ILogger<WebViewManager>>();
    }

    /// <summary>
    /// Queues the mount of the root component on the dispatcher, then
    /// navigates the web view to the app's start page.
    /// </summary>
    public void Start()
    {
        // The mount is only queued; on the main thread it starts inline and runs until its first
        // await, then Navigate follows right away. A failure is logged and leaves the page blank.
        Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await AddRootComponentAsync(rootComponent, "#app", ParameterView.Empty);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to add root component {Component} to #app; webview will be blank", rootComponent.Name);
            }
        });
        Navigate("/");
    }

    internal bool TryServe(Uri uri, out int statusCode, out string statusMessage, out Stream content,
        out IDictionary<string, string> headers)
    {
        // The BlazorView document lives at <relativeHostPath> below the root.
        string requested = uri.AbsolutePath == "/"
            ? uri.ToString() + relativeHostPath
            : uri!.ToString();
        // A page route loaded in full (Settings… sets window.location to /options/, Reload reloads
        // the current route) has no file of its own: a path without a file extension falls back
        // to the host page, which routes it; a missing file (with an extension) is still a 404.
        return TryGetResponseContent(requested, allowFallbackOnHostPage: true,
            out statusCode, out statusMessage, out content, out headers);
    }

    /// <summary>
    /// sourceUri has already been checked by the message handler to be the app's origin in the main
    /// frame.
    /// </summary>
    internal void Receive(Uri sourceUri, string message) => MessageReceived(sourceUri, message);

    // Lets the message handler log through the same logger.
    internal ILogger<WebViewManager>? Logger => logger;

    protected override void NavigateCore(Uri absoluteUri)
    {
        logger?.LogDebug($"Navigating to \"{absoluteUri}\"");
        // Queued to the main thread because WebKit calls must run there and NavigateCore may be
        // called from elsewhere.
        webView.BeginInvokeOnMainThread(() =>
        {
            webView.LoadRequest(new NSUrlRequest(new NSUrl(absoluteUri.ToString())));
        });
    }

    /// <summary>
    /// JavaScriptStringEncode escapes quotes, backslashes and control characters, so a message such
    /// as {"a":"b"} becomes a valid string argument.
    /// </summary>
    protected override void SendMessage(string message)
    {
        // The message is a JSON string, so encode it once for the JS string
        // literal inside the callback dispatcher.
        string script = "__dispatchMessageCallback(\""
            + HttpUtility.JavaScriptStringEncode(message)
            + "\")";
        logger?.LogDebug("Dispatching `{Script}`", script);
        webView.BeginInvokeOnMainThread(() =>
        {
            // The completion result is ignored, so a script error is not reported back.
            webView.EvaluateJavaScript(script, (_, _) => { });
        });
    }
}
