/*
 * Renders the application root, a Router that finds routable components in the assembly holding
 * MainLayout and shows each matched route through RouteView, with MainLayout as the default
 * layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Welbetor.Pages.Shared;

namespace Welbetor.Cocoa
{
    public class App : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Router>(0);
            __builder.AddComponentParameter(1, "AppAssembly", typeof(MainLayout).Assembly);
            // The Found fragment gets the matched route data; no NotFound fragment is supplied, so
            // unmatched routes use the Router's own handling.
            __builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)((routeData) => routeBuilder =>
            {
                routeBuilder.OpenComponent<RouteView>(3);
                routeBuilder.AddComponentParameter(4, "RouteData", routeData);
                routeBuilder.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
                routeBuilder.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
