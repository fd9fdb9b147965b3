/*
 * Offers a static service lookup that resolves a service through a shared provider and falls back
 * to the type's default value when no provider is available.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Welbetor.Utils;

public static class ServiceHelperOld
{
    public static IServiceProvider Current => null;

    /// <summary>
    /// With no provider, the result is default(TService), which is null for reference types.
    /// </summary>
    public static TService GetService<TService>() => Current != null ? Current.GetService<TService>() : default;
}
