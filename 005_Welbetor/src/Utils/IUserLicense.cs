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
