using RenderGet.Core;
using Welbetor.Utils;

namespace Welbetor.Crawler;

/// <summary>
/// The in-process entry to the headless renderer: hands each render to the IRenderGet the host
/// registers, once its browser is installed.
/// </summary>
internal static class RenderGetProxy
{
    private static IRenderGet? Renderer => ServiceHelper.Default?.GetService<IRenderGet>();

    /// <summary>
    /// A renderer is registered, it can render here, and its browser is installed.
    /// </summary>
    public static bool IsAvailable()
    {
        return Renderer?.IsAvailable() == true
            && ServiceHelper.Default?.GetService<IRenderGetDependencies>()?.Installed() != false;
    }

    public static ResultJson Invoke(RenderGetOptions options)
    {
        IRenderGet renderer = Renderer ?? throw new InvalidOperationException("No renderer is registered.");
        return renderer.RenderGetWrapper(options);
    }
}
