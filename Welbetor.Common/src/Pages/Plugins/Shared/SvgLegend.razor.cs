/*
 * Renders a chart key with one labelled group per row of Groups. Each group shows two small SVG
 * glyphs, a horizontal line with a centred circle, tagged internal and external and styled by the
 * row's CSS classes. Rows whose label mentions '%', 'error' or 'norobots' get a hollow glyph with
 * a dashed line. The render tree is built by hand, so the Open/Close pairs and sequence numbers
 * must stay matched.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Welbetor.Pages.Plugins.Shared;

public class SvgLegend : ComponentBase
{
    // groups is a two-dimensional string array
    // groups[x][0] is the label for the set of differentiators
    // groups[x][1] is the CSS class for the internal legend
    // groups[x][2] is the CSS class for the external legend
    [Parameter]
    public string[][] Groups { get; set; } = [];
    /// <summary>
    /// Sequence numbers belong to source positions, not rows, so every iteration reuses 2 to 41;
    /// Blazor's diffing expects them to be constant literals, so added elements need new unique
    /// numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "charts__chart__key");
        foreach (var c in Groups)
        {
            // The substring tests are case-sensitive: "404 errors" matches, but "Error rate" does
            // not.
            var useHollow = c[0].Contains('%') || c[0].Contains("error") || c[0].Contains("norobots");
            var typeClass = useHollow ? "charts__chart__key__glyph hollow" : "charts__chart__key__glyph";
            // Solid rows get null, and Blazor omits an attribute whose value is null, so their
            // line draws solid; hollow rows get a 5-on, 3-off dash.
            var dashArray = useHollow ? "5 3" : null;
            __builder.OpenElement(2, "span");
            __builder.AddAttribute(3, "class", "charts__chart__key__group");
            __builder.OpenElement(4, "span");
            __builder.AddAttribute(5, "class", "charts__chart__key__label");
            __builder.AddContent(6, c[0]);
            __builder.CloseElement();
            // Literal whitespace keeps the gap between label and legend that inline markup would
            // have.
            __builder.AddMarkupContent(7, "\n            ");
            __builder.OpenElement(8, "span");
            __builder.AddAttribute(9, "class", "charts__chart__key__legend");
            __builder.OpenElement(10, "span");
            // c[1] styles only the internal glyph's wrapper and c[2] the external one; the svg
            // itself gets only typeClass.
            __builder.AddAttribute(11, "class", c[1]);
            __builder.OpenElement(12, "svg");
            __builder.AddAttribute(13, "class", typeClass);
            __builder.AddAttribute(14, "width", "34");
            __builder.AddAttribute(15, "height", "14");
            __builder.AddAttribute(16, "viewBox", "0 0 34 14");
            __builder.AddAttribute(17, "aria-hidden", "true");
            __builder.OpenElement(18, "line");
            __builder.AddAttribute(19, "x1", "5.167");
            __builder.AddAttribute(20, "y1", "7");
            __builder.AddAttribute(21, "x2", "28.833");
            __builder.AddAttribute(22, "y2", "7");
            __builder.AddAttribute(23, "stroke-dasharray", dashArray);
            __builder.CloseElement();
            // The circle is fixed markup with no per-row attributes, so any styling comes from the
            // enclosing classes.
            __builder.AddMarkupContent(24, "\n                        <circle cx=\"17\" cy=\"7\" r=\"4.25\"></circle>");
            __builder.CloseElement();
            __builder.CloseElement();
            // Closes the svg and then the internal wrapper, so the word "internal" follows the
            // glyph inside the legend span.
            __builder.AddMarkupContent(25, " internal\n                ");
            __builder.OpenElement(26, "span");
            __builder.AddAttribute(27, "class", c[2]);
            __builder.OpenElement(28, "svg");
            __builder.AddAttribute(29, "class", typeClass);
            __builder.AddAttribute(30, "width", "34");
            __builder.AddAttribute(31, "height", "14");
            __builder.AddAttribute(32, "viewBox", "0 0 34 14");
            __builder.AddAttribute(33, "aria-hidden", "true");
            __builder.OpenElement(34, "line");
            __builder.AddAttribute(35, "x1", "5.167");
            __builder.AddAttribute(36, "y1", "7");
            __builder.AddAttribute(37, "x2", "28.833");
            __builder.AddAttribute(38, "y2", "7");
            __builder.AddAttribute(39, "stroke-dasharray", dashArray);
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n                        <circle cx=\"17\" cy=\"7\" r=\"4.25\"></circle>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(41, " external\n            ");
            // Closes the legend span and then this row's group span.
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
