using Microsoft.Extensions.DependencyInjection;

namespace WebKitCocoa;

/// <summary>
/// Registers what a <see cref="BlazorWebView"/> takes from the service provider.
/// </summary>
public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>
    /// Adds the Blazor WebView services (navigation, JS runtime) and the options, as a singleton.
    /// </summary>
    public static IServiceCollection AddBlazorWebViewOptions(this IServiceCollection services, BlazorWebViewOptions options)
    {
        services.AddBlazorWebView();
        services.AddSingleton(options);
        return services;
    }
}
