/*
 * Runs the issues list the way the API's GetIssuesReport does, through PluginReportRunner, and
 * checks both its rows and its refusal of a project with no completed crawl. Run passes the
 * request to RunAsync for the result and sort, then wraps them into the JSON an API answer
 * carries, and Rows reads the rows back out of that JSON. The site crawled is
 * PluginReportTests.FlawedSite, whose missing title, broken links and future sitemap lastmod each
 * give a known issue.
 */
using System.Text.Json.Nodes;
using Welbetor.Models;
using Welbetor.ViewModels;
using Welbetor.ViewModels.PluginViewModels;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// The issues list, run through <see cref="PluginReportRunner"/> as `api -m GetIssuesReport` runs
/// it, over a crawl of a small site built to trip it.
/// </summary>
public class PluginReportRunnerTests
{
    /// <summary>
    /// Wrap gets the report's method from GetMethod, an empty extra list, and the request's own
    /// offset and page size, so the paging in the JSON follows the request.
    /// </summary>
    private static async Task<(PluginResult Result, string Sort, JsonObject Json)> Run(PluginReportRequest request)
    {
        var (result, sort) = await PluginReportRunner.RunAsync(request);
        JsonObject json = PluginReportRunner.Wrap(new Api(), result, PluginReportRunner.GetMethod(request.Report), [], request.Offset, request.PerPage);
        return (result, sort, json);
    }

    /// <summary>
    /// The "!" means an answer with no "results" array, or with a null row, fails here.
    /// </summary>
    private static List<JsonObject> Rows(JsonObject json) => [.. json["results"]!.AsArray().Select(node => node!.AsObject())];

    [Fact]
    public async Task IssuesListReportsTheSitesFlawsByLevelCategoryAndKey()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        // The sitemap has to be enabled for the crawl to read it and report its lastmod.
        Project project = await site.Crawl("issues runner site", configure: settings => settings.SitemapEnabled = true);

        var (_, sort, json) = await Run(new PluginReportRequest { Report = "issueslist", ProjectId = project.Id });

        // With no sort requested, the list is ordered by level, highest first.
        Assert.Equal("-level", sort);
        var rows = Rows(json);
        // Highest level first.
        Assert.Equal("medium", (string)rows[0]["level"]!);
        Assert.Contains(rows, row => (string)row["key"]! == "page.title.missing" && (string)row["url"]! == site.Url("/untitled").AbsoluteUri);
        // One row for the key, with a count of 2 because two pages, home and About, link to
        // /missing.
        var broken = Assert.Single(rows, row => (string)row["key"]! == "crawl.http.not_found");
        Assert.Equal((site.Url("/missing").AbsoluteUri, 2L, "crawl"), ((string)broken["url"]!, (long)broken["cnt"]!, (string)broken["category"]!));
        // The lastmod that follows the loc in the sitemap is read.
        Assert.Contains("2999-01-01", (string)Assert.Single(rows, row => (string)row["key"]! == "index.sitemap.lastmod_invalid")["detail"]!);

        // Filtered to content issues of medium or high level; the rows must be non-empty and all
        // match both filters.
        var (_, _, content) = await Run(new PluginReportRequest
        {
            Report = "issueslist", ProjectId = project.Id, Categories = ["content"], Levels = ["medium", "high"],
        });
        Assert.NotEmpty(Rows(content));
        Assert.All(Rows(content), row => Assert.True((string)row["category"]! == "content" && (string)row["level"]! is "medium" or "high"));

        // Keys, summarized: one row per issue with the URLs it was found on and the catalog's words.
        var (_, _, keyed) = await Run(new PluginReportRequest
        {
            Report = "issueslist", ProjectId = project.Id, Keys = ["crawl.http.not_found", "PAGE.TITLE.MISSING"], Distinct = true,
        });
        // The keys match regardless of case, so PAGE.TITLE.MISSING still finds page.title.missing;
        // each issue occurs on one URL here, /missing and /untitled.
        Assert.Equal(
            [("crawl.http.not_found", 1L, IssuesListCatalog.NotFound.Fix), ("page.title.missing", 1L, IssuesListCatalog.TitleMissing.Fix)],
            Rows(keyed).Select(row => ((string)row["key"]!, (long)row["urls"]!, (string)row["fix"]!)).OrderBy(row => row.Item1));
    }

    [Fact]
    public async Task IssuesListOnAProjectWithoutACompletedCrawlIsRefused()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        // Created without a crawl, so there is no completed crawl to report on.
        Project project = (await new Models.Projects().GetOrCreate("never crawled, runner", ProjectType.CrawledUrl, site.Root.AbsoluteUri))!;

        // The refusal comes from RunAsync itself, before any JSON is built.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PluginReportRunner.RunAsync(new PluginReportRequest { Report = "issueslist", ProjectId = project.Id }));
        Assert.Contains("completed crawl", refusal.Message);
    }
}
