namespace Welbetor.Utils;
using System;
using System.IO;
using System.Threading.Tasks;

public interface IUserLicense
{
    Task<UserLicenseEdition> GetEdition();
    Task<UserLicenseLevel> GetLevel();
    Task<UserLicenseOrigin> GetOrigin();
    string GetBuyUri();
    /// <summary>
    /// Null when there is no in-app subscription expiry to report.
    /// </summary>
    Task<DateTime?> GetInAppSubscriptionExpiry();
    bool IsUpgradeNaggable();
    bool IsFeatureNaggable();
    /// <summary>
    /// A licence with no in-app store behind it buys nothing: false.
    /// </summary>
    Task<bool> PurchaseInAppSubscription() => Task.FromResult(false);
    /// <summary>
    /// A licence with no in-app store behind it buys nothing: false.
    /// </summary>
    Task<bool> PurchaseInAppPerpetual() => Task.FromResult(false);
    /// <summary>
    /// The name of the store the licence comes from, as the licence text shows it; origins that
    /// are no single store are named "Store".
    /// </summary>
    async Task<string> GetOriginStoreName() => await GetOrigin() switch
    {
        UserLicenseOrigin.MicrosoftStore => "Microsoft Store",
        UserLicenseOrigin.GooglePlay => "Google Play",
        UserLicenseOrigin.AppleAppStore => "App Store",
        _ => "Store",
    };
    /// <summary>
    /// The store's own current prices; a licence with no in-app store behind it has none: null,
    /// and the prices in the settings stand.
    /// </summary>
    Task<StorePrices?> GetLivePrices() => Task.FromResult<StorePrices?>(null);
    SalesChannel GetSalesChannel();
    Task SetLevel(UserLicenseLevel level);
    /// <summary>
    /// Asks for a store review; true once the request was made.
    /// </summary>
    Task<bool> RequestStoreReview();
    /// <summary>
    /// Whether a review was recorded, by this or an earlier run: the reviewed file in the app's
    /// data folder.
    /// </summary>
    bool HasReviewed() => File.Exists(Path.Combine(Settings.ApplicationLocalApplicationData, "reviewed.txt"));
    /// <summary>
    /// Records that the user was sent to leave a review, with the time, so later runs stop asking.
    /// </summary>
    void WriteReviewed()
    {
        Directory.CreateDirectory(Settings.ApplicationLocalApplicationData);
        File.WriteAllText(Path.Combine(Settings.ApplicationLocalApplicationData, "reviewed.txt"), DateTimeOffset.UtcNow.ToString("o"));
    }
    /// <summary>
    /// Whether this licence, on this platform and sales channel, allows the feature.
    /// </summary>
    bool Supports(AppFeature feature);
}

/// <summary>
/// Prices as a store quotes them, formatted for display.
/// </summary>
public record StorePrices(string Perpetual);
