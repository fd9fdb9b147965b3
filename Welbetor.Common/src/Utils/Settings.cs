using System.Collections.Frozen;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace Welbetor.Utils;

/// <summary>
/// Static app-wide settings: values read once from the embedded appsettings.json, per-platform data
/// folders, store prices and purchase links.
/// </summary>
public static class Settings
{
    public const string HeadlessProtocolPrefix = "WELBETOR/3";

    /// <summary>
    /// True whenever FLATPAK_ID is set and non-empty, which moves local data under
    /// ~/.var/app/&lt;id&gt;/data.
    /// </summary>
    public static bool IsFlatpak =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FLATPAK_ID"));

    private static string memoAppDataDir = string.Empty;
    private static string memoAppInstallDir = string.Empty;
    private static readonly Lock memoAppDataDirLock = new();
    private static readonly Lock memoAppInstallDirLock = new();

    /// <summary>
    /// Per-user local data folder with an WelbeTor subfolder, created on first read and kept for
    /// the process lifetime.
    /// </summary>
    public static string ApplicationLocalApplicationData
    {
        get
        {
            if (memoAppInstallDir != string.Empty)
            {
                return memoAppInstallDir;
            }

            string path = IsFlatpak
                ? Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".var", "app", "com.lordanor.welbetor", "data"])
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            var installPath = Path.Combine(path, "WelbeTor");

            // The path is built outside the lock, so two threads racing on first access can both
            // get here; CreateDirectory does nothing for a folder that already exists, so that is
            // harmless.
            using (memoAppInstallDirLock.EnterScope())
            {
                Directory.CreateDirectory(installPath);
                memoAppInstallDir = installPath;
            }

