using Microsoft.Extensions.DependencyInjection;
using Welbetor.Utils;

namespace Welbetor.Tests;

/// <summary>
/// The platform services the host registers, as a machine with no licence and a working network
/// answers them: the licence is free (the program's own FeaturePolicy decides what that allows)
/// and the network is up.
/// </summary>
internal static class TestServices
{
    private sealed class FreeLicense : IUserLicense
    {
        public Task<UserLicenseEdition> GetEdition() => Task.FromResult(UserLicenseEdition.Desktop);
        public Task<UserLicenseLevel> GetLevel() => Task.FromResult(UserLicenseLevel.Free);
        public Task<UserLicenseOrigin> GetOrigin() => Task.FromResult(UserLicenseOrigin.Local);
        public string GetBuyUri() => string.Empty;
        public Task<DateTime?> GetInAppSubscriptionExpiry() => Task.FromResult<DateTime?>(null);
        public bool IsUpgradeNaggable() => false;
        public bool IsFeatureNaggable() => false;
        public Task<bool> PurchaseInAppSubscription() => Task.FromResult(false);
        public bool Supports(AppFeature feature) => FeaturePolicy.Supports(feature, UserLicenseLevel.Free, false, SalesChannel.Direct);
        public SalesChannel GetSalesChannel() => SalesChannel.Direct;
        public Task SetLevel(UserLicenseLevel level) => Task.CompletedTask;
        public Task<bool> RequestStoreReview() => Task.FromResult(false);
    }

    private sealed class Online : INetworkStatus
    {
        public Task<bool> HasInternet() => Task.FromResult(true);
    }

    /// <summary>
    /// A browser as the program launches one: it returns at once, and then follows the address and
    /// its redirects, so a sign-in page that sends it back to the program's loopback address does.
    /// </summary>
    private sealed class Browser : IOpenInBrowser
    {
        private static readonly HttpClient Client = new();

        public Task Open(Uri uri)
        {
            _ = Task.Run(async () => (await Client.GetAsync(uri)).Dispose());
            return Task.CompletedTask;
        }
    }

    /// <summary>The licence, network and browser as above.</summary>
    public static void AddPlatform(IServiceCollection services)
    {
        services.AddSingleton<IUserLicense, FreeLicense>();
        services.AddSingleton<INetworkStatus, Online>();
        services.AddSingleton<IOpenInBrowser, Browser>();
    }

    private static ServiceHelper? registered;

    public static void Register()
    {
        // A command-line run replaces the provider with its own, so the test's is set again then.
        if (registered != null && ServiceHelper.Default == registered)
        {
            return;
        }

        ServiceCollection services = new();
        AddPlatform(services);
        ServiceHelper.Default = registered = new ServiceHelper(services.BuildServiceProvider());
        NetworkStatusInformation.Instance.UpdateConnectivity().GetAwaiter().GetResult();
    }
}
