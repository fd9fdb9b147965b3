using System;
using System.IO;
using System.Threading.Tasks;

namespace WebKitCocoa;

/// <summary>
/// What a <see cref="BlazorWebView"/> shows: the root component, the host page it is mounted in,
/// and where links out of the app go. Registered with AddBlazorWebViewOptions.
/// </summary>
public sealed class BlazorWebViewOptions
{
    /// <summary>
    /// The component mounted on the host page's #app element.
    /// </summary>
    public required Type RootComponent { get; init; }

    /// <summary>
    /// Full path of the host page (wwwroot/index.html); the folder it sits in is served as the app's
    /// content.
    /// </summary>
    public required string HostPath { get; init; }

    /// <summary>
    /// Opens an http(s) link the user follows out of the app, in the default browser; when null,
    /// such links are dropped.
    /// </summary>
    public Func<Uri, Task>? OpenExternally { get; init; }

    /// <summary>
    /// The folder the content files are served from: the host page's folder.
    /// </summary>
    public string ContentRoot => Path.GetDirectoryName(Path.GetFullPath(HostPath))!;

    /// <summary>
    /// The host page's path within <see cref="ContentRoot"/>, for example "index.html".
    /// </summary>
    public string RelativeHostPath => Path.GetFileName(HostPath);
}
