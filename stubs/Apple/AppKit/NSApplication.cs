// Stand-in for Apple's AppKit NSApplication: the GTK main loop. Init initialises GTK and installs a
// SynchronizationContext that posts to it, Main runs it (gtk_main), and terminating quits it. The
// delegate is told of launch and termination as AppKit would tell it.
using AppleStubs.Native;
using Foundation;
using ObjCRuntime;

namespace AppKit;

public class NSApplication : NSObject
{
    private readonly List<NSWindow> windows = new();
    private bool terminating;

    private NSApplication()
    {
    }

    public static NSApplication SharedApplication { get; } = new();

    public NSApplicationDelegate? Delegate { get; set; }

    public NSMenu? MainMenu { get; set; }

    public NSMenu? ServicesMenu { get; set; }

    public NSMenu? WindowsMenu { get; set; }

    public NSMenu? HelpMenu { get; set; }

    /// <summary>The visible window that has the keyboard focus, if any.</summary>
    public NSWindow? KeyWindow => windows.FirstOrDefault(window => window.IsVisible && window.IsActive);

    /// <summary>The first visible window.</summary>
    public NSWindow? MainWindow => windows.FirstOrDefault(window => window.IsVisible);

    /// <summary>Always the light appearance: the GTK theme is not followed.</summary>
    public NSAppearance? EffectiveAppearance { get; } = new("NSAppearanceNameAqua");

    /// <summary>Initialises GTK on this thread, which becomes the main thread.</summary>
    public static void Init() => MainLoop.Init();

    /// <summary>Runs the main loop until the application terminates; the delegate's
    /// DidFinishLaunching runs as the first thing inside it.</summary>
    public static void Main(string[] args)
    {
        MainLoop.Post(() => SharedApplication.Delegate?.DidFinishLaunching(new NSNotification()));
        Interop.gtk_main();
    }

    /// <summary>Nothing to do: a shown GTK window is already in front.</summary>
    public void Activate()
    {
    }

    public void ActivateIgnoringOtherApps(bool flag)
    {
    }

    internal void AddWindow(NSWindow window) => windows.Add(window);

    /// <summary>After a window closed: ends the application if the delegate wants that once the
    /// last window is gone.</summary>
    internal void WindowClosed()
    {
        if (windows.Any(window => window.IsVisible))
        {
            return;
        }

        if (Delegate?.ApplicationShouldTerminateAfterLastWindowClosed(this) == true)
        {
            Terminate();
        }
    }

    /// <summary>Tells the delegate, then quits the main loop; a second call does nothing.</summary>
    internal void Terminate()
    {
        if (terminating)
        {
            return;
        }

        terminating = true;
        Delegate?.WillTerminate(new NSNotification());
        if (Interop.gtk_main_level() > 0)
        {
            Interop.gtk_main_quit();
        }
    }

    /// <summary>Carries out a menu item's action message. Returns false for the messages this
    /// stand-in does not answer, so their key press goes on to the focused widget (the web view
    /// handles copy, paste, undo and select-all itself).</summary>
    internal bool SendAction(Selector action, NSWindow window)
    {
        switch (action.Name)
        {
            case "terminate:":
                Terminate();
                return true;
            case "performClose:":
                window.Close();
                return true;
            default:
                return false;
        }
    }
}
