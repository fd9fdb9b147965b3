using System.Diagnostics;
using System.Text.Json.Nodes;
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
    /// 005_Welbetor/bin/&lt;configuration&gt;/net10.0/welbetor, built in the same configuration as
    /// this test assembly (bin/&lt;configuration&gt;/net10.0 of the test project).
    /// </summary>
    private static readonly string Binary = FindBinary();

    private static string FindBinary()
    {
        DirectoryInfo output = new(AppContext.BaseDirectory);
        string framework = output.Name;
        string configuration = output.Parent!.Name;
        DirectoryInfo? root = output;
        while (root != null && !File.Exists(Path.Combine(root.FullName, "Welbetor.sln")))
        {
            root = root.Parent;
        }

        return Path.Combine(root!.FullName, "005_Welbetor", "bin", configuration, framework, "welbetor");
    }

    private static async Task<(int ExitCode, string Output, string Error)> Run(string home, params string[] args)
    {
        ProcessStartInfo start = new(Binary)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["HOME"] = home;

        using Process process = Process.Start(start)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(2));
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output, await error);
    }

    [Fact]
    public async Task ListOnAFreshHomeAnswersNoProjectsAsJson()
    {
        string home = Directory.CreateTempSubdirectory("welbetor-home-").FullName;

        (int exitCode, string output, string error) = await Run(home, "list", "-f", "json");

        Assert.True(exitCode == 0, error);
        JsonArray results = JsonNode.Parse(output)!["results"]!.AsArray();
        Assert.Empty(results);
    }

    [Fact]
    public async Task ASecondWriterIsRefusedWithExitSevenWhileTheLockIsHeld()
    {
        // This process takes the database's write lock on the tests' HOME, as the app would.
        Assert.Null(DatabaseWriteLock.TryAcquire("to hold the database for the test"));
        try
        {
            (int exitCode, _, string error) = await Run(TestHome.Path, "create", "--urls", "https://a.example/");

            Assert.Equal(7, exitCode);
            Assert.Contains("The database is in use", error);
        }
        finally
        {
            DatabaseWriteLock.Release();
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
                        [root] = Days((1, Search(10, 100, 2)), (2, Search(5, 100, 4))),
                        [about] = Days((3, Search(1, 50, 8))),
                    },
                }),
        });
        string home = Directory.CreateTempSubdirectory("welbetor-home-").FullName;
        string keyFile = Path.Combine(home, "gsc-key.json");
        await File.WriteAllTextAsync(keyFile, KeyJson(Key));

        (int exitCode, string output, string error) = await Run(home, "create", "-n", "site", "--urls", root);
        Assert.True(exitCode == 0, error);
        (exitCode, output, error) = await Run(home, "update", "-p", "site", "--crawler-search-type", "gsc", "--crawler-search-key", "@" + keyFile, "-f", "json");
        Assert.True(exitCode == 0, error);
        JsonNode connected = JsonNode.Parse(output)!["results"]![0]!["connected"]![0]!;
        Assert.Equal((ServiceAccountEmail, true, root), ((string?)connected["account"], (bool?)connected["kept"], (string?)connected["propertySet"]));
        Assert.Equal(["sc-domain:example.com", root], connected["properties"]!.AsArray().Select(property => (string?)property!["id"]));

        (exitCode, _, error) = await Run(home, "crawl", "-p", "site");
        Assert.True(exitCode == 0, error);
        (exitCode, output, error) = await Run(home, "crawl", "-p", "site", "--mode", "search");
        Assert.True(exitCode == 0, error);
        Assert.Contains("Loaded 2 pages.", output);

        async Task<Dictionary<string, JsonNode>> Figures()
        {
            (int exitCode, string output, string error) = await Run(home, "api", "-m", "GetResources", "-p", "site", "--fields", "search.clicks|search.impressions|search.position");
            Assert.True(exitCode == 0, error);
            return JsonNode.Parse(output)!["results"]!.AsArray().ToDictionary(row => (string)row!["url"]!, row => row!);
        }
        Dictionary<string, JsonNode> figures = await Figures();
        Assert.Equal((15L, 200L, 3.0), ((long)figures[root]["search.clicks"]!, (long)figures[root]["search.impressions"]!, (double)figures[root]["search.position"]!));
        Assert.Equal((1L, 50L, 8.0), ((long)figures[about]["search.clicks"]!, (long)figures[about]["search.impressions"]!, (double)figures[about]["search.position"]!));

        (exitCode, _, error) = await Run(home, "delete", "-p", "site", "--search");
        Assert.True(exitCode == 0, error);
        figures = await Figures();
        Assert.All(figures.Values, row => Assert.Null(row["search.clicks"]));
    }
}
