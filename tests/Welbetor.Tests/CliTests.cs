/*
 * Drives the welbetor command line end to end through TestCli.Run and checks its exit code,
 * standard output and error stream. Most tests first register pages on a TestSite, create a
 * project pointing at it, and often crawl it. They then read the result back through the Projects
 * store, the JSON or CSV the api verb prints, or files written with -o. Each test gives its
 * projects names made unique by Unique, so tests that share the HOME database can look their own
 * projects up by name without clashing.
 */
using System.Text.Json.Nodes;
using Welbetor.Cli;
using Welbetor.Models;
using Welbetor.Utils;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// The command line as <c>welbetor</c> runs it, verb by verb, on the fresh HOME of the test run
/// and a small site served on 127.0.0.1.
/// </summary>
public class CliTests
{
    /// <summary>
    /// Keeps the name, the dash and the first 8 of the 32 hex digits of a fresh GUID: "site"
    /// becomes "site-" plus 8 hex characters, 13 in all, since the slice ends at name.Length + 9.
    /// </summary>
    private static string Unique(string name) => $"{name}-{Guid.NewGuid():N}"[..(name.Length + 9)];

    /// <summary>
    /// Reads every project and uses Single, so it throws when no project or more than one project
    /// has the name; Unique names keep it to one match.
    /// </summary>
    private static async Task<Project> Project(string name) => (await new Projects().All()).Single(project => project.Name == name);

    [Fact]
    public async Task HelpOnEachVerb()
    {
        // Help is checked against the flag schema itself, so a flag added to a verb's schema must
        // also appear in that verb's help text or this loop fails.
        foreach (string verb in VerbsSchema.ByVerb.Keys)
        {
            var (code, output, _) = await TestCli.Run(verb, "-h");
            Assert.Equal(ExitCodes.Success, code);
            Assert.Contains($"usage: welbetor {verb}", output);
            foreach (Flag flag in VerbsSchema.ByVerb[verb])
            {
                Assert.Contains(flag.Name, output);
            }
        }

        // The long --help form is checked as well as -h, on the update verb, whose text must
        // mention licensing and give examples.
        var (_, update, _) = await TestCli.Run("update", "--help");
        Assert.Contains("licensed", update);
        Assert.Contains("examples", update);

        // The mcp help must carry both a JSON client config key and a TOML table header for the
        // server.
        var (_, mcp, _) = await TestCli.Run("mcp", "-h");
        Assert.Contains("\"mcpServers\"", mcp);
        Assert.Contains("[mcp_servers.welbetor]", mcp);

        // With -m before -h, the help is the method's own: it shows GetSpellCheckReport's
        // --ignore-numbers and an example for it, but not the exporter-only --warc-type.
        var (_, method, _) = await TestCli.Run("api", "-m", "GetSpellCheckReport", "-h");
        Assert.Contains("--ignore-numbers", method);
        Assert.DoesNotContain("--warc-type", method);
        Assert.Contains("api -m GetSpellCheckReport -p 2 --ignore-numbers", method);

        // Help with no verb lists every verb in a fixed order, compared as one exact string.
        var (code2, program, _) = await TestCli.Run("-h");
        Assert.Equal(ExitCodes.Success, code2);
        Assert.Contains("list, create, crawl, api, update, delete, manage, mcp, validate", program);
    }

