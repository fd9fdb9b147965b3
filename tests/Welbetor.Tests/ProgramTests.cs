using System.Diagnostics;
using System.Text.Json.Nodes;
using Welbetor.Utils;
using Xunit;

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
    internal static readonly string Binary = FindBinary();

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
}
