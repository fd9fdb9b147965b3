// Stand-in for Apple's WebKit WKScriptMessage: the body a page posted and the frame it came from.
using Foundation;

namespace WebKit;

public class WKScriptMessage : NSObject
{
    internal WKScriptMessage(NSObject? body, WKFrameInfo frameInfo)
    {
        Body = body;
        FrameInfo = frameInfo;
    }

    public NSObject? Body { get; }

    public WKFrameInfo FrameInfo { get; }
}
