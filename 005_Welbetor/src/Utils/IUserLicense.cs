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
}

/// <summary>
/// Zero on each licence enum marks a value not yet resolved.
/// </summary>
public enum UserLicenseEdition
{
    Undefined = 0,
    Mobile = 1,
    Desktop = 2,
}

public enum UserLicenseLevel
{
    Undefined = 0,
    Personal = 1,
    Trial = 2,
    Standard = 3,
}

/// <summary>
/// Records where the licence was obtained.
/// </summary>
public enum UserLicenseOrigin
{
    Undefined = 0,
    Local = 1,
    MicrosoftStore = 2,
    GooglePlay = 3,
    AppleAppStore = 4
}
