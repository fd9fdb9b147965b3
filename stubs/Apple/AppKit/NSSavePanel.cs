// Stand-in for Apple's AppKit NSSavePanel: answers as a user who accepts the proposed name in the
// proposed folder (the home folder when none is set). The answer comes on the main loop, after
// Begin returns, as a real panel's would.
using AppleStubs.Native;
using Foundation;

namespace AppKit;

public class NSSavePanel : NSObject
{
    private const nint Ok = 1;

    private NSSavePanel()
    {
    }

    public static NSSavePanel SavePanel => new();

    public string Title { get; set; } = string.Empty;

    public string NameFieldStringValue { get; set; } = string.Empty;

    public bool CanCreateDirectories { get; set; }

    public NSUrl? DirectoryUrl { get; set; }

    /// <summary>The chosen file once the panel has answered OK.</summary>
    public NSUrl? Url { get; private set; }

    public void BeginSheet(NSWindow window, Action<nint> onComplete) => Begin(onComplete);

    public void Begin(Action<nint> onComplete)
    {
        string directory = DirectoryUrl?.Path ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Url = NSUrl.FromFilename(Path.Combine(directory, NameFieldStringValue));
        MainLoop.Post(() => onComplete(Ok));
    }
}
