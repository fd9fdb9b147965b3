using Welbetor.Models;
using Welbetor.ViewModels.PluginViewModels;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// The built-in reports over crawls of small sites made to trip them.
/// </summary>
public class PluginReportTests
{
    private const string Head = """<html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">""";

    /// <summary>
    /// A site with one page missing its title, two pages linking to a page that isn't there, and
    /// a sitemap whose entry gives a lastmod far in the future after its loc.
    /// </summary>
    private static TestSite FlawedSite()
    {
        TestSite site = new();
        site.Page("/", Head + """<title>Home of the test site</title><meta name="description" content="The home page."></head><body><main><h1>Home</h1><p>Welcome to the site.</p><a href="/untitled">Untitled</a> <a href="/about">About</a> <a href="/missing">Gone</a></main></body></html>""")
            .Page("/untitled", Head + """</head><body><main><h1>No title here</h1><p>This page has no title element.</p><a href="/">Home</a></main></body></html>""")
            .Page("/about", Head + """<title>About the test site</title><meta name="description" content="About us."></head><body><main><h1>About</h1><p>About us.</p><a href="/missing">Also gone</a></main></body></html>""")
            .Add("/sitemap.xml", 200, "application/xml", $"""<?xml version="1.0"?><urlset xmlns="http://www.sitemaps.org/schemas/sitemap/0.9"><url><loc>{site.Root}</loc><lastmod>2999-01-01</lastmod></url></urlset>""");
        return site;
    }

    private static Task<Project> CrawlWithSitemap(TestSite site, string name) =>
        site.Crawl(name, configure: settings => settings.SitemapEnabled = true);

    private static string Cell(PluginResult result, List<string> row, string heading) => row[result.Headings.IndexOf(heading)];

    [Fact]
    public async Task IssuesListReportsTheSitesFlaws()
    {
        using TestSite site = FlawedSite();
        Project project = await CrawlWithSitemap(site, "issues site");

        PluginResult result = await new IssuesListPlugin { ProjectId = project.Id }.Process();

        Assert.False(result.Extra.ContainsKey("error"));
        var found = result.Rows.Select(row => (Key: Cell(result, row, "KEY"), Url: Cell(result, row, "URL"), Row: row)).ToList();
        Assert.Contains(found, f => f.Key == "page.title.missing" && f.Url == site.Url("/untitled").AbsoluteUri);
        var broken = Assert.Single(found, f => f.Key == "crawl.http.not_found");
        Assert.Equal(site.Url("/missing").AbsoluteUri, broken.Url);
        // Two pages link to it: the weight counts them and the level is the catalog's.
        Assert.Equal("2", Cell(result, broken.Row, "CNT"));
        Assert.Equal("medium", Cell(result, broken.Row, "LEVEL"));
        Assert.Equal("crawl", Cell(result, broken.Row, "CATEGORY"));
        // The lastmod that follows the loc is read.
        var lastmod = Assert.Single(found, f => f.Key == "index.sitemap.lastmod_invalid");
        Assert.Contains("2999-01-01", Cell(result, lastmod.Row, "DETAIL"));
        Assert.DoesNotContain(found, f => f.Url == site.Url("/about").AbsoluteUri && f.Key.StartsWith("page.title", StringComparison.Ordinal));

        // Levels and categories narrow the rows to what they name.
        PluginResult content = await new IssuesListPlugin
        {
            ProjectId = project.Id,
            Categories = [IssueCategory.Content],
            Levels = [IssueLevel.Medium, IssueLevel.High],
        }.Process();

        Assert.NotEmpty(content.Rows);
        Assert.All(content.Rows, row => Assert.Equal("content", Cell(content, row, "CATEGORY")));
        Assert.All(content.Rows, row => Assert.Contains(Cell(content, row, "LEVEL"), new[] { "medium", "high" }));
        Assert.Contains(content.Rows, row => Cell(content, row, "KEY") == "page.title.missing");
    }

    [Fact]
    public async Task IssuesListRefusesAProjectWithoutACompletedCrawl()
    {
        using TestSite site = FlawedSite();
        Project project = (await new Projects().GetOrCreate("never crawled", ProjectType.CrawledUrl, site.Root.AbsoluteUri))!;

        PluginResult result = await new IssuesListPlugin { ProjectId = project.Id }.Process();

        Assert.Contains("completed crawl", result.Extra["error"]);
        Assert.Empty(result.Rows);
    }

    [Fact]
    public async Task LinkCheckListsEachBrokenLinkWithItsReferences()
    {
        using TestSite site = FlawedSite();
        Project project = await CrawlWithSitemap(site, "link site");

        PluginResult all = await new LinkCheckPlugin { ProjectId = project.Id }.Process();

        Assert.Equal(["ID", "STATUS", "URL", "REFERENCE"], all.Headings);
        Assert.Equal(2, all.Rows.Count);
        Assert.All(all.Rows, row => Assert.Equal([site.Url("/missing").AbsoluteUri, "404"], [Cell(all, row, "URL"), Cell(all, row, "STATUS")]));
        Assert.Equal([site.Url("/").AbsoluteUri, site.Url("/about").AbsoluteUri], all.Rows.Select(row => Cell(all, row, "REFERENCE")).Order());

        PluginResult distinct = await new LinkCheckPlugin { ProjectId = project.Id, Distinct = true }.Process();

        var row = Assert.Single(distinct.Rows);
        Assert.Equal(site.Url("/missing").AbsoluteUri, Cell(distinct, row, "URL"));
    }

    [Fact]
    public async Task HistoryFollowsTwoCompletedCrawls()
    {
        using TestSite site = FlawedSite();
        Project project = await CrawlWithSitemap(site, "history site");
        site.Page("/new", Head + """<title>New page</title></head><body><p>Added later.</p></body></html>""")
            .Page("/", Head + """<title>Home of the test site</title></head><body><a href="/untitled">Untitled</a> <a href="/about">About</a> <a href="/new">New</a> <a href="/missing">Gone</a></body></html>""");
        await CrawlWithSitemap(site, "history site");

        HistoryReport report = await new HistoryPlugin { ProjectId = project.Id }.ProcessGui();

        Assert.True(report.HasData);
        Assert.Equal(2, report.CrawlTable.Rows.Count);
        var pages = report.CrawlTable.Rows.Select(row => int.Parse(row[report.CrawlTable.Headings.IndexOf("PAGES")])).ToList();
        Assert.Equal(pages[0] + 1, pages[1]);
        // Four resource types per crawl; the second crawl's internal pages grew by one of three.
        Assert.Equal(8, report.StatusTable.Rows.Count);
        var internalPages = report.StatusTable.Rows.Where(row => row[2] == "page internal").ToList();
        Assert.Equal("", internalPages[0][report.StatusTable.Headings.IndexOf("Δ")]);
        Assert.Equal("25", internalPages[1][report.StatusTable.Headings.IndexOf("Δ")]);
        Assert.Contains("<polyline class=\"pageInternal ok\"", report.PageCountsSvg);

        HistoryReport empty = await new HistoryPlugin { ProjectId = project.Id + 1000 }.ProcessGui();
        Assert.False(empty.HasData);
    }
}
