/*
 * Maps seven report URLs to one Blazor component that renders the same static heading on each.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Welbetor;

namespace Welbetor.Pages
{
    [Route("/reports/scraper/")]
    [Route("/reports/linkcheck/")]
    [Route("/reports/spellcheck/")]
    [Route("/reports/cannibalization/")]
    [Route("/reports/history/")]
    [Route("/reports/exporter/")]
    [Route("/reports/issueslist/")]
    public class ReportsCore : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Sequence 0 tags this frame for render diffing; the heading goes in as one raw markup
            // block.
            __builder.AddMarkupContent(0, "<h1>Reports Core</h1>");
        }
    }
}
