// Stand-in for Apple's WebKit WKWebViewConfiguration: the preferences (a WebKitSettings), the user
// content controller (a WebKitUserContentManager) and the URL scheme handlers a web view starts with.
using Foundation;

namespace WebKit;

public class WKWebViewConfiguration : NSObject
{
    public WKWebViewConfiguration()
    {
    }

    public WKPreferences Preferences { get; } = new();

    public WKUserContentController UserContentController { get; } = new();

    internal Dictionary<string, IWKUrlSchemeHandler> SchemeHandlers { get; } = new();

    public void SetUrlSchemeHandler(IWKUrlSchemeHandler? urlSchemeHandler, string urlScheme)
    {
        if (urlSchemeHandler is null)
        {
            SchemeHandlers.Remove(urlScheme);
        }
        else
        {
            SchemeHandlers[urlScheme] = urlSchemeHandler;
        }
    }
}
