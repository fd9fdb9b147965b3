/*
 * Renders the app's report pages with bUnit through PageHost, each over a project built by
 * crawling a small TestSite, and drives their forms and buttons as a user would. Rendering and
 * loading happen asynchronously, so each check on the markup runs inside WaitForAssertion, which
 * retries it until it passes or Wait runs out. Files the app saves land in
 * TestServices.SavedFolder; a test snapshots that folder with Saved before acting and then waits
 * for exactly one new file. The plug-in tests also read and write plug-in data through the Api and
 * Plugins models, and the directory test serves its feed through RemoteStandIn.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AngleSharp.Dom;
using Bunit;
using Microsoft.JSInterop;
using Welbetor.Models;
using Welbetor.Pages;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// The report pages, each opened in the window at its address over a crawl of a small site and
/// its main action driven as a user drives it.
/// </summary>
public class ReportPagesTests
{
    /// <summary>
    /// Upper bound for each WaitForAssertion in this class.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shared start of a test page; each page text appends its own title and closes head and body.
    /// </summary>
    private const string Head = """<html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">""";

    /// <summary>A remote plug-in's page, as the plug-in directory's makers serve one.</summary>
    private const string PluginPage = """<html><head><meta name="application" content="welbetor"><title>Page Lister</title></head><body><p>Lists the pages.</p></body></html>""";

    /// <summary>
    /// Rows of the results tables' bodies; a prefix such as .issueslist limits the search to tables
    /// inside that element.
    /// </summary>
    private static List<IElement> Rows(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> page, string table = "") =>
        [.. page.FindAll(table + " table.results__table tbody tr")];

    /// <summary>The files the save dialogue has been given so far.</summary>
    private static HashSet<string> Saved() =>
        Directory.Exists(TestServices.SavedFolder) ? [.. Directory.GetFiles(TestServices.SavedFolder)] : [];

    /// <summary>
    /// Assert.Single fails on none or on several new files, so the assertion is retried until
    /// exactly one file has appeared since the snapshot, and that file's path is returned.
    /// </summary>
    private static string SavedFileSince(HashSet<string> before, IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> page)
    {
        string? file = null;
        page.WaitForAssertion(() => file = Assert.Single(Saved().Except(before)), Wait);
        return file!;
    }

    private static string SavedSince(HashSet<string> before, IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> page) =>
        File.ReadAllText(SavedFileSince(before, page));

    /// <summary>The export form, once it has read its fields, sent with what it offers.</summary>
    private static void ExportThroughTheForm(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> page)
    {
        // Waits until the submit button loses its disabled attribute before submitting.
        page.WaitForAssertion(() => Assert.False(page.Find("form.export__form button[type=submit]").HasAttribute("disabled")), Wait);
        page.Find("form.export__form").Submit();
    }

    [Fact]
    public async Task ReportsPageListsTheReportsAndAddsAndDeletesPlugins()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        // The site also serves the plug-in page, so the directory entry and the plug-in added
        // later point at a page that answers.
        site.Page("/plugin/", PluginPage);
        Project project = await site.Crawl("reports page site");
        // The directory is the maker's feed, here a file the stand-in serves.
        await RemoteStandIn.Serve(new JsonObject());
        // The feed lists two plug-ins, one featured and one at an outside address.
        await File.WriteAllTextAsync(Path.Combine(RemoteStandIn.FeedsFolder, "plugins.json"), new JsonArray(
            new JsonObject
            {
                ["title"] = "Page Lister", ["synopsis"] = "Lists the crawled pages.", ["category"] = "Utility",
                ["url"] = site.Url("/plugin/").AbsoluteUri, ["image"] = "", ["author"] = "Tests", ["featured"] = true,
            },
            new JsonObject
            {
                ["title"] = "Image Checker", ["synopsis"] = "Checks images.", ["category"] = "SEO",
                ["url"] = "https://plugins.example/images/", ["image"] = "", ["author"] = "Tests",
            }).ToJsonString());
        // A plug-in installed before, with the title it stored.
        string installed = site.Url("/installed/").AbsoluteUri;
        // Stores data for a plug-in at the /installed/ address, so the page lists it as installed
        // with the stored title.
        await new ViewModels.Api().SetPluginData(new ApiPluginSource(installed), """{"meta":{"title":"Old Plugin","synopsis":"Installed before.","category":"SEO"}}""");
        using PageHost host = new();

        var page = host.Open($"/reports/{project.Id}/");

        // Two directory items show that the feed has been fetched and rendered.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".content__aside__reports__directory__item").Count), Wait);
        Assert.Contains(site.Root.AbsoluteUri, page.Find(".heading__title").TextContent);
        // Each core report's href ends with a slash, so its second-to-last segment is the slug;
        // the slugs are checked in page order.
        Assert.Equal(
            ["history", "exporter", "issueslist", "cannibalization", "linkcheck", "scraper", "spellcheck"],
            page.FindAll(".reports__item.core a").Select(link => link.GetAttribute("href")!.Split('/')[^2]));
        // Featured first.
        Assert.StartsWith("Page Lister", page.FindAll(".content__aside__reports__directory__item__content")[0].TextContent);
        // Filtering by "image" leaves only Image Checker, and the counter shows matches out of the
        // total.
        page.Find("#pluginFilter").Input("image");
        page.WaitForAssertion(() => Assert.Equal("1 of 2 plugins", page.Find(".content__aside__reports__count").TextContent), Wait);
        Assert.StartsWith("Image Checker", page.Find(".content__aside__reports__directory__item__content").TextContent);

        // The plug-in installed before is listed, and its delete takes it out.
        var oldPlugin = Assert.Single(page.FindAll(".reports__item.plugin"), item => item.TextContent.Contains("Old Plugin – Installed before."));
        oldPlugin.QuerySelector(".plugin__delete button")!.Click();
        page.WaitForAssertion(() => Assert.DoesNotContain(page.FindAll(".reports__item.plugin"), item => item.TextContent.Contains("Old Plugin")), Wait);
        // Deleting in the page removes the stored record too, so looking it up by its source
        // returns null.
        Assert.Null(await new Models.Plugins().GetBySrc(new ApiPluginSource(installed)));

        // A plug-in added by its address opens as a report once its page is verified.
        page.Find("#pluginUrl").Change(site.Url("/plugin/").AbsoluteUri);
        page.Find("form.content__main__form").Submit();
        // A remote plug-in's report route is the Base64 of its address in UTF-8; after adding it,
        // navigation must end with that slug.
        string slug = Convert.ToBase64String(Encoding.UTF8.GetBytes(site.Url("/plugin/").AbsoluteUri));
        page.WaitForAssertion(() => Assert.EndsWith($"/reports/{project.Id}/{slug}/", host.Navigation.Uri), Wait);

        // The reports of a project that isn't there show nothing rather than failing.
        var missing = host.Open($"/reports/{project.Id + 1000}/");
        // An id 1000 past the crawled project's serves as one with no project; the page then
        // renders without a heading.
        missing.WaitForAssertion(() => Assert.Empty(missing.FindAll(".heading__title")), Wait);
    }

    [Fact]
    public async Task RemotePluginRunsInItsFrameThroughItsSession()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        site.Page("/plugin/", PluginPage);
        Project project = await site.Crawl("remote plugin site");
        string address = site.Url("/plugin/").AbsoluteUri;
        using PageHost host = new();

        var page = host.Open($"/reports/{project.Id}/{Convert.ToBase64String(Encoding.UTF8.GetBytes(address))}/");

        // The session is handed to the page's script, and only then does the frame load the plug-in.
        var attach = host.Context.JSInterop.Invocations["welbetor.reportResizer.attachSession"];
        page.WaitForAssertion(() => Assert.Single(attach), Wait);
        Assert.Equal(address, attach[0].Arguments[1]);
        var session = ((DotNetObjectReference<PluginSession>)attach[0].Arguments[0]!).Value;
        page.WaitForAssertion(() => Assert.Equal($"{address}?project={project.Id}&mode=0&origin=http%3A%2F%2Flocalhost", page.Find("iframe#report").GetAttribute("src")), Wait);

        // What the plug-in's script asks through the bridge: the report's pages, and its own data,
        // which installs it.
        JsonObject resources = await session.GetResources("", "page", false, false, ["status"], "url", 0, 10);
        Assert.Contains(site.Url("/missing").AbsoluteUri, resources["results"]!.AsArray().Select(result => (string)result!["url"]!));
        await session.SetPluginData(new JsonObject { ["meta"] = new JsonObject { ["title"] = "Page Lister" } });
        Assert.Equal("Page Lister", (string)(await session.GetPluginData())["data"]!["meta"]!["title"]!);
        // Setting data through the session stores the plug-in under its address with that title.
        Assert.Equal("Page Lister", (await new Models.Plugins().GetBySrc(new ApiPluginSource(address)))!.GetTitle());

        // A sheet it exports goes to the app's export form, and the plug-in hears that it was saved.
        var before = Saved();
        // The export task stays pending while the form is filled and sent, and is awaited only
        // after the file is saved.
        Task<JsonObject> export = session.ExportSheet(JsonSerializer.SerializeToNode(new ExportedReport("csv", ["URL", "STATUS"], [["https://a.example/", "200"]]))!.AsObject());
        ExportThroughTheForm(page);
        Assert.Contains("https://a.example/", SavedSince(before, page));
        Assert.True((bool)(await export)["data"]!["success"]!);
    }

    [Fact]
    public async Task IssuesListPageReportsTheIssuesMostSeriousFirst()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        Project project = await site.Crawl("issues page site");
        using PageHost host = new();

        var page = host.Open($"/reports/{project.Id}/issueslist/");
        page.WaitForAssertion(() => Assert.Equal("Issues List", page.Find("#reportMetaTitle").TextContent), Wait);

        page.Find("form.main__form__issueslist").Submit();

        // Rows are looked up inside the issues list only, and the first row's level must be
        // Medium.
        page.WaitForAssertion(() => Assert.NotEmpty(Rows(page, ".issueslist")), Wait);
        var levels = Rows(page, ".issueslist").Select(row => row.QuerySelector(".level")!.TextContent).ToList();
        Assert.Equal("Medium", levels[0]);
        // The broken link's address appears in one of the table's cells.
        Assert.Contains(page.FindAll(".issueslist td"), cell => cell.TextContent == site.Url("/missing").AbsoluteUri);
    }

    [Fact]
    public async Task LinkCheckPageListsTheBrokenLinks()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        Project project = await site.Crawl("link check page site");
        using PageHost host = new();

        var page = host.Open($"/reports/{project.Id}/linkcheck/");
        page.WaitForAssertion(() => Assert.Equal("Link Check", page.Find("#reportMetaTitle").TextContent), Wait);

        page.Find("form.main__form__linkcheck").Submit();

        // Two rows, each naming the /missing address, are the broken links of this site.
        page.WaitForAssertion(() => Assert.Equal(2, Rows(page).Count), Wait);
        Assert.All(Rows(page), row => Assert.Contains(site.Url("/missing").AbsoluteUri, row.TextContent));

        // A remote plug-in opened next on the same page keeps none of Link Check's details.
        host.Navigation.NavigateTo($"/reports/{project.Id}/{Convert.ToBase64String(Encoding.UTF8.GetBytes(site.Url("/about").AbsoluteUri))}/");
        // Navigating on the same rendered page to a remote plug-in slug, here built from /about,
        // must clear the title Link Check had set.
        page.WaitForAssertion(() => Assert.Equal("", page.Find("#reportMetaTitle").TextContent), Wait);
    }

    [Fact]
    public async Task SpellCheckPageFindsMisspeltWordsAndTakesOneIntoTheDictionary()
    {
        using TestSite site = new();
        // Two words the spell check should flag: one misspelling and one made-up word.
        site.Page("/", Head + """<title>Spelling</title></head><body><p>This page has a mispeled word and a zzyzxq.</p></body></html>""");
        Project project = await site.Crawl("spell check page site");
        using PageHost host = new();

        var page = host.Open($"/reports/{project.Id}/spellcheck/");
        page.WaitForAssertion(() => Assert.Equal("Spell Check", page.Find("#reportMetaTitle").TextContent), Wait);

        page.Find("form.main__form__spellcheck").Submit();

        // Flagged words are listed in this order, each in a strong element.
        page.WaitForAssertion(() => Assert.Equal(["mispeled", "zzyzxq"], Rows(page).Select(row => row.QuerySelector("strong")!.TextContent)), Wait);
        // The table may render again while the click is on its way; the click is tried until it lands.
        page.WaitForAssertion(() => Rows(page)[0].QuerySelector("button")!.Click(), Wait);
        // After the first row's button is clicked, only zzyzxq is still flagged.
        page.WaitForAssertion(() => Assert.Equal(["zzyzxq"], Rows(page).Select(row => row.QuerySelector("strong")!.TextContent)), Wait);
    }

    [Fact]
    public async Task ScraperPageScrapesWhatTheSelectorPicks()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        Project project = await site.Crawl("scraper page site");
        using PageHost host = new();

        var page = host.Open($"/reports/{project.Id}/scraper/");
        page.WaitForAssertion(() => Assert.Equal("Scraper", page.Find("#reportMetaTitle").TextContent), Wait);

        // The first selector field takes an XPath expression; //h1 picks each page's first-level
        // headings.
        page.Find("input[name=selector-0]").Change("//h1");
        page.Find("form.main__form__scraper").Submit();

        page.WaitForAssertion(() => Assert.NotEmpty(Rows(page)), Wait);
        // Only the three heading texts are kept from all cells and then sorted, so other cells and
        // the row order do not matter.
        Assert.Equal(["About", "Home", "No title here"], page.FindAll("table.results__table tbody td").Select(cell => cell.TextContent)
            .Where(text => text is "Home" or "About" or "No title here").Order());
    }

    [Fact]
    public async Task CannibalizationPageRanksThePagesForEachPhrase()
    {
        using TestSite site = new();
        // /, /rakes and /spades each hold the phrase, in text or in image alt text; /forks does
        // not.
        site.Page("/", Head + """<title>Garden tools</title></head><body><h1>Garden tools</h1><p>Garden tools for every garden. <a href="/spades">Spades</a> <a href="/forks">Forks</a> <a href="/rakes">Rakes</a></p></body></html>""")
            .Page("/rakes", Head + """<title>Rakes</title></head><body><h1>Rakes</h1><img src="/rake.png" alt="Garden tools: a rake"></body></html>""")
            .Page("/spades", Head + """<title>Spades</title></head><body><h1>Spades</h1><p>Garden tools: spades, the best garden tools.</p></body></html>""")
            .Page("/forks", Head + """<title>Forks</title></head><body><h1>Forks</h1><p>Forks for digging.</p></body></html>""");
        Project project = await site.Crawl("cannibalization page site");
        using PageHost host = new();

        var page = host.Open($"/reports/{project.Id}/cannibalization/");
        page.WaitForAssertion(() => Assert.Equal("Keyword Cannibalization", page.Find("#reportMetaTitle").TextContent), Wait);

        page.Find(".main__form__cannibalization__keywords textarea").Input("garden tools");
        page.Find("form.main__form__cannibalization").Submit();

        page.WaitForAssertion(() => Assert.Equal("garden tools", page.Find(".results__header .keywords").TextContent), Wait);
        var urls = page.FindAll("table.results__table tbody td").Select(cell => cell.TextContent).Where(text => text.StartsWith("http")).ToList();
        // Exactly the three pages holding the phrase are listed, compared in sorted order, so
        // /forks is not among them.
        Assert.Equal([site.Url("/").AbsoluteUri, site.Url("/rakes").AbsoluteUri, site.Url("/spades").AbsoluteUri], urls.Order());
    }

    [Fact]
    public async Task ExporterPageSavesTheCrawlAsAnArchive()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        Project project = await site.Crawl("exporter page site");
        using PageHost host = new();

        var page = host.Open($"/reports/{project.Id}/exporter/");
        page.WaitForAssertion(() => Assert.Equal("Exporter", page.Find("#reportMetaTitle").TextContent), Wait);

        var before = Saved();
        page.Find("form.main__form__exporter").Submit();

        string archive = SavedSince(before, page);
        // The saved file is a WARC 1.1 archive that includes a crawled page's HTML.
        Assert.StartsWith("WARC/1.1", archive);
        Assert.Contains("<title>About the test site</title>", archive);
    }

    [Fact]
    public async Task HistoryPageChartsTheCrawlsAndExportsATable()
    {
        using TestSite site = PluginReportTests.FlawedSite();
        Project project = await site.Crawl("history page site");
        // After the first crawl the site gains /new and the home page links to it, so the second
        // crawl differs from the first.
        site.Page("/new", Head + """<title>New page</title></head><body><p>Added later.</p></body></html>""")
            .Page("/", Head + """<title>Home</title></head><body><a href="/untitled">Untitled</a> <a href="/about">About</a> <a href="/new">New</a> <a href="/missing">Gone</a></body></html>""");
        await site.Crawl("history page site");
        using PageHost host = new();

        var page = host.Open($"/reports/{project.Id}/history/");

        // Six charts, each drawn with at least one polyline.
        page.WaitForAssertion(() => Assert.Equal(6, page.FindAll(".charts__chart").Count), Wait);
        Assert.All(page.FindAll(".charts__chart"), chart => Assert.NotEmpty(chart.QuerySelectorAll("svg polyline")));
        // Crawl History: one row a crawl, newest first.
        var crawls = page.FindAll("div > .charts.table")[^1];
        Assert.Equal(2, crawls.QuerySelectorAll("tbody tr").Length);
        // The status table's changes are percentages.
        Assert.Contains(page.FindAll(".charts.counts td"), cell => cell.TextContent == "+25%");

        var before = Saved();
        // The counts table's export button opens the export form; with no format chosen, the saved
        // file is CSV.
        page.Find(".charts.counts .results__export").Click();
        ExportThroughTheForm(page);
        string csv = SavedSince(before, page);
        // A leading byte order mark is stripped before the header row is compared.
        Assert.StartsWith("ID,COMPLETED,TYPE,OK,ERROR,NOROBOTS,REDIRECT,TOT,Δ", csv.TrimStart('\uFEFF'));

        // As a workbook its sheet is valid, though none of its headings gets a column width.
        before = Saved();
        page.Find(".charts.counts .results__export").Click();
        // Choosing xlsx makes the second export a workbook.
        page.Find("form.export__form select[name=format]").Change("xlsx");
        ExportThroughTheForm(page);
        using var workbook = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(SavedFileSince(before, page), false);
        // The validator must find no errors in the workbook's only worksheet.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(workbook.WorkbookPart!.WorksheetParts.Single()));
    }

    [Fact]
    public void ReportsCoreRoutesOpenTheirPage()
    {
        using PageHost host = new();
        // Each core slug at /reports/<slug>/, with no project, opens the Reports Core page.
        foreach (string slug in new[] { "scraper", "linkcheck", "spellcheck", "cannibalization", "history", "exporter", "issueslist" })
        {
            var page = host.Open($"/reports/{slug}/");
            Assert.Equal("Reports Core", page.Find("h1").TextContent);
        }
    }

    [Fact]
    public async Task ReportApiRouteKeepsACorePluginsDataUnderItsPath()
    {
        using PageHost host = new();
        var page = host.Open("/reports/core/linkcheck/");
        // The core path is a known route, so the page renders no not-found element.
        Assert.Empty(page.FindAll(".not-found"));

        // A core plug-in runs as a srcdoc frame: its data is kept under its core path.
        await ReportApi.SetPluginData("/reports/linkcheck/", new JsonObject { ["distinct"] = true });
        JsonObject data = await ReportApi.GetPluginData("/reports/linkcheck/");
        Assert.True((bool)data["data"]!["distinct"]!);
        // The stored source pairs about:srcdoc with the core path, and data written under that
        // path reads back unchanged.
        Assert.NotNull(await new Models.Plugins().GetBySrc(new ApiPluginSource("about:srcdoc", "/reports/linkcheck/")));
    }
}
