// Stand-in for Apple's Foundation NSUrl: the URL text, read through System.Uri.
namespace Foundation;

public class NSUrl : NSObject
{
    private readonly string text;

    public NSUrl(string urlString) => text = urlString;

    public string? AbsoluteString => text;

    /// <summary>The local path of a file URL, the unescaped path of any other absolute URL.</summary>
    public string? Path =>
        Uri.TryCreate(text, UriKind.Absolute, out Uri? uri)
            ? (uri.IsFile ? uri.LocalPath : Uri.UnescapeDataString(uri.AbsolutePath))
            : null;

    public static NSUrl FromFilename(string path) => new(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);

    public override string ToString() => text;
}
