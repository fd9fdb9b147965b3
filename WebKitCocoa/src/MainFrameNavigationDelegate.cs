using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WebKit;

namespace WebKitCocoa;

/// <summary>
/// Restricts the web view to the app's own document, routing any other link
/// out to the default browser (or dropping it, if there's no opener).
/// </summary>
[SupportedOSPlatform("macos13.0")]
internal sealed class MainFrameNavigationDelegate : WKNavigationDelegate
{
    private readonly Func<Uri, Task>? openExternally;
    private readonly ILogger? logger;

    public MainFrameNavigationDelegate(Func<Uri, Task>? openExternally, ILogger? logger)
    {
        this.openExternally = openExternally;
        this.logger = logger;
    }

    /// <summary>
    /// Exactly one decisionHandler call is made on every path; WebKit requires this.
    /// </summary>
    public override void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction,
        Action<WKNavigationActionPolicy> decisionHandler)
    {
        // Subframe loads (iframes and the like) aren't the app shell - let them through.
        WKFrameInfo targetFrame = navigationAction.TargetFrame;
        // A null target frame, as when a new window is requested, falls through to the main-frame
        // rules.
        if (targetFrame is not null && targetFrame.MainFrame is false)
        {
            decisionHandler(WKNavigationActionPolicy.Allow);
            return;
        }

        // The app's own document - initial load, the WebView's relative-ref navigations.
        string? urlString = navigationAction.Request.Url?.AbsoluteString;
        Uri.TryCreate(urlString, UriKind.Absolute, out Uri? uri);
        if (targetFrame is not null && uri is not null && uri.Scheme == WebViewManager.Scheme && uri.Host == WebViewManager.BaseUri.Host)
        {
            decisionHandler(WKNavigationActionPolicy.Allow);
            return;
        }

        // A link pointing out - open it in the default browser instead.
        if (navigationAction.NavigationType == WKNavigationType.LinkActivated
            && uri is not null
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && openExternally is not null)
        {
            // The returned task is not awaited, so a failure in the opener goes unobserved; the
            // navigation is cancelled either way.
            openExternally(uri);
        }
        else
        {
            logger?.LogWarning("Blocked main-frame navigation to {Url} ({Type})", urlString, navigationAction.NavigationType);
        }

        decisionHandler(WKNavigationActionPolicy.Cancel);
    }
}
