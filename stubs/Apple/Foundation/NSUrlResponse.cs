// Stand-in for Apple's Foundation NSUrlResponse and NSHttpUrlResponse: the status and header fields
// a URL scheme handler answers with.
namespace Foundation;

public class NSUrlResponse : NSObject
{
    private protected NSUrlResponse()
    {
    }
}

public class NSHttpUrlResponse : NSUrlResponse
{
    public NSHttpUrlResponse(NSUrl url, nint statusCode, string httpVersion, NSDictionary headerFields)
    {
        StatusCode = statusCode;
        HeaderFields = headerFields;
    }

    internal nint StatusCode { get; }

    internal NSDictionary HeaderFields { get; }
}
