/*
 * Renders a fixed inline SVG mark with no parameters or state, so every instance draws the same
 * image.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Welbetor.Pages.Shared;

/// <summary>
/// The app's mark, shown in the overlay's loading throbber.
/// </summary>
public class Logo : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Strokes use currentColor, so the mark follows the surrounding text colour; role and
        // aria-label name it for screen readers.
        builder.AddMarkupContent(0, "<svg class=\"logo\" viewBox=\"0 0 48 48\" width=\"48\" height=\"48\" role=\"img\" aria-label=\"WelbeTor\"><circle cx=\"24\" cy=\"24\" r=\"22\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"4\"/><path d=\"M12 16l6 18 6-12 6 12 6-18\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"4\" stroke-linejoin=\"round\"/></svg>");
    }
}
