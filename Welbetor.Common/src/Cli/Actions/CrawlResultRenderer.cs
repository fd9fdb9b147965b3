/*
 * Reports the outcome of a crawl for one project. It asks the API for that project's most recent
 * crawl and fills in a report when the crawl has none. It then prints the result either as
 * colorized JSON or as a heading, a summary line and a one-row table. RenderAsync is the entry
 * point, and RenderTable and ExtractLatestCrawl only read the JSON it fetched. The stopwatch and
 * the optional Chromium warning come from the caller, so the elapsed time shown is whatever the
 * caller started measuring.
 */
using Welbetor.ViewModels;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Welbetor.Cli.Actions;

internal sealed class CrawlResultRenderer
{
    private readonly Api api;
    private readonly Welbetor.Models.Project project;
    private readonly CrawlVerb verb;
    private readonly Stopwatch stopwatch;
    private readonly string? chromiumWarning;

    public CrawlResultRenderer(
        Api api,
        Welbetor.Models.Project project,
        CrawlVerb verb,
        Stopwatch stopwatch,
        string? chromiumWarning = null)
    {
        this.api = api;
        this.project = project;
        this.verb = verb;
        this.stopwatch = stopwatch;
        this.chromiumWarning = chromiumWarning;
    }

    public async Task<string> RenderAsync(bool isJson)
    {
        List<string> fields = ["created", "modified", "time", "report"];
        // Sorting by creation date, newest first, puts the latest crawl at the front of the
        // results, which is the only entry the rest of the class reads.
        JsonObject crawlsByProject = await api.GetCrawls(
            string.Empty,
            project.Id,
            Welbetor.Models.CrawlCompleteStatus.Any,
            fields,
            0,
            1,
            Welbetor.Models.CrawlSortField.Created,
            Welbetor.Models.CrawlSortDirection.Descending);
        // A crawl stopped before its end has no report yet: it shows the counts stored so far.
        if (crawlsByProject["results"]?.AsArray().FirstOrDefault() is JsonObject latest && latest["report"] == null)
        {
            // The fetched report is written back into the same JsonObject, so both the serialized
            // JSON and the table pick up its counts.
            latest["report"] = await (await new Welbetor.Models.Crawls().GetById((uint)latest["id"]!)).GetReport();
        }

        // Serialized before the branch so the caller gets the JSON text back in table mode as
        // well.
        string crawlJson = crawlsByProject.ToJsonString(ConsoleUtils.PrettyJsonOptions);

        if (isJson)
        {
            ConsoleUtils.WriteJsonColorized(crawlJson, Console.Out);
        }
        else
        {
            RenderTable(crawlsByProject);
        }

        return crawlJson;
    }

    private void RenderTable(JsonObject result)
    {
        // The label follows what the user typed: "42" gives "crawling project id 42", while a name
        // such as "docs" gives the quoted project name.
        string projectLabel = uint.TryParse(verb.Project, out _)
            ? $"crawling project id {project.Id}"
            : $"crawling project \"{project.Name}\"";
        ConsoleUtils.WriteSectionHeader(projectLabel, Console.Out);

        if (chromiumWarning is not null)
        {
            Console.Out.WriteLine($"Note: {chromiumWarning}");
            Console.Out.WriteLine();
        }

        var latest = ExtractLatestCrawl(result);
        string title = string.IsNullOrEmpty(latest.Id)
            ? "Crawl"
            : $"Crawl (ID={latest.Id})";
        // The elapsed time printed here comes from the caller's stopwatch, whereas the table's
        // timing column uses the crawl's stored time.
        string phrase = latest.Completed ? "completed in" : "stopped after";
        Console.Out.WriteLine($"{title} {phrase} {ConsoleUtils.FTime(stopwatch.Elapsed)}.");
        Console.Out.WriteLine();

        TableColumn[] columns = TableColumns.Crawl;
        string[] row = [
            latest.Id,
            project.Id.ToString(CultureInfo.InvariantCulture),
            latest.UpdatedIso,
            latest.Completed ? "true" : "false",
            latest.TimingStr,
            latest.PageCount.ToString(CultureInfo.InvariantCulture),
            latest.AssetCount.ToString(CultureInfo.InvariantCulture)
        ];

        // One-row table
        Table table = new(columns, [row], Console.Out);
        table.Print();
        Console.Out.WriteLine();
    }

    private readonly record struct LatestCrawl(
        string Id,
        string UpdatedIso,
        bool Completed,
        string TimingStr,
        int PageCount,
        int AssetCount);

    private static LatestCrawl ExtractLatestCrawl(JsonObject result)
    {
        JsonArray? results = result["results"]?.AsArray();
        // With no results, or a first entry that is not an object, every column falls back to
        // empty text, false or zero.
        if (results is null || results.Count == 0 || results[0] is not JsonObject first)
        {
            return new LatestCrawl(string.Empty, string.Empty, false, string.Empty, 0, 0);
        }

        string id = first["id"]?.ToString() ?? string.Empty;
        bool completed = first["complete"]?.GetValue<bool>() ?? false;

        string modifiedIso = string.Empty;
        // The modified time is shown in UTC at minute precision with a trailing Z, and an
        // unparseable value leaves the column empty.
        if (DateTime.TryParse(first["modified"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime modified))
        {
            modifiedIso = modified.ToUniversalTime().ToString("yyyy-MM-ddTHH:mmZ", CultureInfo.InvariantCulture);
        }

        // The stored time is read as milliseconds, so 1500 becomes a 1.5 second span, and a
        // missing value counts as zero.
        string timingStr = ConsoleUtils.FSTime(TimeSpan.FromMilliseconds(first["time"]?.GetValue<long>() ?? 0));

        JsonNode? counts = first["report"]?["detail"]?["counts"];
        // A missing or non-numeric count leaves the TryParse out value at 0.
        int.TryParse(counts?["page"]?.ToString(), out int pageCount);
        int.TryParse(counts?["asset"]?.ToString(), out int assetCount);

        return new LatestCrawl(id, modifiedIso, completed, timingStr, pageCount, assetCount);
    }
}
