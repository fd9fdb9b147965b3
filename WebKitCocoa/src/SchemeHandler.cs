using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using Foundation;
using Microsoft.Extensions.Logging;
using WebKit;

namespace WebKitCocoa;

/// <summary>
/// The scheme handler ("app") - serves the Blazor content files to
/// the web view. 
/// </summary>
[SupportedOSPlatform("macos13.0")]
internal sealed class SchemeHandler : NSObject, IWKUrlSchemeHandler
{
    private readonly BlazorWebView.ManagerRef managerRef;
    private readonly ILogger? logger;

    // Tasks stopped by the web view. They must not be responded to afterwards,
    // or WebKit throws.
    private readonly HashSet<nint> stopped = new();
    private readonly object stoppedLock = new();

    public SchemeHandler(BlazorWebView.ManagerRef managerRef, ILogger? logger)
    {
        this.managerRef = managerRef;
        this.logger = logger;
    }

    [Export("webView:startURLSchemeTask:")]
    public void StartUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask urlSchemeTask)
    {
        // The native handle identifies the task between start and stop; removing it first clears a
        // stale entry left behind by an earlier task that reused the same handle.
        nint handle = (nint)urlSchemeTask.Handle;
        lock (stoppedLock)
        {
            stopped.Remove(handle);
        }

        NSUrl? nsUri = urlSchemeTask.Request.Url;
        if (nsUri is null)
        {
            Fail(urlSchemeTask, handle, "no request URL");
            return;
        }

        WebViewManager? manager = managerRef.Manager;
        if (manager is null)
        {
            Fail(urlSchemeTask, handle, "web view manager not ready");
            return;
        }

        // A null AbsoluteString is treated as a request for the app root.
        string uriString = nsUri.AbsoluteString ?? WebViewManager.BaseUri.ToString();
        if (!Uri.TryCreate(uriString, UriKind.Absolute, out Uri? uri))
        {
            Fail(urlSchemeTask, handle, "malformed request URL: " + uriString);
            return;
        }

        logger?.LogDebug($"Fetching \"{uri}\"");
        try
        {
            // TryServe runs outside the lock, so reading the content file never blocks
            // StopUrlSchemeTask.
            if (!manager.TryServe(uri, out int statusCode, out string statusMessage, out Stream content, out IDictionary<string, string> headers))
            {
                logger?.LogWarning($"Failed to serve \"{uri}\". {statusCode} - {statusMessage}");
                Fail(urlSchemeTask, handle, $"{statusCode} {statusMessage}: {uri}");
                return;
            }

            using (content)
            // WebKit wants the body in one go (no real streaming here), so copy
            // it out - NSData holds its own copy under that.
            using (MemoryStream contentStream = new()) {
                content.CopyTo(contentStream);

                // A header value may be null, and NSString(null) throws.
                NSMutableDictionary nativeHeaders = new();
                foreach ((string key, string value) in headers)
                {
                    nativeHeaders[new NSString(key)] = new NSString(value ?? string.Empty);
                }
                nativeHeaders[new NSString("Access-Control-Allow-Origin")] = new NSString("*");
                // Content-Length is set from the copied buffer and replaces any value from the
                // provider, so it always matches the bytes that are sent.
                nativeHeaders[new NSString("Content-Length")] = new NSString(contentStream.Length.ToString());

                headers.TryGetValue("Content-Type", out string? contentType);
                logger?.LogDebug("Serving \"{Uri}\" {Status} {ContentType} {Length}B", uri, statusCode, contentType ?? "(none)", contentStream.Length);
                NSHttpUrlResponse response = new(nsUri, statusCode, "HTTP/1.1", nativeHeaders);
                using NSData data = NSData.FromArray(contentStream.ToArray());

                // Hold the lock across the responding calls so StopUrlSchemeTask
                // can't land between the check and DidFinish.
                lock (stoppedLock)
                {
                    // A task stopped during the read gets no response at all, not even a failure.
                    if (stopped.Contains(handle)) // stopped while the content was being read
                    {
                        return;
                    }

                    urlSchemeTask.DidReceiveResponse(response);
                    urlSchemeTask.DidReceiveData(data);
                    urlSchemeTask.DidFinish();
                }
            }
        }
        catch (Exception ex)
        {
            logger?.LogError($"Exception serving \"{uri}\": {ex.Message}");
            Fail(urlSchemeTask, handle, ex.Message);
        }
    }

    /// <summary>
    /// Only records the handle; a task that is already responding finishes under the lock before
    /// this can add it.
    /// </summary>
    [Export("webView:stopURLSchemeTask:")]
    public void StopUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask urlSchemeTask)
    {
        lock (stoppedLock)
        {
            stopped.Add((nint)urlSchemeTask.Handle);
        }
    }

    /// <summary>
    /// Under the same lock as the success path, so a stopped task is never failed, and a failure
    /// itself never throws out of here.
    /// </summary>
    private void Fail(IWKUrlSchemeTask task, nint handle, string message)
    {
        lock (stoppedLock)
        {
            if (stopped.Contains(handle))
            {
                return;
            }

            try
            {
                task.DidFailWithError(NSError.FromDomain(new NSString("NSURLErrorDomain"),
                    -1008 /* NSURLErrorResourceUnavailable */,
                    NSDictionary.FromObjectAndKey(new NSString(message), NSError.LocalizedDescriptionKey)));
            }
            catch
            {
                // Task went away under us - nothing to report to.
            }
        }
    }
}
