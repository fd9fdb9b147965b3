// Stand-in for Apple's AppKit NSApplicationDelegate: the calls NSApplication makes at launch, at
// termination and when its last window closes.
using Foundation;

namespace AppKit;

public class NSApplicationDelegate : NSObject
{
    public virtual void DidFinishLaunching(NSNotification notification)
    {
    }

    public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => false;

    /// <summary>Never called here: there is no Dock icon to click.</summary>
    public virtual bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows) => true;

    public virtual void WillTerminate(NSNotification notification)
    {
    }
}
