using System.IO.Pipelines;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Welbetor.Mcp;
using Welbetor.Models;
using Welbetor.Utils;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// The MCP server as a client sees it: the package's own client talking to the tools that
/// <c>Tools.CreateOptions()</c> serves, over a pair of pipes in place of stdio; and the exchange
/// with every tool that McpProgramTests holds with <c>welbetor mcp</c>.
/// </summary>
public class McpServerTests
{
    // Home links to every page; /missing answers 404.
    internal static TestSite Site()
    {
        TestSite site = new();
        site.Page("/", """<html lang="en"><head><title>Home</title></head><body><h1>Welcome</h1><a href="/about">About</a> <a href="/blog/post-one">One</a> <a href="/blog/post-two">Two</a> <a href="/missing">Gone</a></body></html>""")
            .Page("/about", """<html lang="en"><head><title>About us</title></head><body><h1>About</h1><p>Who we are.</p><a href="/">Home</a></body></html>""")
            .Page("/blog/post-one", """<html lang="en"><head><title>Post one</title></head><body><h1>First</h1><p>Crawling crawling, at length, with a tyop.</p></body></html>""")
            .Page("/blog/post-two", """<html lang="en"><head><title>Post two</title></head><body><h1>Second</h1><p>Crawling, briefly.</p></body></html>""");
        return site;
    }

    /// <summary>A server and its connected client, served as McpAction serves them.</summary>
    private sealed class Connection : IAsyncDisposable
    {
        private readonly McpServer server;
        private readonly Task serving;
        public McpClient Client { get; }

        private Connection(McpServer server, Task serving, McpClient client) => (this.server, this.serving, Client) = (server, serving, client);

