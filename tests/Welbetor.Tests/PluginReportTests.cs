/*
 * Small sites built to trip specific checks, run through the built-in reports that read completed
 * crawls and through the store that keeps report forms. FlawedSite is shared with the runner
 * tests; the history test crawls it twice, changing it in between, and compares the two crawls in
 * the report's tables and chart. The form test saves a report form for one project and version and
 * reads it back under other projects and versions.
 */
using System.Text.Json.Nodes;
using Welbetor.Models;
using Welbetor.Pages.Plugins;
using Welbetor.ViewModels.PluginViewModels;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// The built-in reports over crawls of small sites made to trip them.
/// </summary>
public class PluginReportTests
{
    /// <summary>
    /// Opens each page's head without closing it, so every page can add its own title and meta
    /// before closing the head itself.
    /// </summary>
    private const string Head = """<html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">""";

    /// <summary>
    /// A site with one page missing its title, two pages linking to a page that isn't there, and
    /// a sitemap whose entry gives a lastmod far in the future after its loc.
    /// </summary>
    internal static TestSite FlawedSite()
    {
        // The sitemap's loc is the site's own root, so the address is known only once the site
        // exists.
        TestSite site = new();
        site.Page("/", Head + """<title>Home of the test site</title><meta name="description" content="The home page."></head><body><main><h1>Home</h1><p>Welcome to the site.</p><a href="/untitled">Untitled</a> <a href="/about">About</a> <a href="/missing">Gone</a></main></body></html>""")
            .Page("/untitled", Head + """</head><body><main><h1>No title here</h1><p>This page has no title element.</p><a href="/">Home</a></main></body></html>""")
            .Page("/about", Head + """<title>About the test site</title><meta name="description" content="About us."></head><body><main><h1>About</h1><p>About us.</p><a href="/missing">Also gone</a></main></body></html>""")
            .Add("/sitemap.xml", 200, "application/xml", $"""<?xml version="1.0"?><urlset xmlns="http://www.sitemaps.org/schemas/sitemap/0.9"><url><loc>{site.Root}</loc><lastmod>2999-01-01</lastmod></url></urlset>""");
        return site;
    }

    /// <summary>
    /// Both history crawls read the sitemap the same way, keeping their counts comparable.
    /// </summary>
    private static Task<Project> CrawlWithSitemap(TestSite site, string name) =>
        site.Crawl(name, configure: settings => settings.SitemapEnabled = true);

    [Fact]
    public async Task HistoryFollowsTwoCompletedCrawls()
    {
        using TestSite site = FlawedSite();
        Project project = await CrawlWithSitemap(site, "history site");
        // Adds /new and replaces the home page with one that links to it, so the second crawl
        // finds one more page than the first.
        site.Page("/new", Head + """<title>New page</title></head><body><p>Added later.</p></body></html>""")
            .Page("/", Head + """<title>Home of the test site</title></head><body><a href="/untitled">Untitled</a> <a href="/about">About</a> <a href="/new">New</a> <a href="/missing">Gone</a></body></html>""");
        // Crawled again under the same name; the report below reads both crawls under the first
        // project's id.
        await CrawlWithSitemap(site, "history site");

        HistoryReport report = await new HistoryPlugin { ProjectId = project.Id }.ProcessGui();

        Assert.True(report.HasData);
        Assert.Equal(2, report.CrawlTable.Rows.Count);
        // The PAGES column is found by its heading, and each crawl's value is parsed from the
        // table's text.
        var pages = report.CrawlTable.Rows.Select(row => int.Parse(row[report.CrawlTable.Headings.IndexOf("PAGES")])).ToList();
        Assert.Equal(pages[0] + 1, pages[1]);
        // Four resource types per crawl; the second crawl's internal pages grew by one of three.
        Assert.Equal(8, report.StatusTable.Rows.Count);
        var internalPages = report.StatusTable.Rows.Where(row => row[2] == "page internal").ToList();
        // The first crawl has nothing before it to compare with, so its change column is empty.
        Assert.Equal("", internalPages[0][report.StatusTable.Headings.IndexOf("Δ")]);
        Assert.Equal("25", internalPages[1][report.StatusTable.Headings.IndexOf("Δ")]);
        // The page-count chart draws a line for internal pages.
        Assert.Contains("<polyline class=\"pageInternal ok\"", report.PageCountsSvg);

        // An id with no crawls gives a report without data rather than an error.
        HistoryReport empty = await new HistoryPlugin { ProjectId = project.Id + 1000 }.ProcessGui();
        Assert.False(empty.HasData);
    }
    /// <summary>
    /// Report forms saved per project and per app version, with root lists shared across both.
    /// </summary>
    [Fact]
    public async Task ReportFormsAreKeptPerProjectForTheVersionThatSavedThem()
    {
        JsonObject defaults = new() { ["perPageStr"] = "20" };
        // Loaded for project 1 at version 2.0.1, starting from the defaults since nothing is saved
        // yet.
        PluginAutoform form = await PluginAutoform.LoadAsync(1, "/reports/spellcheck/", defaults, "2.0.1");
        form.Set("perPageStr", "50");
        // Root lists are stored outside the per-project form, as the reads under version 2.0.2
        // show.
        form.SetRootStringList("ignored", ["welbetor"]);
        await form.SaveAsync(new JsonObject { ["url"] = "/reports/spellcheck/", ["title"] = "Spell Check" });

        // The fallback "5" never shows: project 1 has its saved 50 and project 2 falls back to the
        // default 20.
        Assert.Equal("50", (await PluginAutoform.LoadAsync(1, "/reports/spellcheck/", defaults, "2.0.1")).GetString("perPageStr", "5"));
        Assert.Equal("20", (await PluginAutoform.LoadAsync(2, "/reports/spellcheck/", defaults, "2.0.1")).GetString("perPageStr", "5"));

        // Another version starts from the defaults; the root lists serve every project and version.
        PluginAutoform newer = await PluginAutoform.LoadAsync(1, "/reports/spellcheck/", defaults, "2.0.2");
        // A version with no saved form starts again from the defaults, yet still sees the ignored
        // list.
        Assert.Equal("20", newer.GetString("perPageStr", "5"));
        Assert.Equal(["welbetor"], newer.GetRootStringList("ignored"));
    }
}
