/*
 * Runs the built welbetor executable as its own process on a temporary HOME, then checks its exit
 * code, its standard output and error, and the JSON it prints. FindBinary finds the executable by
 * walking up from the test assembly's output folder to the solution file and reusing that folder's
 * configuration and framework names. Both Run overloads start it with redirected streams and HOME
 * set, and wait for it to end. Tests that crawl point it at TestSite pages and at the in-process
 * RemoteStandIn, whose Serve is awaited before the program runs. Each test makes its own HOME
 * except the lock test, which shares TestHome.Path with this process.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Welbetor.Crawler;
using Welbetor.Utils;
using Xunit;
using static Welbetor.Tests.RemoteStandIn;

namespace Welbetor.Tests;

/// <summary>
/// The built program, welbetor, run as a user runs it: its own process, on a HOME of the test's
/// choosing.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Welbetor/bin/&lt;configuration&gt;/net10.0/welbetor, built in the same configuration as
    /// this test assembly (bin/&lt;configuration&gt;/net10.0 of the test project).
    /// </summary>
    internal static readonly string Binary = FindBinary();

    /// <summary>
    /// The test assembly's output folder name is taken as the framework and its parent's name as
    /// the configuration, so tests built in bin/Debug/net10.0 look for
    /// Welbetor/bin/Debug/net10.0/welbetor under the folder holding Welbetor.sln.
    /// </summary>
    private static string FindBinary()
    {
        DirectoryInfo output = new(AppContext.BaseDirectory);
        string framework = output.Name;
        string configuration = output.Parent!.Name;
        DirectoryInfo? root = output;
        // Walks up one folder at a time until one holds Welbetor.sln; if no ancestor does, root
        // ends null and the Path.Combine below throws a NullReferenceException.
        while (root != null && !File.Exists(Path.Combine(root.FullName, "Welbetor.sln")))
        {
            root = root.Parent;
        }

        return Path.Combine(root!.FullName, "Welbetor", "bin", configuration, framework, "welbetor");
    }

    /// <summary>
    /// Shorthand for the overload below, with no extra environment variables.
    /// </summary>
    private static Task<(int ExitCode, string Output, string Error)> Run(string home, params string[] args) =>
        Run(home, new Dictionary<string, string>(), args);

    /// <summary>Runs welbetor on this HOME with these environment variables set besides.</summary>
    private static async Task<(int ExitCode, string Output, string Error)> Run(string home, IReadOnlyDictionary<string, string> environment, params string[] args)
    {
        // Both streams are redirected so the test can read them, and each argument goes into
        // ArgumentList as its own element, so spaces or quotes in an argument need no escaping.
        ProcessStartInfo start = new(Binary)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        // HOME is set before the extra variables, so a HOME entry in the dictionary would replace
        // it; all other variables are inherited from this process, including those RemoteStandIn's
        // module initializer sets.
        start.Environment["HOME"] = home;
        foreach ((string name, string value) in environment)
        {
            start.Environment[name] = value;
        }

        using Process process = Process.Start(start)!;
        // Both streams are read at the same time and before the wait, so the child cannot block on
        // a full pipe while the test waits for it to exit.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(2));
        // If the program has not exited within two minutes, the token cancels the wait and it
        // throws, which fails the test.
        await process.WaitForExitAsync(timeout.Token);
        // ExitCode is read only once the process has exited; the read tasks then finish with all
        // text written before the streams closed.
        return (process.ExitCode, await output, await error);
    }

    [Fact]
    public async Task ListOnAFreshHomeAnswersNoProjectsAsJson()
    {
        // A new empty temporary folder stands in for HOME, so the program starts with no database
        // and no projects.
        string home = Directory.CreateTempSubdirectory("welbetor-home-").FullName;

        (int exitCode, string output, string error) = await Run(home, "list", "-f", "json");

        // The error text is the assertion message, so a nonzero exit shows the program's stderr.
        Assert.True(exitCode == 0, error);
        // With -f json the reply is an object whose results array holds the projects; it must be
        // there and empty.
        JsonArray results = JsonNode.Parse(output)!["results"]!.AsArray();
        Assert.Empty(results);
    }

    [Fact]
    public async Task ASecondWriterIsRefusedWithExitSevenWhileTheLockIsHeld()
    {
        // This process takes the database's write lock on the tests' HOME, as the app would.
        Assert.Null(DatabaseWriteLock.TryAcquire("to hold the database for the test"));
        // The child runs on TestHome.Path, the HOME whose database this process has just locked,
        // so its write attempt meets the held lock.
        try
        {
            (int exitCode, _, string error) = await Run(TestHome.Path, "create", "--urls", "https://a.example/");

            // Exit code 7, with the in-use message on stderr, is how the program answers a second
            // writer.
            Assert.Equal(7, exitCode);
            Assert.Contains("The database is in use", error);
        }
        finally
        {
            // Released in finally, so a failing assertion cannot leave the lock held for other
            // tests on the same HOME.
            DatabaseWriteLock.Release();
        }
    }

    [Fact]
    public async Task ACrawlPausedByCtrlCShowsThePagesItStoredSoFar()
    {
        await Serve([]);
        using TestSite site = new();
        // The start page links to thirty pages, each with its own title, so a slowed crawl has
        // many requests left to make when it is interrupted.
        site.Page("/", string.Concat(Enumerable.Range(1, 30).Select(i => $"<a href=\"/{i}\">{i}</a>")));
        foreach (int i in Enumerable.Range(1, 30))
        {
            site.Page($"/{i}", $"<title>Page {i}</title>");
        }
        string home = Directory.CreateTempSubdirectory("welbetor-home-").FullName;
        // The project is created and then given a crawl delay of 1, which slows the crawl; exit
        // codes of these two runs are not checked.
        await Run(home, "create", "-n", "slow", "--urls", site.Root.AbsoluteUri);
        await Run(home, "update", "-p", "slow", "--crawler-crawl-delay", "1");

        // Started here instead of through Run because the test needs the Process while it runs, to
        // read its id and signal it.
        ProcessStartInfo start = new(Binary) { RedirectStandardOutput = true, RedirectStandardError = true, ArgumentList = { "crawl", "-p", "slow", "-f", "json" } };
        start.Environment["HOME"] = home;
        using Process crawl = Process.Start(start)!;
        Task<string> output = crawl.StandardOutput.ReadToEndAsync();
        // Stderr is drained unread so the crawl cannot stall on a full error pipe.
        _ = crawl.StandardError.ReadToEndAsync();
        // Polls every 100 ms until at least four GET requests other than robots.txt have reached
        // the site, which proves the crawl is under way.
        while (site.Requested.ToArray().Count(request => request.StartsWith("GET /") && request != "GET /robots.txt") < 4)
        {
            await Task.Delay(100);
        }
        // Sends SIGINT through the kill command, as Ctrl-C in a terminal would; this needs a
        // Unix-like system with kill on the path.
        Process.Start("kill", ["-INT", crawl.Id.ToString()])!.WaitForExit();
        await crawl.WaitForExitAsync();

        // The output is parsed only after exit; its first result is the interrupted crawl, whose
        // complete flag is false and whose report counts the stored pages.
        JsonNode latest = JsonNode.Parse(await output)!["results"]![0]!;
        Assert.False((bool)latest["complete"]!);
        int pages = (int)latest["report"]!["detail"]!["counts"]!["page"]!;
        // Any count from 3 to 30 passes, and the plain list below must show that same count.
        Assert.InRange(pages, 3, 30);
        (_, string list, _) = await Run(home, "list");
        // The project's name must be followed later on the same line by the count as a whole word;
        // with 12 pages the pattern is slow .*\b12\b.
        Assert.Matches($@"slow .*\b{pages}\b", list);
    }

    /// <summary>
    /// A page whose only link and whose text are written by its script, and the page that link
    /// leads to.
    /// </summary>
    private const string ScriptPage = """
        <!doctype html><html><head><title>Script page</title></head><body><div id="out"></div>
        <script>
        var a = document.createElement('a'); a.href = '/writ' + 'ten.html'; a.textContent = 'Written ' + 'link';
        document.getElementById('out').appendChild(a);
        var p = document.createElement('p'); p.textContent = 'tpircs yb nettirw txeT'.split('').reverse().join('');
        document.body.appendChild(p);
        </script></body></html>
        """;

    [Fact]
    public async Task InstalledChromiumRendersTheCrawlOfAScriptWrittenPage()
    {
        // Playwright's installer fetches from the local stand-in for its download host, and a
        // crawl's network check asks the remote services' stand-in.
        using ChromiumDownload download = await ChromiumDownload.Start();
        await RemoteStandIn.Serve([]);
        using TestSite site = new();
        // The start page's link and text exist only once its script runs, and /written.html can be
        // reached only through that link.
        site.Page("/", ScriptPage).Page("/written.html", "<!doctype html><html><head><title>Written</title></head><body>Reached by a written link</body></html>");

        string home = Directory.CreateTempSubdirectory("welbetor-home-").FullName;
        Dictionary<string, string> environment = new() { ["PLAYWRIGHT_DOWNLOAD_HOST"] = download.Url };
        // Where the test expects the installed browsers under this HOME; the install and the
        // removal are checked on disk there.
        string browsers = Path.Combine(home, "Library", "Application Support", "WelbeTor", "playwright", "browsers");

        (int exitCode, string output, string error) = await Run(home, environment, "manage", "--install-chromium");
        // The install fetches from the local download stub, whose address reaches Playwright
        // through PLAYWRIGHT_DOWNLOAD_HOST, which is passed to every run in this test.
        Assert.True(exitCode == 0, output + error);
        Assert.Contains("Installed.", output);
        Assert.True(PlaywrightBrowsers.Installed(browsers));

        (exitCode, output, error) = await Run(home, environment, "create", "--name", "script", "--urls", site.Root.AbsoluteUri);
        Assert.True(exitCode == 0, output + error);

        // Over HTTP the script's link and text are not there.
        (exitCode, output, error) = await Run(home, environment, "crawl", "-p", "1");
        Assert.True(exitCode == 0, output + error);
        Assert.Equal([site.Root.AbsoluteUri], await Urls(home, environment));
        Assert.Empty(await Urls(home, environment, "--query", "\"written by script\""));

        // JavaScript rendering is a paid feature: refused on the free level, allowed in a trial,
        // started as the options page starts it; its validation file is the new HOME's.
        (exitCode, _, error) = await Run(home, environment, "update", "-p", "1", "--crawler-javascript-enabled", "true");
        // The refusal is exit code 1 with the paid-license message on stderr.
        Assert.Equal(1, exitCode);
        Assert.Contains("needs a paid license", error);
        // FreshLicence sets up this process so StartTrial succeeds; the validation file it yields
        // is copied, overwriting, into the child's HOME under .local/share/WelbeTor before the
        // block disposes it.
        using (LicenceTests.FreshLicence fresh = new())
        {
            Assert.True(LocalLicense.StartTrial());
            File.Copy(LicenceTests.FreshLicence.ValidationFile, Path.Combine(home, ".local", "share", "WelbeTor", "validation.json"), true);
        }
        (exitCode, output, error) = await Run(home, environment, "update", "-p", "1", "--crawler-javascript-enabled", "true");
        Assert.True(exitCode == 0, output + error);

        // Rendered in Chromium, the crawl follows the written link and finds the written text.
        (exitCode, output, error) = await Run(home, environment, "crawl", "-p", "1");
        Assert.True(exitCode == 0, output + error);
        // The start page and then the written page are both stored now, and the phrase query
        // matches only the start page.
        Assert.Equal([site.Root.AbsoluteUri, site.Url("/written.html").AbsoluteUri], await Urls(home, environment));
        Assert.Equal([site.Root.AbsoluteUri], await Urls(home, environment, "--query", "\"written by script\""));

        // Removed again, the browser is gone and a JavaScript crawl says it falls back to HTTP.
        (exitCode, output, error) = await Run(home, environment, "manage", "--uninstall-chromium");
        Assert.True(exitCode == 0, output + error);
        Assert.Contains("Removed.", output);
        Assert.False(PlaywrightBrowsers.Installed(browsers));
        // Removal leaves the browsers folder in place but empty; EnumerateFileSystemEntries would
        // throw if the folder were gone.
        Assert.Empty(Directory.EnumerateFileSystemEntries(browsers));
        (exitCode, output, error) = await Run(home, environment, "crawl", "-p", "1");
        Assert.True(exitCode == 0, output + error);
        // The fallback notice is on standard output, and the crawl still exits 0.
        Assert.Contains("Chromium is unavailable; defaulting to the HTTP crawler.", output);
        Assert.DoesNotContain(site.Url("/written.html").AbsoluteUri, await Urls(home, environment));
        // The HTTP crawl stores the start page as a page, not as an asset.
        Assert.Contains(site.Url("/").AbsoluteUri, await Urls(home, environment, "--collection", "page"));
    }

    /// <summary>The urls of the project's stored resources (GetResources), by id.</summary>
    private static async Task<List<string>> Urls(string home, IReadOnlyDictionary<string, string> environment, params string[] options)
    {
        (int exitCode, string output, string error) = await Run(home, environment, ["api", "-m", "GetResources", "-p", "1", "--collection", "any", .. options]);
        // Any nonzero exit fails the calling test here, with the program's output as the message.
        Assert.True(exitCode == 0, output + error);
        // The urls keep the order the api returns them in, and callers compare them with ordered
        // lists.
        return [.. JsonNode.Parse(output)!["results"]!.AsArray().Select(result => (string)result!["url"]!)];
    }

    /// <summary>
    /// stubs/ChromiumDownload, the stand-in for Playwright's download host, run as its README says
    /// on a free port of 127.0.0.1, built beside this test assembly's configuration.
    /// </summary>
    private sealed class ChromiumDownload : IDisposable
    {
        /// <summary>
        /// The stub's process, killed together with its children on Dispose.
        /// </summary>
        private readonly Process process;

        private ChromiumDownload(Process process, string url)
        {
            this.process = process;
            Url = url;
        }

        public string Url { get; }

        public static async Task<ChromiumDownload> Start()
        {
            DirectoryInfo output = new(AppContext.BaseDirectory);
            // Four levels up from the welbetor binary's folder (bin, configuration, framework,
            // then Welbetor) is the folder holding Welbetor, under which
            // stubs/ChromiumDownload/bin/<configuration>/<framework> holds the stub.
            string server = Path.Combine(Path.GetDirectoryName(Binary)!, "..", "..", "..", "..", "stubs", "ChromiumDownload", "bin", output.Parent!.Name, output.Name, "ChromiumDownload");
            ProcessStartInfo start = new(Path.GetFullPath(server))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Process process = Process.Start(start)!;
            using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(1));
            // Reads the stub's output line by line until it reports its address; the one-minute
            // token makes a stalled read throw, and output that ends with no match falls through
            // to the failure below.
            while (await process.StandardOutput.ReadLineAsync(timeout.Token) is string line)
            {
                Match listening = Regex.Match(line, @"^ChromiumDownload listening on (http://127\.0\.0\.1:\d+)");
                if (listening.Success)
                {
                    // Its request lines are read on, so the pipe never fills.
                    _ = process.StandardOutput.ReadToEndAsync();
                    _ = process.StandardError.ReadToEndAsync();
                    return new ChromiumDownload(process, listening.Groups[1].Value);
                }
            }
            // The stub's output ended before it reported an address, so its stderr goes into the
            // exception.
            string error = await process.StandardError.ReadToEndAsync();
            process.Dispose();
            throw new InvalidOperationException("ChromiumDownload did not start: " + error);
        }

        public void Dispose()
        {
            // entireProcessTree also ends any processes the stub started, and the wait makes sure
            // it has exited before the handle is released.
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
        }
    }

    /// <summary>
    /// Search Console linked from the command line with a key file, its figures loaded over a site
    /// crawl and shown by the api, then cleared, all against the remote services stand-in.
    /// </summary>
    [Fact]
    public async Task SearchConsoleLinkedFromTheCommandLineLoadsShowsAndClears()
    {
        using TestSite site = new TestSite()
            .Page("/", """<html><head><title>Home</title></head><body><a href="/about">About</a></body></html>""")
            .Page("/about", """<html><head><title>About</title></head><body><a href="/">Home</a></body></html>""");
        string root = site.Root.AbsoluteUri, about = site.Url("/about").AbsoluteUri;
        // One day's search figures for a page.
        JsonObject Search(double clicks, double impressions, double position) =>
            new() { ["clicks"] = clicks, ["impressions"] = impressions, ["position"] = position };
        await Serve(new JsonObject
        {
            ["searchConsole"] = new JsonArray(
                new JsonObject { ["siteUrl"] = "sc-domain:example.com" },
                new JsonObject
                {
                    ["siteUrl"] = root,
                    ["pages"] = new JsonObject
                    {
                        // The day 40 days back is outside the 30 days asked for.
                        [root] = Days((1, Search(10, 100, 2)), (2, Search(5, 100, 4)), (40, Search(999, 999, 1))),
                        [about] = Days((3, Search(1, 50, 8))),
                    },
                    ["inspections"] = new JsonObject
                    {
                        [root] = new JsonObject { ["verdict"] = "PASS", ["coverageState"] = "Submitted and indexed", ["lastCrawlTime"] = "2025-06-01T08:00:00Z", ["googleCanonical"] = root },
                    },
                }),
        });
        string home = Directory.CreateTempSubdirectory("welbetor-home-").FullName;
        string keyFile = Path.Combine(home, "gsc-key.json");
        await File.WriteAllTextAsync(keyFile, KeyJson(Key));

        (int exitCode, string output, string error) = await Run(home, "create", "-n", "site", "--urls", root);
        Assert.True(exitCode == 0, error);
        // A key Google doesn't know is refused in Google's words.
        string unknownKey = Path.Combine(home, "unknown-key.json");
        // A newly generated key in the same file layout, so only the key differs from the accepted
        // one.
        await File.WriteAllTextAsync(unknownKey, KeyJson(System.Security.Cryptography.RSA.Create(2048)));
        (exitCode, output, error) = await Run(home, "update", "-p", "site", "--crawler-search-type", "gsc", "--crawler-search-key", "@" + unknownKey);
        // Refusal is any nonzero exit with Google's wording in either stream.
        Assert.True(exitCode != 0 && (output + error).Contains("doesn't recognize this key"), output + error);
        (exitCode, output, error) = await Run(home, "update", "-p", "site", "--crawler-search-type", "gsc", "--crawler-search-key", "@" + keyFile, "-f", "json");
        Assert.True(exitCode == 0, error);
        JsonNode connected = JsonNode.Parse(output)!["results"]![0]!["connected"]![0]!;
        // The JSON reply names the service account, reports the key as kept, and sets the property
        // to the site's address, not the domain property listed first.
        Assert.Equal((ServiceAccountEmail, true, root), ((string?)connected["account"], (bool?)connected["kept"], (string?)connected["propertySet"]));
        Assert.Equal(["sc-domain:example.com", root], connected["properties"]!.AsArray().Select(property => (string?)property!["id"]));

        (exitCode, _, error) = await Run(home, "crawl", "-p", "site");
        Assert.True(exitCode == 0, error);
        (exitCode, output, error) = await Run(home, "crawl", "-p", "site", "--mode", "search");
        Assert.True(exitCode == 0, error);
        // The plain crawl first stores the two pages; the search mode then loads figures for both.
        Assert.Contains("Loaded 2 pages.", output);

        // Asks the api for the three search fields of each stored resource and keys the rows by
        // url.
        async Task<Dictionary<string, JsonNode>> Figures()
        {
            (int exitCode, string output, string error) = await Run(home, "api", "-m", "GetResources", "-p", "site", "--fields", "search.clicks|search.impressions|search.position");
            Assert.True(exitCode == 0, error);
            return JsonNode.Parse(output)!["results"]!.AsArray().ToDictionary(row => (string)row!["url"]!, row => row!);
        }
        Dictionary<string, JsonNode> figures = await Figures();
        // Root sums its two days inside the window, 10+5 clicks and 100+100 impressions, with
        // position 3.0, the mean of 2 and 4; with equal impressions the plain and the
        // impression-weighted mean agree.
        Assert.Equal((15L, 200L, 3.0), ((long)figures[root]["search.clicks"]!, (long)figures[root]["search.impressions"]!, (double)figures[root]["search.position"]!));
        // about has a single day, so its figures come through unchanged.
        Assert.Equal((1L, 50L, 8.0), ((long)figures[about]["search.clicks"]!, (long)figures[about]["search.impressions"]!, (double)figures[about]["search.position"]!));

        (exitCode, output, error) = await Run(home, "crawl", "-p", "site", "--mode", "inspect");
        Assert.True(exitCode == 0, error);
        Assert.Contains("Inspected 2 pages. All 2 pages inspected, 1 indexed.", output);

        (exitCode, _, error) = await Run(home, "delete", "-p", "site", "--search");
        Assert.True(exitCode == 0, error);
        figures = await Figures();
        // After delete --search the rows are still returned, but each one's search.clicks is
        // absent or null.
        Assert.All(figures.Values, row => Assert.Null(row["search.clicks"]));
    }
}
