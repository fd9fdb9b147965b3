/*
 * Supplies license information without any store integration. The level is read from
 * LocalLicense.Level at construction, the edition is fixed at Pro, and the origin is fixed at
 * Local. The async getters return these stored values, subscription expiry is always null, and
 * both in-app purchase methods throw NotSupportedException. SetLevel only replaces the cached
 * level, which drives both nag checks.
 */
using Welbetor.Utils;

namespace Welbetor.Linux.Xplat;

public class UserLicense : IUserLicense
{
    UserLicenseLevel level;
    UserLicenseEdition edition;
    UserLicenseOrigin origin;

    public UserLicense()
    {
        level = LocalLicense.Level;
        edition = UserLicenseEdition.Pro;
        origin = UserLicenseOrigin.Local;
    }


    public async Task<UserLicenseLevel> GetLevel() => await Task.FromResult<UserLicenseLevel>(level);

    public async Task<UserLicenseEdition> GetEdition() => await Task.FromResult<UserLicenseEdition>(edition);

    public async Task<UserLicenseOrigin> GetOrigin() => await Task.FromResult<UserLicenseOrigin>(origin);

    public string GetBuyUri() => Settings.WebsiteBuyUrl;

    public async Task<DateTime?> GetInAppSubscriptionExpiry() => await Task.FromResult<DateTime?>(null);

    public bool IsUpgradeNaggable()
    {
        // Levels above Plus are never nagged; at or below Plus, the decision falls to
        // LocalLicense.IsNagTime.
        if (level > UserLicenseLevel.Plus)
        {
            return false;
        }
        else if (!LocalLicense.IsNagTime())
        {
            return false;
        }
        return true;
    }

    public bool IsFeatureNaggable()
    {
        return level <= UserLicenseLevel.Plus;
    }

    public async Task<bool> PurchaseInAppSubscription()
    {
        await Task.Yield();
        throw new NotSupportedException();
    }

    public async Task<bool> PurchaseInAppPerpetual()
    {
        await Task.Yield();
        throw new NotSupportedException();
    }

    public async Task SetLevel(UserLicenseLevel level)
    {
        this.level = level;
    }
}