            return memoAppInstallDir;
        }
    }

    /// <summary>
    /// Folder for user documents. Android reuses the local application data folder. Elsewhere it is
    /// MyDocuments/WelbeTor, created on first read.
    /// </summary>
    public static string ApplicationDocumentsDirectory
    {
        get
        {
            if (memoAppDataDir != string.Empty)
            {
                return memoAppDataDir;
            }

            // ApplicationLocalApplicationData takes its own lock, not this one, so calling it from
            // inside this lock cannot deadlock.
            using (memoAppDataDirLock.EnterScope())
            {
                if (OperatingSystem.IsAndroid())
                {
                    memoAppDataDir = ApplicationLocalApplicationData;
                    return memoAppDataDir;
                }
            }

            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
            var appDataPath = Path.Combine(documentsPath, "WelbeTor");
            using (memoAppDataDirLock.EnterScope())
            {
                Directory.CreateDirectory(appDataPath);
                memoAppDataDir = appDataPath;
            }

            return memoAppDataDir;
        }
    }

    public static string ApplicationVersion => GetMemoizedAppSetting("Version");

    private static bool IsAppleStorePlatform => OperatingSystem.IsIOS();

    /// <summary>
    /// Android uses the Google Play price, iOS the App Store price, and every other platform the
    /// Microsoft Store price.
    /// </summary>
    public static string CurrentPlatformPricePerpetual =>
        OperatingSystem.IsAndroid() ? GooglePlayPricePerpetual
        : IsAppleStorePlatform ? AppleAppStorePricePerpetual
        : MicrosoftStorePricePerpetual;

    /// <summary>
    /// The yearly subscription price, chosen by platform as the perpetual price is.
    /// </summary>
    public static string CurrentPlatformPriceAnnual => GetMemoizedAppSetting(
        OperatingSystem.IsAndroid() ? "GooglePlayPriceAnnual" : IsAppleStorePlatform ? "AppleAppStorePriceAnnual" : "MicrosoftStorePriceAnnual");

    /// <summary>
    /// Without a registered license service this falls back to the website buy page. Otherwise the
    /// link follows the store the license came from, and any origin other than Google Play or the
    /// App Store gets the website.
    /// </summary>
    public static async Task<string> GetCurrentPlatformBuyUrl()
    {
        IUserLicense? license = GetUserLicense();
        if (license == null)
        {
            return WebsiteBuyUrl;
        }

        UserLicenseOrigin origin = await license.GetOrigin();
        return origin switch
        {
            UserLicenseOrigin.GooglePlay => GooglePlayUrl,
            UserLicenseOrigin.AppleAppStore => AppleAppStoreUrl,
            _ => WebsiteBuyUrl
        };
    }

    private static IUserLicense? memoUserLicense;

    // The maker's pages the program opens in the browser (buying, the stores, reviews, home, plug-ins)
    // are fixed remote addresses too: with RemoteServicesUrl set, the stand-in's plain page answers them.
    public static string MicrosoftStoreUrl => AtRemoteServices(GetMemoizedAppSetting("MicrosoftStoreUrl"));
    public static string AppleAppStoreUrl => AtRemoteServices(GetMemoizedAppSetting("AppleAppStoreUrl"));
    public static string GooglePlayUrl => AtRemoteServices(GetMemoizedAppSetting("GooglePlayUrl"));
    public static string ReviewForwarderUrl => AtRemoteServices(GetMemoizedAppSetting("ReviewForwarderUrl"));
    public static string WebsiteHomeUrl => AtRemoteServices(GetMemoizedAppSetting("WebsiteHomeUrl"));
    public static string WebsiteBuyUrl => AtRemoteServices(GetMemoizedAppSetting("WebsiteBuyUrl"));
    public static string GithubPluginUrl => AtRemoteServices(GetMemoizedAppSetting("GithubPluginUrl"));
    public static string PluginDirectoryUrl => AtRemoteServices(GetMemoizedAppSetting("PluginDirectoryUrl"));
    public static string GoogleOAuthClientId => GetMemoizedAppSetting("GoogleOAuthClientId");
    public static string GoogleOAuthClientSecret => GetMemoizedAppSetting("GoogleOAuthClientSecret");

    /// <summary>
    /// Empty by default. When set (for example http://127.0.0.1:5055), the fixed remote hosts the
    /// linked services call are replaced by it, so their requests go to a local stand-in.
    /// </summary>
    public static string RemoteServicesUrl => GetMemoizedAppSetting("RemoteServicesUrl");

    /// <summary>
    /// A fixed remote address as it is sent: unchanged, or with its scheme and host replaced by
    /// RemoteServicesUrl when that is set.
    /// </summary>
    public static string AtRemoteServices(string url) => RemoteServicesUrl == string.Empty
        ? url
        : RemoteServicesUrl.TrimEnd('/') + url[url.IndexOf('/', url.IndexOf("://", StringComparison.Ordinal) + 3)..];

    public static IConfigurationRoot GetConfiguration()
    {
        // The resource name is the namespace plus the file name, so renaming or moving
        // appsettings.json away from the Welbetor.Common resource root makes this throw.
        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Welbetor.Common.appsettings.json")
                        ?? throw new Exception("missing appsettings.json");

        return new ConfigurationBuilder()
            .AddJsonStream(stream)
            .AddEnvironmentVariables("WELBETOR_")
            .Build();
    }

    /// <summary>
    /// Built once, on first access, from the ApplicationSettings children. A null value is stored
    /// as an empty string.
    /// </summary>
    private static readonly Lazy<FrozenDictionary<string, string>> appConfig = new(() =>
    {
        return GetConfiguration().GetSection("ApplicationSettings")
            .GetChildren()
            .ToFrozenDictionary(static c => c.Key, static c => c.Value ?? string.Empty);
    });

    /// <summary>
    /// An unknown key gives an empty string instead of throwing, so a misspelled setting name fails
    /// silently.
    /// </summary>
    private static string GetMemoizedAppSetting(string key)
    {
        return !appConfig.Value.TryGetValue(key, out string? value) ? string.Empty : value;
    }

    /// <summary>
    /// Stays null until ServiceHelper.Default can supply a license. Because only a non-null result
    /// is cached, lookups are retried until one succeeds.
    /// </summary>
    public static IUserLicense? GetUserLicense()
    {
        if (memoUserLicense == null)
        {
            memoUserLicense = ServiceHelper.Default?.GetService<IUserLicense>();
        }

        return memoUserLicense;
    }

    // MICROSOFT  PARTNER CENTER SETTINGS

    private static string MicrosoftStorePricePerpetual => GetMemoizedAppSetting("MicrosoftStorePricePerpetual");

    // APPLE/IOS PLATFORM SETTINGS

    private static string AppleAppStorePricePerpetual => GetMemoizedAppSetting("AppleAppStorePricePerpetual");

    // GOOGLE PLATFORM SETTINGS

    private static string GooglePlayPricePerpetual => GetMemoizedAppSetting("GooglePlayPricePerpetual");
}
