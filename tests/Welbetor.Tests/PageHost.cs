using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;

namespace Welbetor.Tests;

/// <summary>
/// The window's pages as the app shows them: the services the AppDelegate registers (its view
/// models, singletons as there, and the platform services as <see cref="TestServices"/> answers
/// them), a router over the assembly holding MainLayout with MainLayout as the default layout, as
/// the app's root (App) sets it up, and a script side that answers nothing (bUnit's loose mode).
/// </summary>
internal sealed class PageHost : IDisposable
{
    public PageHost()
    {
        TestServices.Register();
        Context.JSInterop.Mode = JSRuntimeMode.Loose;

        IServiceCollection services = Context.Services;
        TestServices.AddViewModels(services);
        services.AddSingleton(ServiceHelper.Default.GetService<IOpenInBrowser>()!);
        services.AddSingleton(ServiceHelper.Default.GetService<IFileSaveDialogue>()!);
        services.AddSingleton(ServiceHelper.Default.GetService<INetworkStatus>()!);
        services.AddSingleton(ServiceHelper.Default.GetService<IPlatform>()!);
        services.AddSingleton(ServiceHelper.Default.GetService<IUserLicense>()!);
    }

    public BunitContext Context { get; } = new();

    public NavigationManager Navigation => Context.Services.GetRequiredService<NavigationManager>();

    /// <summary>The window opened at the address, rendering the page its route names.</summary>
    public IRenderedComponent<IComponent> Open(string address)
    {
        Navigation.NavigateTo(address);
        return Context.Render(builder =>
        {
            builder.OpenComponent<Router>(0);
            builder.AddComponentParameter(1, "AppAssembly", typeof(MainLayout).Assembly);
            builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => routeBuilder =>
            {
                routeBuilder.OpenComponent<RouteView>(3);
                routeBuilder.AddComponentParameter(4, "RouteData", routeData);
                routeBuilder.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
                routeBuilder.CloseComponent();
            }));
            builder.AddAttribute(6, "NotFound", (RenderFragment)(notFound => notFound.AddMarkupContent(7, "<p class=\"not-found\">No page at this address.</p>")));
            builder.CloseComponent();
        });
    }

    public void Dispose() => Context.Dispose();
}
