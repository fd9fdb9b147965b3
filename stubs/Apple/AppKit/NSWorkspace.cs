// Stand-in for Apple's AppKit NSWorkspace: OpenUrl hands the address to GIO, which launches the
// desktop's default application for its scheme (for a web address, the x-scheme-handler/http or
// https default of mimeapps.list).
using AppleStubs.Native;
using Foundation;

namespace AppKit;

public class NSWorkspace : NSObject
{
    private NSWorkspace()
    {
    }

    public static NSWorkspace SharedWorkspace { get; } = new();

    /// <summary>Whether the default application for the address was launched.</summary>
    public bool OpenUrl(NSUrl url)
    {
        bool launched = Interop.g_app_info_launch_default_for_uri(url.AbsoluteString!, IntPtr.Zero, out IntPtr error) != 0;
        if (error != IntPtr.Zero)
        {
            Interop.g_error_free(error);
        }
        return launched;
    }
}
