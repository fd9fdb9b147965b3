// Stand-in for Apple's Foundation NSUrlRequest: a request for one URL.
namespace Foundation;

public class NSUrlRequest : NSObject
{
    public NSUrlRequest(NSUrl url) => Url = url;

    public NSUrl? Url { get; }
}
