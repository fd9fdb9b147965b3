// Stand-in for Apple's WebKit WKFrameInfo: whether a frame is the main frame, and its request.
using Foundation;

namespace WebKit;

public class WKFrameInfo : NSObject
{
    internal WKFrameInfo(bool mainFrame, NSUrlRequest? request)
    {
        MainFrame = mainFrame;
        Request = request;
    }

    public bool MainFrame { get; }

    public NSUrlRequest? Request { get; }
}
