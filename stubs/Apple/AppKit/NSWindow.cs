// Stand-in for Apple's AppKit NSWindow: a GTK 3 window. Its size comes from the frame, its one child
// is the content view, and closing it hides it (so it can be shown again). Key presses with Ctrl in
// place of Command run the main menu's key equivalents.
using System.Runtime.InteropServices;
using AppleStubs.Native;
using CoreGraphics;
using Foundation;

namespace AppKit;

public unsafe class NSWindow : NSObject
{
    private const int GdkShiftMask = 1 << 0;
    private const int GdkControlMask = 1 << 2;
    private const int GdkAltMask = 1 << 3;
    private const int GdkSuperMask = 1 << 26;

    private readonly IntPtr window;
    private NSView? contentView;

    public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation)
    {
        window = Interop.g_object_ref_sink(Interop.gtk_window_new(0 /* GTK_WINDOW_TOPLEVEL */));
        Interop.gtk_window_set_default_size(window, (int)contentRect.Width, (int)contentRect.Height);
        Interop.gtk_window_set_resizable(window, aStyle.HasFlag(NSWindowStyle.Resizable) ? 1 : 0);

        IntPtr self = Interop.Pin(this);
        Interop.Connect(window, "delete-event", (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr, int>)&OnDelete, self);
        Interop.Connect(window, "key-press-event", (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr, int>)&OnKeyPress, self);
        NSApplication.SharedApplication.AddWindow(this);
    }

    public string Title
    {
        get;
        set
        {
            field = value;
            Interop.gtk_window_set_title(window, value);
        }
    } = string.Empty;

    /// <summary>The smallest size the user can make the window.</summary>
    public CGSize MinSize
    {
        get;
        set
        {
            field = value;
            Interop.gtk_widget_set_size_request(window, (int)value.Width, (int)value.Height);
        }
    }

    /// <summary>Kept only: GTK windows have no tabs.</summary>
    public NSWindowTabbingMode TabbingMode { get; set; }

    /// <summary>Kept only: the frame is not saved between launches.</summary>
    public string FrameAutosaveName { get; set; } = string.Empty;

    /// <summary>No frame is saved between launches, so there is none to restore.</summary>
    public bool SetFrameUsingName(string name) => false;

    public NSView? ContentView
    {
        get => contentView;
        set
        {
            if (contentView is not null)
            {
                Interop.gtk_container_remove(window, contentView.Widget);
            }

            contentView = value;
            if (value is not null)
            {
                Interop.gtk_container_add(window, value.Widget);
            }
        }
    }

    internal bool IsVisible => Interop.gtk_widget_get_visible(window) != 0;

    internal bool IsActive => Interop.gtk_window_is_active(window) != 0;

    /// <summary>Places the window in the middle of the screen when it is first shown.</summary>
    public void Center() => Interop.gtk_window_set_position(window, 1 /* GTK_WIN_POS_CENTER */);

    public void MakeKeyAndOrderFront(NSObject? sender)
    {
        Interop.gtk_widget_show_all(window);
        Interop.gtk_window_present(window);
    }

    /// <summary>Hides the window; the application may end with its last window.</summary>
    internal void Close()
    {
        Interop.gtk_widget_hide(window);
        NSApplication.SharedApplication.WindowClosed();
    }

    [UnmanagedCallersOnly]
    private static int OnDelete(IntPtr widget, IntPtr evt, IntPtr data)
    {
        MainLoop.Guard(() => Interop.Unpin<NSWindow>(data).Close());
        return 1; // handled: hidden, not destroyed
    }

    [UnmanagedCallersOnly]
    private static int OnKeyPress(IntPtr widget, IntPtr evt, IntPtr data)
    {
        bool handled = false;
        MainLoop.Guard(() => handled = Interop.Unpin<NSWindow>(data).KeyPressed(evt));
        return handled ? 1 : 0;
    }

    /// <summary>Finds the main menu item whose key equivalent this press is, and runs it.</summary>
    private bool KeyPressed(IntPtr evt)
    {
        NSMenu? menu = NSApplication.SharedApplication.MainMenu;
        if (menu is null
            || Interop.gdk_event_get_keyval(evt, out uint keyval) == 0
            || Interop.gdk_event_get_state(evt, out uint state) == 0)
        {
            return false;
        }

        uint codePoint = Interop.gdk_keyval_to_unicode(keyval);
        if (codePoint == 0 || codePoint > char.MaxValue)
        {
            return false;
        }

        // Command is Ctrl here, and Control is Super.
        NSEventModifierMask modifiers = 0;
        if ((state & GdkControlMask) != 0)
        {
            modifiers |= NSEventModifierMask.CommandKeyMask;
        }

        if ((state & GdkAltMask) != 0)
        {
            modifiers |= NSEventModifierMask.AlternateKeyMask;
        }

        if ((state & GdkSuperMask) != 0)
        {
            modifiers |= NSEventModifierMask.ControlKeyMask;
        }

        NSMenuItem? item = menu.FindKeyEquivalent((char)codePoint, (state & GdkShiftMask) != 0, modifiers);
        return item is not null && item.Perform(this);
    }
}

[Flags]
public enum NSWindowStyle : ulong
{
    Titled = 1 << 0,
    Closable = 1 << 1,
    Miniaturizable = 1 << 2,
    Resizable = 1 << 3,
}

public enum NSBackingStore : ulong
{
    Buffered = 2,
}

public enum NSWindowTabbingMode : long
{
    Disallowed = 2,
}
