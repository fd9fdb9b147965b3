using Microsoft.Extensions.DependencyInjection;

namespace Welbetor.Utils;

public static class ServiceHelperOld
{
    public static TService? GetService<TService>()
    {
        if (Current == null) {
            return default(TService);
        }
        return Current.GetService<TService>();
    }

#pragma warning disable CS8603
    /// <summary>
    /// Always null, so GetService here always returns default.
    /// </summary>
    public static IServiceProvider? Current => null;
#pragma warning restore CS8603
}


public class ServiceHelper {
    /// <summary>
    /// Must be assigned at startup; callers use ?. and treat null as "no service".
    /// </summary>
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
