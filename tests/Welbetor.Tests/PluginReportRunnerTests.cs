using System.Text.Json.Nodes;
using Welbetor.Models;
using Welbetor.ViewModels;
using Welbetor.ViewModels.PluginViewModels;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// Each report the command line and MCP offer, run through <see cref="PluginReportRunner"/> as
/// `api -m Get…Report` runs it, over a crawl of a small site built to trip it.
/// </summary>
public class PluginReportRunnerTests
{
    private const string Head = """<html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">""";

    private static async Task<(PluginResult Result, string Sort, JsonObject Json)> Run(PluginReportRequest request)
    {
        var (result, sort) = await PluginReportRunner.RunAsync(request);
        JsonObject json = PluginReportRunner.Wrap(new Api(), result, PluginReportRunner.GetMethod(request.Report), [], request.Offset, request.PerPage);
        return (result, sort, json);
    }

    private static List<JsonObject> Rows(JsonObject json) => [.. json["results"]!.AsArray().Select(node => node!.AsObject())];

    [Fact]
    public async Task IssuesListReportsTheSitesFlawsByLevelCategoryAndKey()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        Project project = await site.Crawl("issues runner site", configure: settings => settings.SitemapEnabled = true);

        var (_, sort, json) = await Run(new PluginReportRequest { Report = "issueslist", ProjectId = project.Id });

