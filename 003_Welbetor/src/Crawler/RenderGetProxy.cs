using Welbetor.Utils;

namespace Welbetor.Crawler;

/// <summary>
/// The headless renderer inside this process, which JavaScript rendering goes through.
/// </summary>
public static partial class RenderGetProxy
{
    /// <summary>
    /// Whether pages can be rendered here: the renderer's browser (Chromium) is installed, as the
    /// program's render dependencies report it. Without them nothing can render.
    /// </summary>
    public static bool IsAvailable()
    {
        return ServiceHelper.Default?.GetService<IRenderGetDependencies>()?.Installed() ?? false;
    }
}
