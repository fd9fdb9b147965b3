using System.Text.Json.Nodes;
using Welbetor.Auxiliary;
using Welbetor.Models;
using Welbetor.Utils;
using Xunit;
using static Welbetor.Tests.RemoteStandIn;

namespace Welbetor.Tests;

/// <summary>
/// Each linked service, linked and loaded through the program's own code against the remote services
/// stand-in: the key tested and kept, the property matching the site picked, the figures the data file
/// holds for the crawled pages and the last 30 days loaded, then the link forgotten.
/// </summary>
public class LinkedServicesTests
{
    /// <summary>
    /// The one crawler instance the program uses; RefreshAuxiliary and StartCrawl act on whichever
    /// project Configure last handed to it.
    /// </summary>
    private static Crawler.Crawler Crawler => Welbetor.Crawler.Crawler.Instance;

    /// <summary>
    /// Two pages that link to each other, so one crawl reaches both and both have rows for the
    /// loaded figures to land on.
    /// </summary>
    private static TestSite Site() => new TestSite()
        .Page("/", """<html><head><title>Home</title></head><body><a href="/about">About</a></body></html>""")
        .Page("/about", """<html><head><title>About</title></head><body><a href="/">Home</a></body></html>""");

    private static JsonObject Search(double clicks, double impressions, double position) =>
        new() { ["clicks"] = clicks, ["impressions"] = impressions, ["position"] = position };

    private static JsonObject Visits(double views, double sessions, double users, double bounces, double seconds) =>
        new() { ["views"] = views, ["sessions"] = sessions, ["users"] = users, ["bounces"] = bounces, ["engagementSeconds"] = seconds };

    /// <summary>The project's figures as stored, by page address.</summary>
    private static async Task<Dictionary<string, ResourceAuxiliary>> Figures(Project project) =>
        (await new ResourcesAuxiliary().FilterByProject(project.Id)).Values.ToDictionary(row => row.Url);

    /// <summary>Saves the project's linked-service settings and makes it the crawler's project.</summary>
    private static async Task Configure(Project project, Action<ProjectCrawlSettings> configure)
    {
        // The settings are changed in place on the project's own object, then saved, so later
        // reads of the project see them.
        ProjectCrawlSettings settings = project.SettingsObject;
        configure(settings);
        await settings.SaveConfiguration(project);
        // Handing the crawler the project only after the save means the crawler picks up the new
        // service type and property.
        await Crawler.SetProject(project, false);
    }

    private static bool SecretsHold(string text)
    {
        // Returns false when the secrets file is absent, so the check after Forget passes whether
        // the file is deleted or only loses the key.
        string file = Path.Combine(Settings.ApplicationLocalApplicationData, "auxiliary.secrets.json");
        return File.Exists(file) && File.ReadAllText(file).Contains(text);
    }

