using RenderGet.Core;
using Welbetor.Crawler;

namespace Welbetor.Cli;

/// <summary>
/// IRenderGet implementation for the CLI, delegating each request to RenderGetProxy.
/// </summary>
internal class CliRenderGet : Welbetor.Utils.IRenderGet
{
    public bool IsAvailable()
    {
        return RenderGetProxy.IsAvailable();
    }

    /// <summary>
    /// Runs the synchronous proxy call on the thread pool so callers are not blocked.
    /// </summary>
    public Task<ResultJson> RenderGetAsync(RenderGetOptions rgo)
    {
        return Task.Run(() => RenderGetProxy.Invoke(rgo));
    }

    public ResultJson RenderGetWrapper(RenderGetOptions rgo)
    {
        return RenderGetProxy.Invoke(rgo);
    }
}
