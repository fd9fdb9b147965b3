using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Foundation;
using Microsoft.Extensions.Logging;
using WebKit;

namespace WebKitCocoa;

/// <summary>
/// The web message handler ("webview") - receives the messages the JavaScript
/// half of the bridge posts across.
/// </summary>
[SupportedOSPlatform("macos13.0")]
internal sealed class ScriptMessageHandler : NSObject, IWKScriptMessageHandler
{
    private readonly BlazorWebView.ManagerRef managerRef;

    public ScriptMessageHandler(BlazorWebView.ManagerRef managerRef) => this.managerRef = managerRef;

    /// <summary>
    /// The message body is converted with ToString; a null body becomes an empty message rather
    /// than being dropped.
    /// </summary>
    [Export("userContentController:didReceiveScriptMessage:")]
    public void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
    {
        // Only trust the bridge from the app's own document in the main frame.
        WKFrameInfo frameInfo = message.FrameInfo;
        string? url = frameInfo.Request?.Url?.AbsoluteString;
        // A message is accepted only from the main frame whose URL parses as absolute and matches
        // scheme "app" and host "localhost"; everything else is logged and dropped.
        if (!frameInfo.MainFrame
            || !Uri.TryCreate(url, UriKind.Absolute, out Uri? sourceUri)
            || sourceUri.Scheme != WebViewManager.Scheme
            || sourceUri.Host != WebViewManager.BaseUri.Host)
        {
            managerRef.Manager?.Logger?.LogWarning("Dropped bridge message from {Url} (main frame: {MainFrame})",
                url, frameInfo.MainFrame);
            return;
        }

        managerRef.Manager?.Receive(sourceUri, message.Body?.ToString() ?? string.Empty);
    }
}
