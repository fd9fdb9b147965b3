/*
 * Fixes the user's license level once, at construction, by combining the Microsoft Store app
 * license with the locally held license. The level, edition, origin and nag queries all answer
 * from those stored fields. The Store query blocks the constructing thread until it completes.
 * In-app subscription purchase is not supported, and the subscription expiry is always null.
 */
using Welbetor.Utils;
using Microsoft.UI.Xaml;
using System.Runtime.CompilerServices;
using Windows.Services.Store;
using WinRT.Interop;

namespace Welbetor.Maui.Xplat
{
    public class UserLicense : IUserLicense
    {
        /// <summary>
        /// Assigned only in the constructor; the getters and nag checks read these fields without
        /// querying the Store again.
        /// </summary>
        private UserLicenseLevel level;
        private UserLicenseEdition edition;
        private UserLicenseOrigin origin;

        public UserLicense()
        {
            var platformLicense = UserLicenseLevel.None;
            var localLicense = LocalLicense.Level;

            // Blocks on the Store query; an exception from GetLicence surfaces here as an
            // AggregateException out of the constructor.
            StoreAppLicense appLicense = Task.Run(GetLicence).Result;

            // An active non-trial license maps to Paid, an active trial to Trial, and anything
            // inactive to None.
            if (appLicense.IsActive && !appLicense.IsTrial)
            {
                platformLicense = UserLicenseLevel.Paid;
            }
            else if (appLicense.IsActive)
            {
                // Allow all features during trial period
                platformLicense = UserLicenseLevel.Trial;
            }
            else
            {
                platformLicense = UserLicenseLevel.None;
            }

            edition = UserLicenseEdition.Pro;

            // The platform level wins only when it is strictly higher. For example, local Trial
            // with Store Paid gives Paid/Platform, while Paid on both sides gives Paid/Server.
            // This relies on the numeric order of UserLicenseLevel.
            if (localLicense < platformLicense)
            {
                origin = UserLicenseOrigin.Platform;
                level = platformLicense;
            }
            else
            {
                origin = UserLicenseOrigin.Server;
                level = localLicense;
            }

        }

        private async Task<StoreAppLicense> GetLicence()
        {
            Microsoft.Maui.Controls.Window window = App.GetWindow();
            var mauiWindowHandler = window.Handler.VirtualView;
            // The native window handle comes from the MAUI window's platform view.
            var hWnd = WinRT.Interop.WindowNative.GetWindowHandle((((Microsoft.Maui.Controls.Element)window).Handler.PlatformView));

            // A desktop app's StoreContext must be associated with an owner window handle before
            // its calls are made, hence the Initialize call that follows.
            StoreContext storeContext = StoreContext.GetDefault();
            // Initialize StoreContext with the window handle
            WinRT.Interop.InitializeWithWindow.Initialize(storeContext, hWnd);
            var appLicenseAsync = storeContext.GetAppLicenseAsync();
            return await appLicenseAsync;
        }

        public async Task<UserLicenseLevel> GetLevel()
        {
            return await Task.FromResult(this.level);
        }

        public async Task<UserLicenseEdition> GetEdition()
        {
            return await Task.FromResult(this.edition);
        }

        public async Task<UserLicenseOrigin> GetOrigin()
        {
            return await Task.FromResult(this.origin);
        }

        public string GetBuyUri()
        {
            // Decides from LocalLicense.Origin rather than the origin stored here: the store URL
            // is returned only when that origin is Platform, and the website URL otherwise.
            return LocalLicense.Origin != UserLicenseOrigin.Platform
                ? Settings.WebsiteBuyUrl : Settings.MicrosoftStoreUrl;
        }

        public bool IsUpgradeNaggable()
        {
            // Nagging is possible only below Trial, and then only when LocalLicense reports it is
            // nag time.
            if (this.level >= UserLicenseLevel.Trial)
            {
                return false;
            }
            if (!LocalLicense.IsNagTime())
            {
                return false;
            }
            return true;
        }

        public bool IsFeatureNaggable()
        {
            return this.level < UserLicenseLevel.Trial;
        }

        public async Task<bool> PurchaseInAppSubscription()
        {
            await Task.Yield();
            // The yield makes the exception surface when the caller awaits, not at the call
            // itself.
            throw new NotSupportedException();
        }

        public async Task<DateTime?> GetInAppSubscriptionExpiry()
        {
            return await Task.FromResult<DateTime?>(null);
        }
    }
}
