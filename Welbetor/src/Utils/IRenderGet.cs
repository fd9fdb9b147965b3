/*
 * Contract for RenderGet rendering: check availability, then render asynchronously or through a
 * synchronous wrapper; the static delegate starts null.
 */
namespace Welbetor.Utils;

using System;
using System.Threading.Tasks;
using RenderGet.Core;

public interface IRenderGet
{
    static Func<RenderGetOptions, ResultJson> RenderGetDelegate = default!;
    bool IsAvailable();
    Task<ResultJson> RenderGetAsync(RenderGetOptions rgo);
    ResultJson RenderGetWrapper(RenderGetOptions rgo);
}
