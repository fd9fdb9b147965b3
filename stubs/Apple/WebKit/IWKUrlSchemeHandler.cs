// Stand-in for Apple's WebKit IWKUrlSchemeHandler: answers the requests for a custom URL scheme.
// WebKitGTK never stops a request early, so StopUrlSchemeTask is not called here.
namespace WebKit;

public interface IWKUrlSchemeHandler
{
    void StartUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask urlSchemeTask);

    void StopUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask urlSchemeTask);
}
