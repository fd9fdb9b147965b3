using Microsoft.Extensions.DependencyInjection;
using Welbetor.Utils;
using Welbetor.ViewModels;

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

    /// <summary>
    /// The Mac platform's answers: the Apple group, and remote plug-ins bridged through WebKit.
    /// </summary>
    private sealed class MacPlatform : IPlatform
    {
        public PlatformGroup GetPlatformGroup() => PlatformGroup.Apple;
        public PluginBridgeGate GetPluginBridgeGate() => PluginBridgeGate.WebKit;
    }

    /// <summary>
    /// A save dialogue whose user saves each export as a new file in <see cref="SavedFolder"/>,
    /// numbered, under the exported file's own name.
    /// </summary>
    private sealed class SaveToFolder : IFileSaveDialogue
    {
        private static int saves;

        public Task<bool> Save(string sourceFilePath)
        {
            Directory.CreateDirectory(SavedFolder);
            File.Copy(sourceFilePath, Path.Combine(SavedFolder, $"{Interlocked.Increment(ref saves)}-{Path.GetFileName(sourceFilePath)}"));
            return Task.FromResult(true);
        }
    }

    /// <summary>The forms and view models the app's AppDelegate registers for the pages.</summary>
    public static void AddViewModels(IServiceCollection services)
    {
        services.AddSingleton<ApiCrawlsForm>();
        services.AddSingleton<ApiProjectsForm>();
        services.AddSingleton<ApiResourcesForm>();
        services.AddSingleton<SearchForm>();
        services.AddSingleton<FeedbackForm>();
        services.AddSingleton<LicenseValidationForm>();
        services.AddSingleton<AddProjectSettingsHeaderForm>();
        services.AddSingleton<AddProjectSettingsDisallowForm>();
        services.AddSingleton<Menu>();
        services.AddSingleton<News>();
        services.AddSingleton<Projects>();
        services.AddSingleton<Crawl>();
        services.AddSingleton<Search>();
    }

    /// <summary>The licence, network, browser, platform and save dialogue as above.</summary>
    public static void AddPlatform(IServiceCollection services)
    {
        services.AddSingleton<IUserLicense, FreeLicense>();
        services.AddSingleton<INetworkStatus, Online>();
        services.AddSingleton<IOpenInBrowser, Browser>();
        services.AddSingleton<IPlatform, MacPlatform>();
        services.AddSingleton<IFileSaveDialogue, SaveToFolder>();
    }

    /// <summary>Where the save dialogue puts exported files.</summary>
    public static readonly string SavedFolder = Path.Combine(TestHome.Path, "Saved");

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
