// Stand-in for Apple's WebKit IWKScriptMessageHandler: receives the messages a page posts to a named
// handler.
namespace WebKit;

public interface IWKScriptMessageHandler
{
    void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
}
