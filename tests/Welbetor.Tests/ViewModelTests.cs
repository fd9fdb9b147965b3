using System.Text.Json.Nodes;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Welbetor.Cli;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// The view models as the command line reaches them through ViewModels.Api: creating projects,
/// searching a crawled site, listing its crawls, updating its settings and exporting a search.
/// </summary>
public class ViewModelTests
{
    // Home links to every page; /missing answers 404, the logo is an asset.
    private static TestSite Site()
    {
        TestSite site = new();
        site.Page("/", """<html><head><title>Home</title></head><body><a href="/about">About</a> <a href="/blog/post-one">One</a> <a href="/blog/post-two">Two</a> <a href="/missing">Gone</a><img src="/logo.png" alt="logo"></body></html>""")
            .Page("/about", """<html><head><title>About us</title></head><body><p>Who we are.</p><a href="/">Home</a></body></html>""")
            .Page("/blog/post-one", """<html><head><title>Post one</title></head><body><h1>First</h1><p>Crawling, at length.</p></body></html>""")
            .Page("/blog/post-two", """<html><head><title>Post two</title></head><body><h1>Second</h1><p>Indexing, briefly.</p></body></html>""")
            .Add("/logo.png", 200, "image/png", "PNG");
        return site;
    }

    private static List<string> Urls(JsonObject answer) =>
        [.. answer["results"]!.AsArray().Select(row => new Uri(row!["url"]!.GetValue<string>()).AbsolutePath)];

    private static Task<JsonObject> Resources(uint project, string query, string sort = "url", uint offset = 0, uint perpage = 100)
    {
        var (field, direction) = SearchSortHelper.GetSortableSplitProperties(sort);
        return new Api().GetResources(string.Empty, project, query, "any", false, false, ["name", "status", "type"], offset, perpage, field, direction);
    }