    /// <summary>
    /// The project was made an hour before, as a project left from an earlier day would be.
    /// </summary>
    private static async Task MadeEarlier(Project project)
    {
        // Both the pooled connection and the command are disposed when the method returns, after
        // the single UPDATE has run.
        using var connection = await Database.Instance.GetPooledConnection();
        using var command = Database.Instance.GetPooledCommand(connection, "UPDATE Projects SET Created = @created WHERE Id = @id;");
        // The creation time is written as a round-trip ISO 8601 string one hour before now in UTC,
        // and only the row with this project's Id is changed.
        command.Parameters.AddWithValue("@created", DateTime.UtcNow.AddHours(-1).ToString("o"));
        command.Parameters.AddWithValue("@id", project.Id);
        await command.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task CreateASiteAListAndRefuseADuplicate()
    {
        using TestSite site = new();
        // Page returns the site, so the calls chain; these three paths are all the site serves.
        site.Page("/", "<title>Home</title>").Page("/a", "<title>A</title>").Page("/b", "<title>B</title>");

        string name = Unique("site");
        // A single URL makes a whole-site project, and its new ID must be printed in the creation
        // message.
        var (code, output, _) = await TestCli.Run("create", "-n", name, "-u", site.Root.AbsoluteUri);
        Assert.Equal(ExitCodes.Success, code);
        Project project = await Project(name);
        Assert.Equal(ProjectType.CrawledUrl, project.Type);
        Assert.Contains($"Project (ID={project.Id}) created", output);

        string list = Unique("list");
        (code, _, _) = await TestCli.Run("create", "-n", list, "-u", $"{site.Url("/a")}\n{site.Url("/b")}");
        // Two URLs joined by a newline make a list project rather than a site project.
        Assert.Equal(ExitCodes.Success, code);
        Assert.Equal(ProjectType.CrawledList, (await Project(list)).Type);

        // The project is aged before the same create is run again, so the refusal is checked
        // against a project that is not brand new; the error must name the existing project's ID.
        await MadeEarlier(project);
        (code, _, string error) = await TestCli.Run("create", "-n", name, "-u", site.Root.AbsoluteUri);
        Assert.Equal(ExitCodes.ProjectAlreadyExists, code);
        Assert.Contains($"Project (ID={project.Id}) already exists", error);

        // An address nothing answers at makes no project.
        string nobody = Unique("nobody");
        (code, _, _) = await TestCli.Run("create", "-n", nobody, "-u", "http://127.0.0.1:1/");
        // The expected exit code is compared as the literal 2, not as a named ExitCodes constant,
        // and the check below proves the failed create stored nothing.
        Assert.Equal(2, code);
        Assert.DoesNotContain(await new Projects().All(), each => each.Name == nobody);
    }

    [Fact]
    public async Task ListAsTableAndJson()
    {
        using TestSite site = new();
        site.Page("/", "<title>Home</title>");
        string name = Unique("listed");
        await TestCli.Run("create", "-n", name, "-u", site.Root.AbsoluteUri);
        Project project = await Project(name);

        var (code, table, _) = await TestCli.Run("list");
        Assert.Equal(ExitCodes.Success, code);
        // The table is split into lines, and one line must carry the name, the root URL and the
        // type together, so the three values have to be printed on the same row.
        Assert.Contains(table.Split('\n'), line => line.Contains(name) && line.Contains(site.Root.AbsoluteUri) && line.Contains("CrawledUrl"));

        (code, string json, _) = await TestCli.Run("list", "-f", "json");
        Assert.Equal(ExitCodes.Success, code);
        // The JSON listing may hold projects from other tests, so the entry is picked by its
        // numeric id; "urls" is an array even for a one-URL project.
        JsonObject listed = JsonNode.Parse(json)!["results"]!.AsArray().OfType<JsonObject>().Single(each => (uint)each["id"]! == project.Id);
        Assert.Equal(name, (string)listed["name"]!);
        Assert.Equal(site.Root.AbsoluteUri, (string)listed["urls"]![0]!);
    }

    [Fact]
    public async Task CrawlNewThenContinueWithALog()
    {
        using TestSite site = new();
        // Home links to /about, so the GET recorded for /about proves the crawl followed the link
        // rather than fetching only the start URL.
        site.Page("/", """<html><head><title>Home</title></head><body><a href="/about">About</a></body></html>""")
            .Page("/about", "<html><head><title>About</title></head><body>about</body></html>");
        string name = Unique("crawled");
        await TestCli.Run("create", "-n", name, "-u", site.Root.AbsoluteUri);
        // The log goes under the test run's HOME, and its name follows the project name, so each
        // run has its own file.
        string log = Path.Combine(TestHome.Path, name + ".log");

        var (code, output, _) = await TestCli.Run("crawl", "-p", name, "--mode", "new", "-l", log);
        Assert.Equal(ExitCodes.Success, code);
        Assert.Contains("GET /about", site.Requested);
        Project project = await Project(name);
        // GetCrawl returns the crawl just run, whose Id must appear in the completion message.
        Crawl crawl = await project.GetCrawl();
        Assert.True(crawl.Complete);
        Assert.Contains($"Crawl (ID={crawl.Id}) completed", output);
        Assert.Contains($"[START] new crawl for {name} (id: {project.Id})", File.ReadAllText(log));

        // The crawl is complete, so there is nothing to continue; that is no failure.
        (code, output, _) = await TestCli.Run("crawl", "-p", project.Id.ToString(), "--mode", "continue");
        Assert.Equal(ExitCodes.Success, code);
        Assert.Contains("Nothing to continue", output);
        Assert.Contains("already complete", output);

        (code, _, string error) = await TestCli.Run("crawl", "-p", Unique("nowhere"));
        Assert.Equal(ExitCodes.ProjectNotFound, code);
        Assert.Contains("Project not found", error);
    }

    [Fact]
    public async Task UpdateNameUrlsAndCrawlerOptionsWithinTheLicence()
    {
        using TestSite site = new();
        site.Page("/", "<title>Home</title>").Page("/a", "<title>A</title>").Page("/b", "<title>B</title>");
        string name = Unique("upd");
        await TestCli.Run("create", "-n", name, "-u", site.Root.AbsoluteUri);
        Project project = await Project(name);
        string list = Unique("updlist");
        await TestCli.Run("create", "-n", list, "-u", $"{site.Url("/a")}\n{site.Url("/b")}");

        string renamed = Unique("renamed");
        // Rename and a crawler option go in one update call.
        var (code, output, _) = await TestCli.Run("update", "-p", name, "-n", renamed, "--crawler-crawl-delay", "1");
        Assert.Equal(ExitCodes.Success, code);
        Assert.Contains($"Updated Project (ID={project.Id})", output);
        // The project is re-read by Id because its old name no longer matches and Project(name)
        // would throw.
        project = (await new Projects().GetById(project.Id))!;
        Assert.Equal(renamed, project.Name);
        Assert.Equal(1, project.SettingsObject.CrawlDelay);
        // With no thread model chosen, the delay slows Standard to Gentle.
        Assert.Equal(ProjectCrawlThreadModel.Gentle, project.SettingsObject.CrawlThreadModel);

        (code, _, _) = await TestCli.Run("update", "-p", list, "--urls", $"{site.Url("/b")}\n{site.Url("/a")}");
        Assert.Equal(ExitCodes.Success, code);
        Assert.Equal($"{site.Url("/b")}\n{site.Url("/a")}", (await Project(list)).Urls);

        // A site project's url is not a list to replace.
        (code, _, string error) = await TestCli.Run("update", "-p", renamed, "--urls", site.Url("/a").AbsoluteUri);
        Assert.Equal(ExitCodes.ParseError, code);
        Assert.Contains("Only list-type projects", error);

        // JavaScript rendering needs a paid licence, which the free level doesn't have.
        (code, _, error) = await TestCli.Run("update", "-p", renamed, "--crawler-javascript-enabled", "true");
        Assert.Equal(ExitCodes.ParseError, code);
        // The refusal names the buy page, here the remote services stand-in's.
        Assert.Contains($"needs a paid license. See {RemoteStandIn.Url}/pages/buy/", error);
        Assert.False((await new Projects().GetById(project.Id))!.SettingsObject.JavascriptEnabled);

        (code, _, error) = await TestCli.Run("update", "-p", renamed, "--crawler-crawl-delay", "7");
        Assert.Equal(ExitCodes.ParseError, code);
        Assert.Equal(1, (await new Projects().GetById(project.Id))!.SettingsObject.CrawlDelay);
    }

    [Fact]
    public async Task DeleteServiceDataThenTheProject()
    {
        using TestSite site = new();
        site.Page("/", "<title>Home</title>");
        string name = Unique("del");
        await TestCli.Run("create", "-n", name, "-u", site.Root.AbsoluteUri);
        Project project = await Project(name);

        // These flags clear only the project's search and analytics data, and the project itself
        // must still exist afterwards.
        var (code, output, _) = await TestCli.Run("delete", "-p", name, "--search", "--analytics");
        Assert.Equal(ExitCodes.Success, code);
        Assert.Contains($"Cleared search and analytics data for Project (ID={project.Id})", output);
        Assert.NotNull(await new Projects().GetById(project.Id));

        (code, output, _) = await TestCli.Run("delete", "-p", project.Id.ToString(), "-f", "json");
        Assert.Equal(ExitCodes.Success, code);
        Assert.True((bool)JsonNode.Parse(output)!["__meta__"]!["deleted"]!);
        Assert.Null(await new Projects().GetById(project.Id));

        (code, _, _) = await TestCli.Run("delete", "-p", name);
        Assert.Equal(ExitCodes.ProjectNotFound, code);
    }

    [Fact]
    public async Task CommandLinesTheVerbsCantRead()
    {
        // Each ends before its action runs, with the usage error code.
        string[][] refused =
        [
            ["bogus"],
            ["list", "--nope"],
            ["list", "stray"],
            ["create", "-n"],
            ["create", "-n", "missing-urls"],
            ["validate", "--email", "someone@example.com"],
            ["api", "-m", "GetCrawls", "-p", "1", "--perpage", "ten"],
        ];
        // Every line must fail with the same usage error code and end with the same help hint on
        // the error stream.
        foreach (string[] args in refused)
        {
            var (code, _, error) = await TestCli.Run(args);
            Assert.Equal(ExitCodes.ParseError, code);
            Assert.Contains("Use -h or --help for help.", error);
        }
    }

    /// <summary>
    /// Shared head markup prefixed to both pages of ReportedSite: language, charset and viewport,
    /// with the title and body appended after it.
    /// </summary>
    private const string Head = """<html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">""";

    /// <summary>
    /// A site with a broken link, a misspelt word, a phrase two pages share and a heading on each
    /// page.
    /// </summary>
    private static TestSite ReportedSite()
    {
        // /missing is linked from home but never registered, so the crawl records it with a 404;
        // "blue widgets" appears on both pages, and the blog holds the misspelt word and a number.
        TestSite site = new();
        return site.Page("/", Head + """<title>Blue widgets shop</title></head><body><main><h1>Widgets</h1><p>Blue widgets for sale, the best blue widgets.</p><a href="/blog">Blog</a> <a href="/missing">Gone</a></main></body></html>""")
            .Page("/blog", Head + """<title>Blog</title></head><body><main><h1>Blog</h1><p>We once wrote about blue widgets and a mispeled word in 2024.</p><a href="/">Home</a></main></body></html>""");
    }

    /// <summary>
    /// The site's project, created and crawled from the command line.
    /// </summary>
    private static async Task<Project> CreatedAndCrawled(TestSite site)
    {
        // The crawl is run with no --mode, and neither command's exit code is checked here.
        string name = Unique("api");
        await TestCli.Run("create", "-n", name, "-u", site.Root.AbsoluteUri);
        await TestCli.Run("crawl", "-p", name);
        return await Project(name);
    }

    /// <summary>
    /// Parses the "results" array of the api's JSON output and keeps only its object entries.
    /// </summary>
    private static List<JsonObject> Results(string json) => [.. JsonNode.Parse(json)!["results"]!.AsArray().OfType<JsonObject>()];

    [Fact]
    public async Task ApiProjectsCrawlsAndResources()
    {
        using TestSite site = ReportedSite();
        Project project = await CreatedAndCrawled(site);
        string id = project.Id.ToString();

        // --fields takes a pipe-separated list, and the result still carries id and urls beside
        // the requested created field.
        var (code, output, _) = await TestCli.Run("api", "-m", "GetProjects", "--ids", id, "--fields", "urls|created");
        Assert.Equal(ExitCodes.Success, code);
        JsonObject listed = Assert.Single(Results(output));
        Assert.Equal((project.Id, site.Root.AbsoluteUri), ((uint)listed["id"]!, (string)listed["urls"]![0]!));
        Assert.NotNull(listed["created"]);

        (code, output, _) = await TestCli.Run("api", "-m", "GetCrawls", "-p", project.Name, "--complete", "true", "--fields", "time");
        Assert.Equal(ExitCodes.Success, code);
        JsonObject crawl = Assert.Single(Results(output));
        Assert.True((bool)crawl["complete"]!);
        Assert.NotNull(crawl["time"]);

        (code, output, _) = await TestCli.Run("api", "-m", "GetResources", "-p", id, "--collection", "page", "--fields", "status", "--sort", "-url", "--perpage", "2");
        Assert.Equal(ExitCodes.Success, code);
        Assert.Equal(
            [(site.Url("/missing").AbsoluteUri, 404), (site.Url("/blog").AbsoluteUri, 200)],
            Results(output).Select(resource => ((string)resource["url"]!, (int)resource["status"]!)));
    }

    [Fact]
    public async Task ApiReports()
    {
        using TestSite site = ReportedSite();
        Project project = await CreatedAndCrawled(site);
        string id = project.Id.ToString();

        // --distinct collapses the broken link to one row, and this report gives status as a
        // string, "404", not a number.
        var (code, output, _) = await TestCli.Run("api", "-m", "GetLinkCheckReport", "-p", id, "--distinct");
        Assert.Equal(ExitCodes.Success, code);
        JsonObject broken = Assert.Single(Results(output));
        Assert.Equal((site.Url("/missing").AbsoluteUri, "404"), ((string)broken["url"]!, (string)broken["status"]!));

        (code, output, _) = await TestCli.Run("api", "-m", "GetIssuesReport", "-p", id, "--categories", "crawl", "--levels", "medium|high", "--perpage", "1");
        Assert.Equal(ExitCodes.Success, code);
        JsonObject issue = Assert.Single(Results(output));
        Assert.Equal("crawl", (string)issue["category"]!);
        Assert.Equal(1, (int)JsonNode.Parse(output)!["__meta__"]!["results"]!["perpage"]!);

        (code, output, _) = await TestCli.Run("api", "-m", "GetSpellCheckReport", "-p", id, "--language", "en-gb", "--ignore-numbers");
        Assert.Equal(ExitCodes.Success, code);
        Assert.Equal(["mispeled"], Results(output).Select(row => (string)row["term"]!));

        (code, output, _) = await TestCli.Run("api", "-m", "GetCannibalizationReport", "-p", id, "--keywords", "blue widgets", "-f", "csv");
        Assert.Equal(ExitCodes.Success, code);
        string[] lines = output.Trim().Split('\n');
        Assert.Equal("ID,TF,TF-IDF,RANK,KEYWORDS,URL", lines[0]);
        Assert.EndsWith(",1.00,blue widgets," + site.Root.AbsoluteUri, lines[1]);

        string scraped = Path.Combine(TestHome.Path, Unique("scraped") + ".csv");
        (code, output, _) = await TestCli.Run("api", "-m", "GetScraperReport", "-p", id, "--selectors", "css:text:h1", "--sort", "value", "-f", "csv", "-o", scraped);
        Assert.Equal(ExitCodes.Success, code);
        Assert.Empty(output);
        string[] table = File.ReadAllLines(scraped);
        // The VALUE column is found by its header position rather than a fixed index, then the h1
        // texts come out sorted by value, "Blog" before "Widgets".
        int value = Array.IndexOf(table[0].Split(','), "VALUE");
        Assert.Equal(["Blog", "Widgets"], table.Skip(1).Select(line => line.Split(',')[value]));
    }

    [Fact]
    public async Task ApiExporterAsJsonCsvAndWarc()
    {
        // The blog is a page with no text, which makes an empty record.
        using TestSite site = ReportedSite().Page("/blog", "<html><body><script>document.write('Blog');</script></body></html>");
        Project project = await CreatedAndCrawled(site);
        string id = project.Id.ToString();

        // The query keeps only the 404 row, and url comes back alongside the requested status
        // field.
        var (code, output, _) = await TestCli.Run("api", "-m", "GetExporterReport", "-p", id, "--query", "status: 404", "--fields", "status");
        Assert.Equal(ExitCodes.Success, code);
        JsonObject exported = Assert.Single(Results(output));
        Assert.Equal((site.Url("/missing").AbsoluteUri, 404), ((string)exported["url"]!, (int)exported["status"]!));

        string csv = Path.Combine(TestHome.Path, Unique("export") + ".csv");
        (code, _, _) = await TestCli.Run("api", "-m", "GetExporterReport", "-p", id, "--fields", "status", "-f", "csv", "-o", csv);
        Assert.Equal(ExitCodes.Success, code);
        string[] lines = File.ReadAllLines(csv);
        Assert.Equal("ID,URL,STATUS", lines[0]);
        // The third column is read by splitting on commas, which assumes no URL contains one;
        // Order() is used so the check holds whatever order the rows are written in.
        Assert.Equal(["200", "200", "404"], lines.Skip(1).Select(line => line.Split(',')[2]).Order());

        string warc = Path.Combine(TestHome.Path, Unique("export") + ".warc");
        (code, _, _) = await TestCli.Run("api", "-m", "GetExporterReport", "-p", id, "-f", "warc", "--warc-type", "markdown", "-o", warc);
        Assert.Equal(ExitCodes.Success, code);
        string archive = File.ReadAllText(warc);
        // The archive must open with a warcinfo record, and the records use bare "\n" line
        // endings, as the match strings below assume.
        Assert.StartsWith("WARC/1.1\nWARC-Type: warcinfo", archive);
        Assert.Contains("WARC-Target-URI: " + site.Url("/blog").AbsoluteUri, archive);
        Assert.Contains("WARC-Identified-Payload-Type: text/markdown", archive);
        // Its header ends with the blank line, and the next record follows it.
        Assert.Matches(@"Content-Length: 0\n\n\n\n(WARC/1\.1\n|$)", archive);
    }

    [Fact]
    public async Task AListsPagesAreItsOwnBeforeAndAfterItsUrlsAreReplaced()
    {
        using TestSite site = new();
        site.Page("/about", "<title>About</title>").Page("/products", "<title>Products</title>").Page("/contact", "<title>Contact</title>");
        string list = Unique("pages");
        await TestCli.Run("create", "-n", list, "-u", $"{site.Url("/about")}\n{site.Url("/products")}");
        // Each call crawls the list again before reading its resources, so the result shows what
        // the latest crawl found, sorted so order doesn't matter.
        async Task<IEnumerable<string>> Searched()
        {
            await TestCli.Run("crawl", "-p", list);
            var (_, output, _) = await TestCli.Run("api", "-m", "GetResources", "-p", list);
            return Results(output).Select(resource => (string)resource["url"]!).Order();
        }

        Assert.Equal([site.Url("/about").AbsoluteUri, site.Url("/products").AbsoluteUri], await Searched());

        await TestCli.Run("update", "-p", list, "--urls", $"{site.Url("/contact")}\n{site.Url("/about")}");
        // After the update the project's Url is the first entry of the new list, /contact.
        Assert.Equal(site.Url("/contact"), (await Project(list)).Url);
        // /products is no longer in the list and is gone from the resources, while /contact is
        // added and /about kept.
        Assert.Equal([site.Url("/about").AbsoluteUri, site.Url("/contact").AbsoluteUri], await Searched());
    }

    [Fact]
    public async Task ApiRefusals()
    {
        using TestSite site = new();
        site.Page("/", "<title>Home</title>");
        string name = Unique("uncrawled");
        await TestCli.Run("create", "-n", name, "-u", site.Root.AbsoluteUri);

        (string[] Args, int Code)[] refused =
        [
            (["api", "-m", "GetEverything"], ExitCodes.ParseError),
            (["api", "-m", "GetProjects", "-f", "warc", "-o", "projects.warc"], ExitCodes.ParseError),
            (["api", "-m", "GetExporterReport", "-p", name, "-f", "warc"], ExitCodes.ParseError),
            (["api", "-m", "GetProjects", "--fields", "urls|colour"], ExitCodes.ParseError),
            (["api", "-m", "GetCannibalizationReport", "-p", name], ExitCodes.ParseError),
            (["api", "-m", "GetResources"], ExitCodes.ParseError),
            (["api", "-m", "GetCrawls", "-p", Unique("nowhere")], ExitCodes.ProjectNotFound),
            // The issues list reads a completed crawl, and this project has none.
            (["api", "-m", "GetIssuesReport", "-p", name], ExitCodes.ApiError),
        ];
        // Every refusal, whatever its code, must print nothing to standard output and give the
        // help hint on the error stream.
        foreach (var (args, expected) in refused)
        {
            var (code, output, error) = await TestCli.Run(args);
            Assert.Equal(expected, code);
            Assert.Empty(output);
            Assert.Contains("Use -h or --help for help.", error);
        }
    }
}