        public static async Task<Connection> Open()
        {
            TestServices.Register();
            Pipe toServer = new(), toClient = new();
            McpServer server = McpServer.Create(new StreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream()), Tools.CreateOptions());
            Task serving = server.RunAsync();
            McpClient client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));
            return new Connection(server, serving, client);
        }

        public async ValueTask DisposeAsync()
        {
            await Client.DisposeAsync();
            await server.DisposeAsync();
            await CrawlSession.StopAsync();
        }
    }

    /// <summary>A file of the program's data as it lies under another HOME.</summary>
    internal static string InHome(string home, string path) => Path.Combine(home, Path.GetRelativePath(TestHome.Path, path));

    internal static string Text(CallToolResult result) => Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;

    internal static async Task<JsonObject> Ok(McpClient client, string tool, Dictionary<string, object?> arguments)
    {
        CallToolResult result = await client.CallToolAsync(tool, arguments);
        Assert.True(result.IsError != true, tool + ": " + Text(result));
        return JsonNode.Parse(Text(result))!.AsObject();
    }

    internal static async Task<string> Refused(McpClient client, string tool, Dictionary<string, object?> arguments)
    {
        CallToolResult result = await client.CallToolAsync(tool, arguments);
        Assert.True(result.IsError, tool + " answered: " + Text(result));
        return Text(result);
    }

    /// <summary>Polls the crawl list until the project's latest crawl is complete.</summary>
    internal static async Task<JsonObject> WaitForCompleteCrawl(McpClient client, uint project)
    {
        for (DateTime until = DateTime.UtcNow.AddMinutes(2); DateTime.UtcNow < until; await Task.Delay(200))
        {
            JsonObject crawls = await Ok(client, "welbetor_crawls", new() { ["project"] = project, ["perpage"] = 1, ["fields"] = new[] { "report" } });
            if (crawls["results"]!.AsArray() is [JsonNode latest, ..] && latest["complete"]!.GetValue<bool>() && crawls["__meta__"]!["state"]!.GetValue<string>() == "complete")
            {
                return crawls;
            }
        }

        throw new TimeoutException("The crawl did not complete.");
    }

    /// <summary>
    /// Every tool, listed with its schema and called as an assistant would: projects created,
    /// configured, crawled in the background, paused and crawled to the end; listed, searched,
    /// reported on; a write refused while another writer holds the database; service data and
    /// the project deleted. home is the HOME the server keeps its data under.
    /// </summary>
    internal static async Task ExchangeEveryTool(McpClient client, TestSite site, string home)
    {
        IList<McpClientTool> tools = await client.ListToolsAsync();
        Assert.Equal(["welbetor_projects", "welbetor_crawls", "welbetor_report", "welbetor_search", "welbetor_crawler", "welbetor_delete"], tools.Select(tool => tool.Name));
        Assert.All(tools, tool => Assert.Equal("object", tool.JsonSchema.GetProperty("type").GetString()));
        Assert.Equal("number", tools.Single(tool => tool.Name == "welbetor_crawler").JsonSchema.GetProperty("properties").GetProperty("crawler-crawl-delay").GetProperty("type").GetString());

        // create: one url is a site, several a list, and the same again is refused once the
        // first is more than a minute old.
        JsonNode created = (await Ok(client, "welbetor_crawler", new() { ["action"] = "create", ["name"] = "mcp site", ["urls"] = site.Root.AbsoluteUri }))["results"]![0]!;
        Assert.Equal("CrawledUrl", created["type"]!.GetValue<string>());
        uint id = created["id"]!.GetValue<uint>();
        JsonNode list = (await Ok(client, "welbetor_crawler", new() { ["action"] = "create", ["name"] = "mcp list", ["urls"] = new[] { site.Url("/about").AbsoluteUri, site.Url("/blog/post-one").AbsoluteUri } }))["results"]![0]!;
        Assert.Equal("CrawledList", list["type"]!.GetValue<string>());
        Assert.Equal(2, list["urls"]!.AsArray().Count);
        using (SqliteConnection connection = new("Data Source=" + InHome(home, Database.DatabaseFile)))
        {
            await connection.OpenAsync();
            using SqliteCommand command = new("UPDATE Projects SET Created = @created WHERE Id = @id;", connection);
            command.Parameters.AddWithValue("@created", DateTime.UtcNow.AddMinutes(-5).ToString("o"));
            command.Parameters.AddWithValue("@id", id);
            await command.ExecuteNonQueryAsync();
        }
        Assert.Contains($"already exists (id: {id})", await Refused(client, "welbetor_crawler", new() { ["action"] = "create", ["name"] = "mcp site", ["urls"] = site.Root.AbsoluteUri }));

        // update: the project alone reads the config; an option changes; a paid one is refused.
        JsonObject read = await Ok(client, "welbetor_crawler", new() { ["action"] = "update", ["project"] = id });
        Assert.Equal("0", read["results"]![0]!["config"]!["crawler-crawl-delay"]!.GetValue<string>());
        Assert.Contains("nothing to update", read["__meta__"]!["messages"]!.ToJsonString());
        JsonObject updated = await Ok(client, "welbetor_crawler", new() { ["action"] = "update", ["project"] = id, ["crawler-crawl-delay"] = 2 });
        Assert.Equal("2", updated["results"]![0]!["config"]!["crawler-crawl-delay"]!.GetValue<string>());
        Assert.Contains("needs a paid license", await Refused(client, "welbetor_crawler", new() { ["action"] = "update", ["project"] = id, ["crawler-headers-user-agent"] = "bot/1.0" }));

        // crawl: it runs in the background and pauses; then, with no delay, it continues to the end.
        JsonObject crawling = await Ok(client, "welbetor_crawler", new() { ["action"] = "crawl", ["project"] = "MCP SITE" });
        Assert.True(crawling["__meta__"]!["crawling"]!.GetValue<bool>());
        JsonObject paused = await Ok(client, "welbetor_crawler", new() { ["action"] = "pause" });
        Assert.True(paused["__meta__"]!["paused"]!.GetValue<bool>());
        Assert.Equal("paused", (await Ok(client, "welbetor_crawls", new() { ["project"] = id }))["__meta__"]!["state"]!.GetValue<string>());
        await Ok(client, "welbetor_crawler", new() { ["action"] = "update", ["project"] = id, ["crawler-crawl-delay"] = 0 });
        Assert.Equal("continue", (await Ok(client, "welbetor_crawler", new() { ["action"] = "crawl", ["project"] = id }))["__meta__"]!["request"]!["arguments"]!["mode"]!.GetValue<string>());
        JsonObject crawls = await WaitForCompleteCrawl(client, id);
        Assert.NotEmpty(crawls["results"]![0]!["report"]!.AsObject());

        // projects
        JsonArray projects = (await Ok(client, "welbetor_projects", new()))["results"]!.AsArray();
        Assert.Equal(["mcp site", "mcp list"], projects.Select(project => project!["name"]!.GetValue<string>()).Where(name => name.StartsWith("mcp ", StringComparison.Ordinal)));
        Assert.Equal([site.Root.AbsoluteUri], projects.Single(project => project!["id"]!.GetValue<uint>() == id)!["urls"]!.AsArray().Select(url => url!.GetValue<string>()));

        // search
        JsonObject found = await Ok(client, "welbetor_search", new() { ["project"] = id, ["query"] = "url: blog AND content: briefly" });
        Assert.Equal([site.Url("/blog/post-two").AbsoluteUri], found["results"]!.AsArray().Select(row => row!["url"]!.GetValue<string>()));
        Assert.Equal("Post two", found["results"]![0]!["name"]!.GetValue<string>());

        // report: every one the runner offers.
        Dictionary<string, (Dictionary<string, object?> Arguments, string Expected)> reports = new()
        {
            ["issueslist"] = (new() { ["keys"] = new[] { "crawl.http.not_found" } }, site.Url("/missing").AbsoluteUri),
            ["linkcheck"] = (new(), site.Url("/missing").AbsoluteUri),
            ["spellcheck"] = (new(), "tyop"),
            ["cannibalization"] = (new() { ["keywords"] = new[] { "crawling" } }, site.Url("/blog/post-one").AbsoluteUri),
            ["scraper"] = (new() { ["selectors"] = new[] { "xpath:text://h1" } }, "Second"),
        };
        Assert.Equal(Welbetor.ViewModels.PluginViewModels.PluginReportRunner.Reports.Order(), reports.Keys.Order());
        foreach (var (report, (arguments, expected)) in reports)
        {
            arguments["report"] = report;
            arguments["project"] = id;
            JsonObject rows = await Ok(client, "welbetor_report", arguments);
            Assert.Contains(expected, rows["results"]!.ToJsonString());
        }

        // A write waits its turn while another writer holds the database (the lock file the app
        // holds open); a read doesn't.
        using (new FileStream(InHome(home, Path.Combine(Settings.ApplicationDocumentsDirectory, ".lock")), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Contains("The database is in use", await Refused(client, "welbetor_crawler", new() { ["action"] = "update", ["project"] = id, ["crawler-crawl-delay"] = 1 }));
            Assert.Contains("The database is in use", await Refused(client, "welbetor_delete", new() { ["project"] = id }));
            Assert.Contains("The database is in use", await Refused(client, "welbetor_crawler", new() { ["action"] = "crawl", ["project"] = id }));
            await Ok(client, "welbetor_crawler", new() { ["action"] = "update", ["project"] = id });
        }

        // delete: a linked service's data, loaded by a search crawl from the stand-in's Search
        // Console, then the project.
        Dictionary<string, object?> clicked = new() { ["project"] = id, ["query"] = "search.clicks: >0", ["fields"] = new[] { "search.*" } };
        await RemoteStandIn.Serve(new JsonObject { ["searchConsole"] = new JsonArray(new JsonObject { ["siteUrl"] = site.Root.AbsoluteUri, ["pages"] = new JsonObject { [site.Root.AbsoluteUri] = RemoteStandIn.Days((1, new JsonObject { ["clicks"] = 10, ["impressions"] = 100, ["position"] = 2 })) } }) });
        string keyFile = Path.Combine(Directory.CreateTempSubdirectory("welbetor-key-").FullName, "key.json");
        await File.WriteAllTextAsync(keyFile, RemoteStandIn.KeyJson(RemoteStandIn.Key));
        JsonObject linked = await Ok(client, "welbetor_crawler", new() { ["action"] = "update", ["project"] = id, ["crawler-search-type"] = "gsc", ["crawler-search-key"] = "@" + keyFile });
        Assert.True(linked["results"]![0]!["connected"]![0]!["kept"]!.GetValue<bool>());
        await Ok(client, "welbetor_crawler", new() { ["action"] = "crawl", ["project"] = id, ["mode"] = "search" });
        JsonObject refreshed = await WaitForCompleteCrawl(client, id);
        Assert.Equal("Loaded 1 page.", refreshed["__meta__"]!["serviceCrawl"]!["said"]!.GetValue<string>());
        Assert.Equal(10, (await Ok(client, "welbetor_search", clicked))["results"]![0]!["search.clicks"]!.GetValue<double>());
        await Ok(client, "welbetor_delete", new() { ["project"] = id, ["search"] = true });
        Assert.Empty((await Ok(client, "welbetor_search", clicked))["results"]!.AsArray());
        Assert.Contains(id, (await Ok(client, "welbetor_projects", new()))["results"]!.AsArray().Select(project => project!["id"]!.GetValue<uint>()));
        // An empty key logs out, so the key kept for the project doesn't outlive it.
        await Ok(client, "welbetor_crawler", new() { ["action"] = "update", ["project"] = id, ["crawler-search-key"] = "" });
        await Ok(client, "welbetor_delete", new() { ["project"] = id });
        Assert.DoesNotContain(id, (await Ok(client, "welbetor_projects", new()))["results"]!.AsArray().Select(project => project!["id"]!.GetValue<uint>()));
    }

    /// <summary>
    /// A crawl that asks for the sitemap stores it as a sitemap, and the search tool's own words
    /// (type: sitemap) find it.
    /// </summary>
    [Fact]
    public async Task SearchFindsTheSitemapByItsType()
    {
        using TestSite site = Site();
        site.Add("/sitemap.xml", 200, "application/xml", $"""<?xml version="1.0"?><urlset xmlns="http://www.sitemaps.org/schemas/sitemap/0.9"><url><loc>{site.Root}</loc></url></urlset>""");
        Project project = await site.Crawl("mcp sitemap site", configure: settings => settings.SitemapEnabled = true);
        await using Connection connection = await Connection.Open();

        JsonObject found = await Ok(connection.Client, "welbetor_search", new() { ["project"] = project.Id, ["query"] = "type: sitemap" });

        Assert.Equal([site.Url("/sitemap.xml").AbsoluteUri], found["results"]!.AsArray().Select(row => row!["url"]!.GetValue<string>()));
        Assert.Equal("sitemap", found["results"]![0]!["type"]!.GetValue<string>());
    }
    /// <summary>
    /// A pause that comes the moment the crawl has been started still pauses it: the crawl stops
    /// with its queue left for a continue, rather than running on to the end.
    /// </summary>
    [Fact]
    public async Task APauseRightAfterTheStartPausesTheCrawl()
    {
        TestServices.Register();
        using TestSite site = Site();
        Project project = (await new Models.Projects().GetOrCreate("mcp paused at once", ProjectType.CrawledUrl, site.Root.AbsoluteUri))!;
        var (mode, error, _) = await Welbetor.ViewModels.CrawlMode.Resolve(project, "new");
        Assert.Null(error);

        Assert.Null(await CrawlSession.StartAsync(project, mode!));
        Assert.True(await CrawlSession.PauseAsync());

        ProjectCounts counts = new(project);
        await counts.Get();
        Assert.Equal(ProjectState.Paused, counts.GetProjectState());
    }
}
