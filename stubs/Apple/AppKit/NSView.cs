// Stand-in for Apple's AppKit NSView: a GTK widget. The resizing mask is kept only: a GTK window's
// child always fills it.
using AppleStubs.Native;
using Foundation;

namespace AppKit;

public class NSView : NSObject
{
    /// <summary>Takes a reference of its own on the widget, so it lives as long as this view.</summary>
    internal NSView(IntPtr widget) => Widget = Interop.g_object_ref_sink(widget);

    internal IntPtr Widget { get; }

    public NSViewResizingMask AutoresizingMask { get; set; }
}

[Flags]
public enum NSViewResizingMask : ulong
{
    WidthSizable = 2,
    HeightSizable = 16,
}
