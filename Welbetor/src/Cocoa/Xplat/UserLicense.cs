/*
 * Holds license state for the direct-sale macOS build. The level is read from LocalLicense once at
 * construction and can later be changed through SetLevel, while edition and origin are fixed and
 * there is no in-app subscription expiry. Nag checks derive from the level, and Supports passes it
 * with the sales channel to FeaturePolicy.
 */
using Welbetor.Utils;
using RenderGet.Core;

namespace Welbetor.Cocoa.Xplat
{
    public class UserLicense : IUserLicense
    {
        UserLicenseEdition edition = UserLicenseEdition.ValueAdd;
        UserLicenseOrigin origin = UserLicenseOrigin.StoreAssisted;
        UserLicenseLevel level;

        public UserLicense()
        {
            level = LocalLicense.Level;
        }

        public async Task<UserLicenseLevel> GetLevel()
        {
            return await Task.FromResult(level);
        }

        public async Task<UserLicenseEdition> GetEdition()
        {
            return await Task.FromResult(edition);
        }

        public async Task<UserLicenseOrigin> GetOrigin()
        {
            return await Task.FromResult(origin);
        }

        public string GetBuyUri()
        {
            return Settings.WebsiteBuyUrl;
        }

        public async Task<DateTime?> GetInAppSubscriptionExpiry()
        {
            return await Task.FromResult(null as DateTime?);
        }

        public bool IsUpgradeNaggable()
        {
            // Levels above IntroductoryFree are never nagged; at or below it, LocalLicense decides
            // whether it is time.
            if (level > UserLicenseLevel.IntroductoryFree) return false;
            return LocalLicense.IsNagTime();
        }

        public bool IsFeatureNaggable()
        {
            return level <= UserLicenseLevel.IntroductoryFree;
        }

        public SalesChannel GetSalesChannel() => SalesChannel.Direct;

        public bool Supports(AppFeature feature) => FeaturePolicy.Supports(feature, level, RG.CanRender, GetSalesChannel());

        public async Task<bool> RequestStoreReview()
        {
            await Openers.ExternalUrl(Settings.ReviewForwarderUrl);
            ((IUserLicense)this).WriteReviewed();
            return true;
        }

        public async Task SetLevel(UserLicenseLevel level)
        {
            this.level = level;
            await Task.CompletedTask;
            // Listeners are notified after the new level is stored, so handlers see the updated
            // value.
            LicenseState.RaiseChanged();
        }
    }
}
