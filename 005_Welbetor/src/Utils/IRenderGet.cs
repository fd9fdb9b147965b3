namespace Welbetor.Utils;

using System;
using System.Threading.Tasks;
using RenderGet.Core;

public interface IRenderGet
{
    /// <summary>
    /// Shared static hook defaults to null until assigned; invoking it before assignment throws.
    /// </summary>
    static Func<RenderGetOptions, ResultJson> RenderGetDelegate = default!;
    /// <summary>
    /// Static abstract members must be implemented as statics by implementing types and called
    /// through a type parameter.
    /// </summary>
    static abstract bool IsAvailable();
    static abstract Task<ResultJson> RenderGetAsync(RenderGetOptions rgo);
    static abstract ResultJson RenderGetWrapper(RenderGetOptions rgo);
}
