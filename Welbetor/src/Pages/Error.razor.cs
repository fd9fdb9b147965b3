/*
 * Renders a fixed error page at "/error" as five static markup blocks: a heading, a failure
 * message, and a note that the Development environment shows more detailed exception information
 * but should not be enabled for deployed applications.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Welbetor.Pages;

[Route("/error")]
public class Error : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each block is raw markup with a constant sequence number from 0 to 4. The renderer diffs
        // on these numbers, so they must stay stable and unique, and a new block needs a new
        // number.
        builder.AddMarkupContent(0, "<h1 class=\"text-danger\">Error.</h1>\r\n");
        builder.AddMarkupContent(1, "<h2 class=\"text-danger\">An error occurred while processing your request.</h2>\r\n\r\n");
        builder.AddMarkupContent(2, "<h3>Development Mode</h3>\r\n");
        builder.AddMarkupContent(3, "<p>\r\n    Swapping to <strong>Development</strong> environment will display more detailed information about the error that occurred.\r\n</p>\r\n");
        builder.AddMarkupContent(4, "<p><strong>The Development environment shouldn't be enabled for deployed applications.</strong>\r\n    It can result in displaying sensitive information from exceptions to end users.\r\n    For local debugging, enable the <strong>Development</strong> environment by setting the <strong>ASPNETCORE_ENVIRONMENT</strong> environment variable to <strong>Development</strong>\r\n    and restarting the app.\r\n</p>");
    }
}
