// Stand-in for the task object Apple's WebKit hands a URL scheme handler: a WebKitURISchemeRequest.
// The response and data the handler gives are collected, and DidFinish answers the request with
// webkit_uri_scheme_request_finish_with_response: a GInputStream over the data, with the status,
// content type and headers of the response.
using AppleStubs.Native;
using Foundation;

namespace WebKit;

internal sealed unsafe class WKUrlSchemeTask : NSObject, IWKUrlSchemeTask
{
    private readonly IntPtr request;
    private readonly MemoryStream body = new();
    private NSUrlResponse? response;
    private bool finished;

    /// <summary>Holds a reference on the request until it is answered.</summary>
    internal WKUrlSchemeTask(IntPtr request)
    {
        this.request = Interop.g_object_ref(request);
        Request = new NSUrlRequest(new NSUrl(Interop.Utf8(Interop.webkit_uri_scheme_request_get_uri(request)) ?? string.Empty));
    }

    public IntPtr Handle => request;

    public NSUrlRequest Request { get; }

    public void DidReceiveResponse(NSUrlResponse response) => this.response = response;

    public void DidReceiveData(NSData data) => body.Write(data.ToArray());

    public void DidFinish()
    {
        EnsureOpen();
        byte[] bytes = body.ToArray();
        IntPtr stream;
        fixed (byte* start = bytes)
        {
            IntPtr glibBytes = Interop.g_bytes_new(start, (nuint)bytes.Length); // copies
            stream = Interop.g_memory_input_stream_new_from_bytes(glibBytes);
            Interop.g_bytes_unref(glibBytes);
        }

        IntPtr answer = Interop.webkit_uri_scheme_response_new(stream, bytes.Length);
        if (response is NSHttpUrlResponse http)
        {
            uint status = (uint)http.StatusCode;
            Interop.webkit_uri_scheme_response_set_status(answer, status, Interop.Utf8(Interop.soup_status_get_phrase(status)));
            IntPtr headers = Interop.soup_message_headers_new(1 /* SOUP_MESSAGE_HEADERS_RESPONSE */);
            foreach ((NSObject name, NSObject value) in http.HeaderFields.Items)
            {
                string headerName = name.ToString() ?? string.Empty;
                string headerValue = value.ToString() ?? string.Empty;
                Interop.soup_message_headers_append(headers, headerName, headerValue);
                if (headerName.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    Interop.webkit_uri_scheme_response_set_content_type(answer, headerValue);
                }
            }

            Interop.webkit_uri_scheme_response_set_http_headers(answer, headers); // takes the headers
        }

        Interop.webkit_uri_scheme_request_finish_with_response(request, answer);
        Interop.g_object_unref(answer);
        Interop.g_object_unref(stream);
        Done();
    }

    public void DidFailWithError(NSError error)
    {
        EnsureOpen();
        IntPtr gerror = Interop.g_error_new_literal(Interop.g_quark_from_string(error.Domain), (int)error.Code, error.LocalizedDescription);
        Interop.webkit_uri_scheme_request_finish_error(request, gerror);
        Interop.g_error_free(gerror);
        Done();
    }

    /// <summary>A request answered twice is a programming error, as in WebKit.</summary>
    private void EnsureOpen()
    {
        if (finished)
        {
            throw new InvalidOperationException("This URL scheme task has already finished.");
        }
    }

    private void Done()
    {
        finished = true;
        Interop.g_object_unref(request);
    }
}
