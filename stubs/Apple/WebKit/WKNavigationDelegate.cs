// Stand-in for Apple's WebKit WKNavigationDelegate: decides whether a navigation goes ahead. It is
// asked from WebKitGTK's decide-policy signal; without an override every navigation is allowed.
using Foundation;

namespace WebKit;

public class WKNavigationDelegate : NSObject
{
    public virtual void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction,
        Action<WKNavigationActionPolicy> decisionHandler) => decisionHandler(WKNavigationActionPolicy.Allow);
}

public enum WKNavigationActionPolicy : long
{
    Cancel = 0,
    Allow = 1,
}
