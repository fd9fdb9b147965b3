// Stand-in for Apple's WebKit WKNavigationAction: a WebKitNavigationAction's request and type, and
// its target frame. WebKitGTK does not tell a sub-frame navigation from a main-frame one, so a
// navigation is given the main frame as target, and a request for a new window no target (null).
using Foundation;

namespace WebKit;

public class WKNavigationAction : NSObject
{
    internal WKNavigationAction(NSUrlRequest request, WKNavigationType navigationType, WKFrameInfo? targetFrame)
    {
        Request = request;
        NavigationType = navigationType;
        TargetFrame = targetFrame;
    }

    public NSUrlRequest Request { get; }

    public WKNavigationType NavigationType { get; }

    public WKFrameInfo? TargetFrame { get; }
}

/// <summary>Apple's values; WebKitGTK's WebKitNavigationType lists the same kinds in this order,
/// with Other last.</summary>
public enum WKNavigationType : long
{
    LinkActivated = 0,
    FormSubmitted = 1,
    BackForward = 2,
    Reload = 3,
    FormResubmitted = 4,
    Other = -1,
}
