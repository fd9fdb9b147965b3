/*
 * Resolves the user's license level: it starts from the local level and raises it only when a
 * packaged app's Store license is active, falling back to the local level otherwise.
 */
using System.Runtime.Versioning;
using Welbetor.Utils;
using Windows.ApplicationModel;
using Windows.Services.Store;

namespace Welbetor.WindowsLauncher;

internal static class WindowsLicense
{
    [SupportedOSPlatform("windows10.0.19041")]
    internal static async Task<UserLicenseLevel> ResolveAsync()
    {
        var level = LocalLicense.Level;

        // Package.Current throws InvalidOperationException without package identity, so unpackaged
        // runs skip the Store query.
        try { _ = Package.Current; }
        catch (InvalidOperationException) { return level; }

        try
        {
            var license = await StoreContext.GetDefault().GetAppLicenseAsync();
            if (!license.IsActive) return level;
            // A Store trial counts as Trial only while local trial days remain.
            var storeLevel = license.IsTrial
                ? LocalLicense.TrialDaysLeft > 0 ? UserLicenseLevel.Trial : UserLicenseLevel.None
                : UserLicenseLevel.Pro;
            // Keeps the higher enum value, so the Store result never lowers the local level.
            return storeLevel > level ? storeLevel : level;
        }
        catch { return level; }
    }
}
