/*
 * Builds in code the router a Blazor app usually writes in markup. It scans the assembly holding
 * MainLayout for routable pages and renders a matched page through RouteView with MainLayout as
 * its default layout. Otherwise it shows a plain "Page not found" message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Welbetor.Pages.Shared;

namespace Welbetor.Wpf;

public class Routes : ComponentBase
{
    [Inject] private NavigationManager NavigationManager { get; set; }
    
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the renderer can diff trees; each
        // nested fragment restarts at 0 because it has its own builder.
        builder.OpenComponent<Router>(0);
        builder.AddAttribute(1, "AppAssembly", typeof(MainLayout).Assembly);
        builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => (RenderFragment)(foundBuilder =>
        {
            foundBuilder.OpenComponent<RouteView>(0);
            foundBuilder.AddAttribute(1, "RouteData", routeData);
            foundBuilder.AddAttribute(2, "DefaultLayout", typeof(MainLayout));
            foundBuilder.CloseComponent();
        })));
        builder.AddAttribute(3, "NotFound", (RenderFragment)(notFoundBuilder =>
        {
            notFoundBuilder.OpenElement(0, "div");
            notFoundBuilder.AddAttribute(1, "style", "padding: 20px; color: white;");
            notFoundBuilder.AddContent(2, "Page not found");
            notFoundBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }
}