    [Fact]
    public async Task CreateProjectMakesSitesAndListsAndAnswersARepeatWithTheOriginal()
    {
        TestServices.Register();
        using TestSite site = Site();
        Api api = new();

        JsonObject created = await api.CreateProject("one site", ProjectType.CrawledUrl, site.Root.AbsoluteUri);
        JsonNode project = created["results"]![0]!;
        Assert.Equal("CrawledUrl", project["type"]!.GetValue<string>());
        Assert.Equal([site.Root.AbsoluteUri], project["urls"]!.AsArray().Select(url => url!.GetValue<string>()));

        JsonObject list = await api.CreateProject("two pages", ProjectType.CrawledList, site.Url("/about").AbsoluteUri + "\n" + site.Url("/blog/post-one").AbsoluteUri);
        Assert.Equal("CrawledList", list["results"]![0]!["type"]!.GetValue<string>());
        Assert.Equal(2, list["results"]![0]!["urls"]!.AsArray().Count);

        // A repeat answers with the project already there; the command line refuses it once its
        // created time is more than a minute old.
        uint id = project["id"]!.GetValue<uint>();
        using (var connection = await Database.Instance.GetPooledConnection())
        using (var command = Database.Instance.GetPooledCommand(connection, "UPDATE Projects SET Created = @created WHERE Id = @id;"))
        {
            command.Parameters.AddWithValue("@created", DateTime.UtcNow.AddMinutes(-5).ToString("o"));
            command.Parameters.AddWithValue("@id", id);
            await command.ExecuteNonQueryAsync();
        }
        JsonNode repeat = (await api.CreateProject("one site", ProjectType.CrawledUrl, site.Root.AbsoluteUri))["results"]![0]!;
        Assert.Equal(id, repeat["id"]!.GetValue<uint>());
        Assert.True(DateTime.UtcNow - DateTime.Parse(repeat["created"]!.GetValue<string>(), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime() > TimeSpan.FromMinutes(1));

        // No URL, or one nothing answers at, makes no project.
        await Assert.ThrowsAsync<ProjectCreateException>(() => api.CreateProject("no url", ProjectType.CrawledUrl, "not a url"));
        await Assert.ThrowsAsync<ProjectCreateException>(() => api.CreateProject("nobody home", ProjectType.CrawledUrl, "http://127.0.0.1:1/"));
        Assert.Equal(2, (await new ViewModels.Projects().All()).Count(p => p.Name is "one site" or "two pages"));
    }

    [Fact]
    public async Task GetResourcesAnswersFieldQueriesWithTheRightRowsSortAndPages()
    {
        using TestSite site = Site();
        Project project = await site.Crawl("search site");

        JsonObject missing = await Resources(project.Id, "status:404");
        Assert.Equal(["/missing"], Urls(missing));
        Assert.Equal(404, missing["results"]![0]!["status"]!.GetValue<int>());

        // NOT over a group is every term negated; AND binds before OR.
        Assert.Equal(["/", "/blog/post-one", "/blog/post-two"], Urls(await Resources(project.Id, "type:html AND NOT (url:about OR status:404)")));
        Assert.Equal(["/about", "/blog/post-one"], Urls(await Resources(project.Id, "url:about OR url:blog AND content:crawling")));
        Assert.Equal(["/logo.png"], Urls(await Resources(project.Id, "NOT type:html")));
        Assert.Equal(["/blog/post-two"], Urls(await Resources(project.Id, "title:\"post two\"")));

        // Sorted by url descending, one a page: the second page holds the second row.
        JsonObject page = await Resources(project.Id, "url:blog", "-url", offset: 1, perpage: 1);
        Assert.Equal(["/blog/post-one"], Urls(page));
        Assert.Equal(2u, page["results"]![0]!["result"]!.GetValue<uint>());
        Assert.Equal(2, page["__meta__"]!["results"]!["total"]!.GetValue<int>());
        Assert.Equal(0, page["__meta__"]!["results"]!["pagination"]!["previousOffset"]!.GetValue<int>());
        Assert.Null(page["__meta__"]!["results"]!["pagination"]!["nextOffset"]);
        Assert.Equal("-url", page["__meta__"]!["request"]!["arguments"]!["sort"]!.GetValue<string>());

        // A query that can't be read (a comparator on a text field) matches nothing, not
        // everything.
        Assert.Empty(Urls(await Resources(project.Id, "name:>5")));
        Assert.Equal(6, (await Resources(project.Id, string.Empty))["__meta__"]!["results"]!["total"]!.GetValue<int>());
    }

    [Fact]
    public async Task GetCrawlsListsTheCrawlWithItsReport()
    {
        using TestSite site = Site();
        Project project = await site.Crawl("crawled site");

        JsonObject crawls = await new Api().GetCrawls(string.Empty, project.Id, CrawlCompleteStatus.Complete, ["report", "created"]);
        JsonNode crawl = Assert.Single(crawls["results"]!.AsArray())!;
        Assert.Equal(project.Crawl, crawl["id"]!.GetValue<uint>());
        Assert.True(crawl["complete"]!.GetValue<bool>());
        Assert.NotEmpty(crawl["report"]!.AsObject());
        Assert.Equal("-created", crawls["__meta__"]!["request"]!["arguments"]!["sort"]!.GetValue<string>());
        Assert.Contains(project.Crawl, (await new Api().GetCrawls(string.Empty, project.Id, CrawlCompleteStatus.Any, []))["results"]!.AsArray().Select(row => row!["id"]!.GetValue<uint>()));
    }

    [Fact]
    public async Task UpdateSavesACrawlSettingAndRefusesAPaidOptionOnAFreeLicense()
    {
        TestServices.Register();
        using TestSite site = Site();
        Api api = new();
        uint id = (await api.CreateProject("settings site", ProjectType.CrawledUrl, site.Root.AbsoluteUri))["results"]![0]!["id"]!.GetValue<uint>();
        Project project = (await new Models.Projects().GetById(id))!;

        static Func<Flag, string?> Given(Flag flag, string value) => asked => asked == flag ? value : null;

        var (request, error) = ProjectUpdateRequest.Parse(project, Given(Flags.CrawlerCrawlDelay, "2"), flag => flag.Name);
        Assert.Null(error);
        ProjectUpdateResult result = await request!.ApplyAsync(api, project, flag => flag.Name, CancellationToken.None);
        Assert.Null(result.Error);
        Assert.Equal(2, (await new Models.Projects().GetById(id))!.SettingsObject.CrawlDelay);

        // Crawl headers need a paid licence; the refusal names the option and changes nothing.
        (_, error) = ProjectUpdateRequest.Parse(project, Given(Flags.CrawlerHeadersUserAgent, "bot/1.0"), flag => flag.Name);
        Assert.StartsWith("--crawler-headers-user-agent needs a paid license.", error);
        (_, error) = ProjectUpdateRequest.Parse(project, Given(Flags.CrawlerCrawlDelay, "7"), flag => flag.Name);
        Assert.StartsWith("Invalid --crawler-crawl-delay '7'.", error);
        Assert.Equal(2, (await new Models.Projects().GetById(id))!.SettingsObject.CrawlDelay);
    }

    [Fact]
    public async Task ExportWritesTheSearchRowsToCsvXlsxAndWarc()
    {
        using TestSite site = Site();
        Project project = await site.Crawl("export site");
        SearchForm form = new() { Query = "type:html AND NOT status:404", SortField = ResourceSortField.Url, ResourceCollection = ResourceCollection.Any };
        QueryExportSource source = new(project, form);
        List<string[]> expected = [.. (await Resources(project.Id, form.Query))["results"]!.AsArray()
            .Select(row => new[] { row!["id"]!.ToString(), row["url"]!.GetValue<string>(), row["name"]!.GetValue<string>(), row["status"]!.ToString() })];
        Assert.Equal(["/", "/about", "/blog/post-one", "/blog/post-two"], expected.Select(row => new Uri(row[1]).AbsolutePath));

        string csv = await File.ReadAllTextAsync(await source.Generate(ExportFileType.Csv, ["status", "name"]));
        Assert.Equal(["ID,URL,NAME,STATUS", .. expected.Select(row => string.Join(",", row))], csv.Split('\n'));

        using (SpreadsheetDocument workbook = SpreadsheetDocument.Open(await source.Generate(ExportFileType.Excel, ["status", "name"]), false))
        {
            var rows = workbook.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Row>()
                .Select(row => row.Elements<Cell>().Select(cell => cell.CellValue!.Text).ToArray()).ToList();
            Assert.Equal([["ID", "URL", "NAME", "STATUS"], .. expected], rows);
        }

        string warc = await File.ReadAllTextAsync(await source.Generate(ExportFileType.WarcHtml, []));
        string[] records = warc.Split("WARC/1.1\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("WARC-Type: warcinfo", records[0]);
        Assert.Equal(expected.Select(row => "WARC-Target-URI: " + row[1]), records.Skip(1).Select(record => record.Split("\r\n")[1]));
        string postOne = records.Single(record => record.Contains("WARC-Target-URI: " + site.Url("/blog/post-one").AbsoluteUri + "\r\n"));
        Assert.Contains("HTTP/1.1 200 OK\r\n", postOne);
        Assert.Contains("<title>Post one</title>", postOne);
    }
}