    [Fact]
    public async Task AnalyticsLinksMatchesAndLoads()
    {
        using TestSite site = Site();
        string home = site.Url("/").AbsoluteUri, about = site.Url("/about").AbsoluteUri, gone = site.Url("/gone").AbsoluteUri;
        await Serve(new JsonObject
        {
            ["analytics"] = new JsonArray(
                new JsonObject { ["account"] = "7", ["accountName"] = "Other", ["property"] = "300", ["displayName"] = "Elsewhere", ["defaultUri"] = "https://www.example.com" },
                new JsonObject
                {
                    ["account"] = "8",
                    ["accountName"] = "Tests",
                    ["property"] = "400",
                    ["displayName"] = "Test site",
                    ["defaultUri"] = site.Root.AbsoluteUri.TrimEnd('/'),
                    ["pages"] = new JsonObject
                    {
                        [home] = Days((1, Visits(30, 20, 18, 5, 600)), (2, Visits(10, 10, 9, 5, 400)), (45, Visits(500, 500, 500, 0, 0))),
                        [about] = Days((1, Visits(4, 2, 2, 2, 20))),
                        // Reported but not crawled: kept as an orphan of the site.
                        [gone] = Days((5, Visits(3, 3, 3, 3, 0))),
                    },
                }),
        });
        Project project = await site.Crawl("analytics site");

        string key = KeyJson(Key);
        AuxiliaryCheck check = await Linking.Check(project, AuxiliaryService.Ga, key, string.Empty, "then", default);
        Assert.False(check.IsError, check.Said);
        // Properties from both accounts are listed, in account order.
        Assert.Equal(["300", "400"], check.Properties.Select(property => property.Id));
        // Property 400 is picked because its defaultUri equals the site root without the trailing
        // slash, while 300 points elsewhere; the label combines the display name with the id.
        Assert.Equal(new AuxiliaryProperty("400", "Test site (400)", site.Root.AbsoluteUri.TrimEnd('/')), check.Matched);
        Assert.True(await Linking.Keep(project, AuxiliaryService.Ga, key, default));

        // A property the account can't see is refused with the service's own words.
        await Configure(project, settings =>
        {
            settings.AnalyticsType = AnalyticsType.Ga;
            settings.AnalyticsProperty = "999";
        });
        AuxiliaryOutcome? refused = await Crawler.RefreshAuxiliary(AuxiliaryFamily.Analytics);
        Assert.True(refused?.IsError);
        Assert.Contains("User does not have sufficient permissions for this property", refused?.Message);

        await Configure(project, settings => settings.AnalyticsProperty = check.Matched!.Id);
        // Both crawled pages get figures, and the gone address, which was reported but not
        // crawled, is counted as one orphan.
        Assert.Equal(new AuxiliaryOutcome("Loaded 2 pages, 1 orphan.", false), await Crawler.RefreshAuxiliary(AuxiliaryFamily.Analytics));
        var figures = await Figures(project);
        // Only days 1 and 2 fall in the last 30 days, so home sums to views 30+10=40, visits
        // 20+10=30 and users 18+9=27, and day 45 is ignored.
        Assert.Equal((40L, 30L, 27L, AnalyticsType.Ga), (figures[home].AnalyticsViews, figures[home].AnalyticsVisits, figures[home].AnalyticsUsers, figures[home].AnalyticsService));
        // Bounce is the summed bounces over the summed sessions: (5+5)/30.
        Assert.Equal(10.0 / 30, figures[home].AnalyticsBounce!.Value, 6);
        // Duration is the summed engagement seconds over the summed sessions: (600+400)/30.
        Assert.Equal(1000.0 / 30, figures[home].AnalyticsDuration!.Value, 6);
        // About has a single day, 2 bounces over 2 sessions, so its bounce rate is 1.0.
        Assert.Equal((4L, 2L, 1.0), (figures[about].AnalyticsViews, figures[about].AnalyticsVisits, figures[about].AnalyticsBounce));
        Assert.Equal([gone], (await new ResourcesAuxiliary().FilterOrphans(project.Id)).Select(orphan => orphan.Url));

        await Linking.Forget(project, AuxiliaryFamily.Analytics);
        Assert.False(Linking.Status(project, AuxiliaryService.Ga).Held);
    }

    [Fact]
    public async Task BingLinksAndLoadsWithTheNextCrawl()
    {
        using TestSite site = Site();
        string home = site.Url("/").AbsoluteUri, about = site.Url("/about").AbsoluteUri;
        await Serve(new JsonObject
        {
            ["bing"] = new JsonObject
            {
                ["apiKeys"] = new JsonArray(BingKey),
                ["sites"] = new JsonArray(
                    new JsonObject
                    {
                        ["url"] = site.Root.AbsoluteUri,
                        ["pages"] = new JsonObject
                        {
                            [home] = Days((1, Search(2, 100, 2)), (3, Search(4, 300, 4)), (60, Search(99, 99, 1))),
                            [about] = Days((2, Search(0, 10, 9))),
                        },
                    },
                    new JsonObject { ["url"] = "http://unverified.example/", ["verified"] = false }),
            },
        });
        Project project = await site.Crawl("bing site");

        AuxiliaryCheck refused = await Linking.Check(project, AuxiliaryService.Bing, "ffffffffffffffffffffffffffffffff", string.Empty, "then", default);
        Assert.Equal((true, "Bing did not accept the key."), (refused.IsError, refused.Said));

        AuxiliaryCheck check = await Linking.Check(project, AuxiliaryService.Bing, BingKey, string.Empty, "then", default);
        Assert.False(check.IsError, check.Said);
        // The unverified site is left out, so only the test site is offered and matched.
        Assert.Equal([site.Root.AbsoluteUri], check.Properties.Select(property => property.Id));
        Assert.Equal(site.Root.AbsoluteUri, check.Matched?.Id);
        Assert.True(await Linking.Keep(project, AuxiliaryService.Bing, BingKey, default));

        // No property named: the crawl checks the link first, matches the site and loads after.
        await Configure(project, settings => settings.SearchType = SearchType.Bing);
        // With a search type set but no property, the crawl itself links and matches the site,
        // which its log records, and then loads the figures.
        await Crawler.StartCrawl();
        Crawl crawl = await project.GetCrawl();
        Assert.Contains("⚡ bing webmaster linked", crawl.Log);
        var figures = await Figures(project);
        // Day 60 is outside the window, so home sums clicks 2+4=6 and impressions 100+300=400;
        // position is weighted by impressions, (2×100+4×300)/400=3.5.
        Assert.Equal((6L, 400L, 3.5, SearchType.Bing), (figures[home].SearchClicks, figures[home].SearchImpressions, figures[home].SearchPosition, figures[home].SearchService));
        Assert.Equal((0L, 10L), (figures[about].SearchClicks, figures[about].SearchImpressions));

        await Linking.Forget(project, AuxiliaryFamily.Search);
        // Forgetting the search link also removes the Bing key from the stored secrets.
        Assert.False(SecretsHold(BingKey));
    }

