/*
 * Opens web links in the default browser on macOS and ignores any URI whose scheme is not http or
 * https.
 */
using System.Runtime.Versioning;
using AppKit;
using Foundation;
using Welbetor.Utils;

namespace Welbetor.Cocoa.Xplat
{
    [SupportedOSPlatform("macos13.0")]
    public class OpenInBrowser : IOpenInBrowser
    {
        public async Task Open(Uri uri)
        {
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return;

            NSApplication.SharedApplication.InvokeOnMainThread(() =>
                NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(uri.AbsoluteUri)));
            // The open is only queued on the main thread; yielding keeps the method asynchronous
            // without waiting for it.
            await Task.Yield();
        }
    }
}