        Assert.Equal("-level", sort);
        var rows = Rows(json);
        // Highest level first.
        Assert.Equal("medium", (string)rows[0]["level"]!);
        Assert.Contains(rows, row => (string)row["key"]! == "page.title.missing" && (string)row["url"]! == site.Url("/untitled").AbsoluteUri);
        var broken = Assert.Single(rows, row => (string)row["key"]! == "crawl.http.not_found");
        Assert.Equal((site.Url("/missing").AbsoluteUri, 2L, "crawl"), ((string)broken["url"]!, (long)broken["cnt"]!, (string)broken["category"]!));
        // The lastmod that follows the loc in the sitemap is read.
        Assert.Contains("2999-01-01", (string)Assert.Single(rows, row => (string)row["key"]! == "index.sitemap.lastmod_invalid")["detail"]!);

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
        Assert.Equal(
            [("crawl.http.not_found", 1L, IssuesListCatalog.NotFound.Fix), ("page.title.missing", 1L, IssuesListCatalog.TitleMissing.Fix)],
            Rows(keyed).Select(row => ((string)row["key"]!, (long)row["urls"]!, (string)row["fix"]!)).OrderBy(row => row.Item1));
    }

    [Fact]
    public async Task IssuesListOnAProjectWithoutACompletedCrawlIsRefused()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        Project project = (await new Models.Projects().GetOrCreate("never crawled, runner", ProjectType.CrawledUrl, site.Root.AbsoluteUri))!;

        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PluginReportRunner.RunAsync(new PluginReportRequest { Report = "issueslist", ProjectId = project.Id }));
        Assert.Contains("completed crawl", refusal.Message);
    }

    [Fact]
    public async Task LinkCheckListsEachBrokenLinkWithItsReferences()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        Project project = await site.Crawl("link runner site");

        var (_, sort, json) = await Run(new PluginReportRequest { Report = "linkcheck", ProjectId = project.Id });

        Assert.Equal("id", sort);
        var rows = Rows(json);
        Assert.All(rows, row => Assert.Equal((site.Url("/missing").AbsoluteUri, "404"), ((string)row["url"]!, (string)row["status"]!)));
        Assert.Equal([site.Url("/").AbsoluteUri, site.Url("/about").AbsoluteUri], rows.Select(row => (string)row["reference"]!).Order());

        var (_, _, distinct) = await Run(new PluginReportRequest { Report = "linkcheck", ProjectId = project.Id, Distinct = true });
        Assert.Equal(site.Url("/missing").AbsoluteUri, (string)Assert.Single(Rows(distinct))["url"]!);
    }

    [Fact]
    public async Task ExporterExportsTheSearchedPagesWithTheirFields()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        Project project = await site.Crawl("exporter report site");

        PluginResult table = await new ExporterPlugin { ProjectId = project.Id, Target = "csv", Query = "status: 404", Fields = ["status", "type"] }.Process();

        Assert.Equal(["ID", "URL", "STATUS", "TYPE"], table.Headings);
        Assert.Equal([site.Url("/missing").AbsoluteUri, "404", "html"], Assert.Single(table.Rows)[1..]);

        // A WARC archive of the pages, their headers and bodies.
        PluginResult warc = await new ExporterPlugin { ProjectId = project.Id, Target = "html", Query = "status: 200" }.Process();

        Assert.Equal("html", warc.Extra["format"]);
        Assert.StartsWith("WARC/1.1\nWARC-Type: warcinfo", warc.Extra["warc"]);
        Assert.Contains("WARC-Target-URI: " + site.Url("/about").AbsoluteUri, warc.Extra["warc"]);
        Assert.Contains("<title>About the test site</title>", warc.Extra["warc"]);
    }

    [Fact]
    public async Task SpellCheckFindsTheMisspeltWordsInTheDictionaryAsked()
    {
        using TestSite site = new();
        site.Page("/", Head + """<title>Spelling</title></head><body><p>This page has a mispeled word and the colour of a model zzz123 named foo_bar.</p><p>Another mispeled word here.</p></body></html>""");
        Project project = await site.Crawl("spelling site");

        var (_, sort, json) = await Run(new PluginReportRequest { Report = "spellcheck", ProjectId = project.Id });

        Assert.Equal("term", sort);
        var rows = Rows(json);
        Assert.Equal(["colour", "foo_bar", "mispeled", "zzz123"], rows.Select(row => (string)row["term"]!));
        var misspelt = rows.Single(row => (string)row["term"]! == "mispeled");
        Assert.Equal(2, (long)misspelt["cnt"]!);
        Assert.Equal(site.Url("/").AbsoluteUri, (string)misspelt["url"]!);

        // British spelling, digits and punctuation set aside.
        var (_, _, british) = await Run(new PluginReportRequest
        {
            Report = "spellcheck", ProjectId = project.Id, Language = "en_GB", IgnoreNumbers = true, IgnorePunctuation = true,
        });
        Assert.Equal(["mispeled"], Rows(british).Select(row => (string)row["term"]!));

        // The user's own dictionary, which knows the misspelling and not the British word.
        var (_, _, own) = await Run(new PluginReportRequest
        {
            Report = "spellcheck", ProjectId = project.Id, IgnoreNumbers = true, IgnorePunctuation = true,
            AffFileContent = "SET UTF-8\n", DicFileContent = "9\nspelling\npage\nhas\nword\nmodel\nnamed\nanother\nhere\nmispeled\n",
        });
        Assert.Equal(["colour"], Rows(own).Select(row => (string)row["term"]!));
    }

    [Fact]
    public async Task CannibalizationRanksThePagesCompetingForEachPhrase()
    {
        using TestSite site = new();
        site.Page("/", Head + """<title>Shop</title></head><body><a href="/widgets">Widgets</a> <a href="/blog">Blog</a> <a href="/about">About</a></body></html>""")
            .Page("/widgets", Head + """<title>Blue widgets</title></head><body><p>Blue widgets for sale. Our blue widgets are the best blue widgets.</p></body></html>""")
            .Page("/blog", Head + """<title>Blog</title></head><body><p>We wrote about blue widgets once, and about red gadgets.</p><p>Many other things happen here too, every day of the week.</p></body></html>""")
            .Page("/about", Head + """<title>About</title></head><body><p>A small company.</p></body></html>""");
        Project project = await site.Crawl("keyword site");

        var (result, sort, json) = await Run(new PluginReportRequest
        {
            Report = "cannibalization", ProjectId = project.Id, Keywords = ["blue widgets", "red gadgets"], Language = "en",
        });

        Assert.Equal("keywords|-rank", sort);
        var rows = Rows(json);
        Assert.Equal(
            [("blue widgets", site.Url("/widgets").AbsoluteUri, 1.0), ("blue widgets", site.Url("/blog").AbsoluteUri, 0.0), ("red gadgets", site.Url("/blog").AbsoluteUri, 0.0)],
            rows.Select(row => ((string)row["keywords"]!, (string)row["url"]!, (double)row["rank"]!)));
        Assert.Equal(3u, result.Total);
    }

    [Fact]
    public async Task ScraperCapturesWhatEachSelectorSelects()
    {
        using TestSite site = new();
        site.Page("/", Head + """<title>Products</title></head><body><h1>Products</h1><a href="/one">One</a> <a href="/two">Two</a></body></html>""")
            .Page("/one", Head + """<title>One</title></head><body><h1>One</h1><p class="price">€10</p><p>SKU-1001</p></body></html>""")
            .Page("/two", Head + """<title>Two</title></head><body><h1>Two</h1><p class="price">€10</p><p>SKU-2002</p></body></html>""");
        Project project = await site.Crawl("scraper site");
        List<string> selectors = ["xpath://h1", "css:text:p.price", @"regex:SKU-(\d+)"];

        var (_, _, json) = await Run(new PluginReportRequest { Report = "scraper", ProjectId = project.Id, Selectors = selectors });

        var found = Rows(json).Select(row => ((string)row["url"]!, (string)row["selector"]!, (string)row["value"]!)).ToList();
        Assert.Contains((site.Url("/").AbsoluteUri, "//h1", "<h1>Products</h1>"), found);
        Assert.Contains((site.Url("/one").AbsoluteUri, "p.price", "€10"), found);
        Assert.Contains((site.Url("/two").AbsoluteUri, @"SKU-(\d+)", "2002"), found);
        Assert.Equal(7, found.Count);

        // Distinct: one row per selection, with the pages it was found on.
        var (_, sort, distinct) = await Run(new PluginReportRequest { Report = "scraper", ProjectId = project.Id, Selectors = selectors, Distinct = true });
        Assert.Equal("-urls", sort);
        var first = Rows(distinct)[0];
        Assert.Equal(("p.price", "€10", 2L), ((string)first["selector"]!, (string)first["value"]!, (long)first["urls"]!));
        Assert.Equal(6, Rows(distinct).Count);
    }
}