    [Fact]
    public async Task MatomoLinksAndLoads()
    {
        using TestSite site = Site();
        string home = site.Url("/").AbsoluteUri, about = site.Url("/about").AbsoluteUri;
        await Serve(new JsonObject
        {
            ["matomo"] = new JsonObject
            {
                ["tokens"] = new JsonArray(MatomoToken),
                ["sites"] = new JsonArray(
                    new JsonObject { ["idsite"] = 1, ["name"] = "Elsewhere", ["mainUrl"] = "https://example.org" },
                    new JsonObject
                    {
                        ["idsite"] = 2,
                        ["name"] = "Test site",
                        ["mainUrl"] = site.Root.AbsoluteUri,
                        ["pages"] = new JsonObject
                        {
                            [home] = Days((1, Visits(12, 8, 7, 2, 300)), (4, Visits(8, 2, 2, 0, 100))),
                            [about] = Days((2, Visits(3, 1, 1, 1, 30))),
                        },
                    }),
            },
        });
        Project project = await site.Crawl("matomo site");
        string instance = Url + "/matomo/";

        AuxiliaryCheck refused = await Linking.Check(project, AuxiliaryService.Matomo, "00000000000000000000000000000000", instance, "then", default);
        Assert.Equal((true, "Matomo did not accept the token."), (refused.IsError, refused.Said));

        AuxiliaryCheck check = await Linking.Check(project, AuxiliaryService.Matomo, MatomoToken, instance, "then", default);
        Assert.False(check.IsError, check.Said);
        // Ids come from idsite; site 2 is matched because its mainUrl is the site root.
        Assert.Equal(["1", "2"], check.Properties.Select(property => property.Id));
        Assert.Equal("2", check.Matched?.Id);
        Assert.True(await Linking.Keep(project, AuxiliaryService.Matomo, MatomoToken, default));

        await Configure(project, settings =>
        {
            settings.AnalyticsType = AnalyticsType.Matomo;
            settings.AnalyticsUrl = instance;
            settings.AnalyticsProperty = check.Matched!.Id;
        });
        // No orphan is reported because every page in the figures was crawled.
        Assert.Equal(new AuxiliaryOutcome("Loaded 2 pages.", false), await Crawler.RefreshAuxiliary(AuxiliaryFamily.Analytics));
        var figures = await Figures(project);
        // Home sums days 1 and 4 to views 12+8=20, visits 8+2=10 and users 7+2=9; bounce is
        // (2+0)/10=0.2.
        Assert.Equal((20L, 10L, 9L, 0.2, AnalyticsType.Matomo), (figures[home].AnalyticsViews, figures[home].AnalyticsVisits, figures[home].AnalyticsUsers, figures[home].AnalyticsBounce, figures[home].AnalyticsService));
        Assert.Equal((3L, 1L, 1L), (figures[about].AnalyticsViews, figures[about].AnalyticsVisits, figures[about].AnalyticsUsers));

        await Linking.Forget(project, AuxiliaryFamily.Analytics);
        Assert.False(Linking.Status(project, AuxiliaryService.Matomo).Held);
        Assert.False(SecretsHold(MatomoToken));
    }
}
