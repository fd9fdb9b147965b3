// Stand-in for Apple's AppKit NSWorkspace: opening a URL in another application is not done here.
using Foundation;

namespace AppKit;

public class NSWorkspace : NSObject
{
    private NSWorkspace()
    {
    }

    public static NSWorkspace SharedWorkspace { get; } = new();

    /// <summary>Opens nothing and says so.</summary>
    public bool OpenUrl(NSUrl url) => false;
}
