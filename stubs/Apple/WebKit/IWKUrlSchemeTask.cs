// Stand-in for Apple's WebKit IWKUrlSchemeTask: one request for a custom URL scheme, answered with a
// response and data, or with an error.
using Foundation;

namespace WebKit;

public interface IWKUrlSchemeTask
{
    /// <summary>Tells this task from others while it runs.</summary>
    IntPtr Handle { get; }

    NSUrlRequest Request { get; }

    void DidReceiveResponse(NSUrlResponse response);

    void DidReceiveData(NSData data);

    void DidFinish();

    void DidFailWithError(NSError error);
}
