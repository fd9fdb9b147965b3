namespace Welbetor.Utils;
using System;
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
    Task<bool> PurchaseInAppSubscription();
    /// <summary>
    /// Whether this licence, on this platform and sales channel, allows the feature.
    /// </summary>
    bool Supports(AppFeature feature);
}
