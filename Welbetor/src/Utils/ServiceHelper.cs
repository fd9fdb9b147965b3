/*
 * Wraps an optional IServiceProvider that is reached through the static Default. Lookups return
 * the type's default when no provider was given, and GetMauiProvider always returns null.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Welbetor.Utils;

public class ServiceHelper {
    public static ServiceHelper Default;
    private IServiceProvider? provider;

    public ServiceHelper(IServiceProvider? provider)
    {
        this.provider = provider;
    }

    public TService? GetService<TService>()
    {
        if (provider == null) {
            return default(TService);
        }
        return provider.GetService<TService>();
    }

    public static IServiceProvider? GetMauiProvider()
    {
        return null;
    }
}
