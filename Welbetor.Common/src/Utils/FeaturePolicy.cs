/*
 * Decides which application features are available from the license level, whether rendering is
 * possible and the sales channel. Supports is the one decision point. On the Free channel it is
 * evaluated as Community, whatever level is passed.
 */
using Welbetor.Models;

namespace Welbetor.Utils;

public static class FeaturePolicy
{
    private static bool IsPlus(UserLicenseLevel level) => level >= UserLicenseLevel.Plus;
    /// <summary>
    /// A Plus level sold through Store is not Pro; Pro also needs the Direct or Packaged channel.
    /// </summary>
    private static bool IsPro(UserLicenseLevel level, SalesChannel channel) =>
        IsPlus(level) && (channel == SalesChannel.Direct || channel == SalesChannel.Packaged);

    /// <summary>
    /// Every channel except Store, Free and the default value included, gets the Pro name and key.
    /// </summary>
    public static string ProductName(SalesChannel channel) =>
        channel == SalesChannel.Store ? "WelbeTor Plus" : "WelbeTor Pro";

    public static string ProductKey(SalesChannel channel) =>
        channel == SalesChannel.Store ? "plus" : "pro";

    public static bool NeedsRender(AppFeature feature) =>
        feature == AppFeature.JavascriptRendering || feature == AppFeature.JavascriptOption;

    /// <summary>
    /// Example: with a Plus level, canRender true and the Store channel, JavascriptRendering is
    /// false because Store is not Pro, while TurboThreads is true. Features without an arm are
    /// false.
    /// </summary>
    public static bool Supports(AppFeature feature, UserLicenseLevel level, bool canRender, SalesChannel channel)
    {
        if (channel == SalesChannel.Free)
            level = UserLicenseLevel.Community;
        return feature switch
        {
            AppFeature.JavascriptRendering => canRender && IsPro(level, channel),
            AppFeature.JavascriptOption => canRender && channel != SalesChannel.Free,
            AppFeature.TurboThreads => IsPlus(level),
            AppFeature.CrawlHeaders => IsPlus(level),
            AppFeature.CrawlDisallows => IsPlus(level),
            AppFeature.UrlRewrites => true,
            AppFeature.IndexMetaNoRobots => channel != SalesChannel.Free,
            AppFeature.FollowRelNoFollow => channel != SalesChannel.Free,
            AppFeature.InAppLicensing => channel != default(SalesChannel) && channel != SalesChannel.Free,
            AppFeature.ProTrial => channel == SalesChannel.Direct,
            AppFeature.LicenseValidation => channel == SalesChannel.Direct || channel == SalesChannel.Packaged,
            AppFeature.TurboThreadsOption => channel == SalesChannel.Store ? IsPlus(level) : channel != SalesChannel.Free,
            AppFeature.CrawlHeadersOption => channel != SalesChannel.Free,
            AppFeature.CrawlDisallowsOption => channel != SalesChannel.Free,
            AppFeature.CrawlOverridesOption => channel != SalesChannel.Free,
            AppFeature.UpgradeNag => channel == SalesChannel.Direct,
            AppFeature.CommandLine => channel == SalesChannel.Direct,
            AppFeature.DeveloperTools => channel == SalesChannel.Direct,
            _ => false
        };
    }
}
