/*
 * Scrapes crawled project content with user-defined regex, CSS or XPath queries and returns the
 * matches as one table. RunAsync copies the arguments into ProjectId, PerPage and Queries, then
 * calls Process, which reads that state. Process pages through non-redirect pages and, when any
 * query is regex, through a second set of assets chosen by content-type header. Each search result
 * goes to HandleSearchResult, which filters by resource type, parses HTML once and applies every
 * query through the matching handler, appending to one shared list. The rows are then sorted by
 * document ID and flattened into strings.
 */
using System.Text.Json.Nodes;
using HtmlAgilityPack;
using Welbetor.Utils;
using Welbetor;

namespace Welbetor.ViewModels.PluginViewModels;

public class ScraperQueryRow
{
    /// <summary>
    /// When the JSON omits "type" the query is XPath; an omitted "capture" leaves the enum's zero
    /// value.
    /// </summary>
    public ScraperQueryType Type { get; set; } = ScraperQueryType.Xpath;
    public string Selector { get; set; } = "";
    public ScraperCaptureType Capture { get; set; }

    /// <summary>
    /// Reads only the keys that are present, so missing ones keep their defaults; Enum.Parse
    /// ignores case, so "regex" and "Regex" both work, while an unknown name throws
    /// ArgumentException.
    /// </summary>
    public static ScraperQueryRow FromJson(JsonObject obj)
    {
        var row = new ScraperQueryRow();
        if (obj.ContainsKey("type"))
            row.Type = Enum.Parse<ScraperQueryType>(obj["type"]!.GetValue<string>(), ignoreCase: true);
        if (obj.ContainsKey("capture"))
            row.Capture = Enum.Parse<ScraperCaptureType>(obj["capture"]!.GetValue<string>(), ignoreCase: true);
        if (obj.ContainsKey("selector"))
            row.Selector = obj["selector"]!.GetValue<string>();
        return row;
    }
}

public class ScraperPlugin : PluginBase
{
    public override string Name => "scraper";
    public override string PluginUrl => "/reports/scraper/";
    public override string Title => "Scraper";
    public override string Category => "Utility";
    public override string Version => "2.0.1";
    public override string Author => "WelbeTor";
    public override string Synopsis => "Access the nooks and crannies of your website that other tools can't.";
    public override string Description =>
    """
    Don't let its simplicity fool you. WelbeTor Scraper can access the nooks and crannies of your website that other tools can't. A mix of regex, XPath, and/or CSS selectors in... sweet, filtered data out. It's that simple.

    XPath and CSS queries are enabled for site-internal HTML. Regular expression queries expand the search area to include global scripts, CSS, PDF, and Office documents (DOCX, XLSX, CSV, PPTX).

    Recrawl the project to pick up updates to content. This plugin works on both complete and incomplete crawls.
    """;

    public List<ScraperQueryRow> Queries { get; set; } = new();
    public uint PerPage { get; set; } = 20;

    /// <summary>
    /// Resource types HandleSearchResult processes; a result of any other type adds no rows.
    /// </summary>
    private static readonly string[] SearchableTypes = ["style", "html", "script", "pdf", "doc", "sheet", "deck", "text"];

    /// <summary>
    /// Raised once per Process call, and only when at least one query exists, before any searching
    /// starts.
    /// </summary>
    public event Action<string>? OnProgress;

    /// <summary>
    /// Arguments must be applied before Process, because Process reads Queries as it stands.
    /// </summary>
    public override async Task<PluginResult> RunAsync(JsonObject arguments)
    {
        SetIfPresent<uint>(arguments, "project", v => ProjectId = v);
        SetIfPresent<uint>(arguments, "perpage", v => PerPage = v);
        SetListIfPresent<ScraperQueryRow>(arguments, "queries", Queries, node => ScraperQueryRow.FromJson(node.AsObject()));
        return await Process();
    }

    public async Task<PluginResult> Process()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // With no queries there is nothing to match, so both searches are skipped and only the
        // headings come back, with a total of 0.
        if (Queries.Count == 0)
        {
            return new PluginResult
            {
                Headings = ["ID", "URL", "SELECTOR", "VALUE", "CAPTURE", "TYPE"],
                NumericHeadings = ["ID"],
                Total = 0,
            };
        }

        OnProgress?.Invoke("Scraping…");
        var scraperRows = new List<ScraperRow>();

        // HTML pass
        string[] resultFields = ["type", "content"];
        string sql = "redirect: 0";

        // The callback adds to the shared scraperRows list; the work is synchronous, and awaiting
        // a completed task only fits the async delegate.
        await PaginateAll(sql, "page", external: false, norobots: false, resultFields.ToList(), async result =>
        {
            HandleSearchResult(result, result.Content, result.ResourceType, scraperRows);
            await Task.CompletedTask;
        });

        // Regex pass — only if any query is a Regex type
        if (Queries.Any(q => q.Type == ScraperQueryType.Regex))
        {
            // Picks assets by content-type header: CSS, JavaScript, application/vnd types, Word,
            // PDF, CSV and tab-separated text.
            var regexSql =
                "headers: text/css OR headers: application/css OR " +
                "headers: application/javascript OR headers: text/javascript OR " +
                "headers: application/x-javascript OR " +
                "headers: application/vnd OR headers: application/msword OR " +
                "headers: application/pdf OR headers: text/csv OR " +
                "headers: text/tab-separated-values";

            await PaginateAll(regexSql, "asset", external: true, norobots: false, resultFields.ToList(), async result =>
            {
                HandleSearchResult(result, result.Content, result.ResourceType, scraperRows);
                await Task.CompletedTask;
            });
        }

        // Orders rows by document ID; for IDs 1 and 2, 1 - 2 wraps to uint.MaxValue and casts to
        // -1, so ID 1 comes first. List.Sort is not stable, so rows from the same document may
        // change order.
        scraperRows.Sort((a, b) => (int)(a.DocumentId - b.DocumentId));

        var result2 = new PluginResult
        {
            Headings = ["ID", "URL", "SELECTOR", "VALUE", "CAPTURE", "TYPE"],
        };
        foreach (var row in scraperRows)
        {
            result2.Rows.Add(new List<string>
            {
                row.DocumentId.ToString(), row.Url, row.Selector,
                row.Value, row.Capture, row.Type,
            });
        }
        // Total counts every match, since no paging is applied to the output rows.
        result2.Total = (uint)result2.Rows.Count;
        return result2;
    }

    /// <summary>
    /// One output row per match; Capture and Type hold the enum names.
    /// </summary>
    private record ScraperRow(uint DocumentId, string Url, string Selector, string Value, string Capture, string Type);

    private void HandleSearchResult(SearchResult result, string? content, string type, List<ScraperRow> rows)
    {
        if (!SearchableTypes.Contains(type)) return;

        // HTML is parsed at most once per result and shared by all CSS and XPath queries; no parse
        // happens when none exist, when the type is not "html" or when the content is empty.
        var needsDoc = Queries.Any(q => q.Type == ScraperQueryType.Css || q.Type == ScraperQueryType.Xpath);
        HtmlDocument? doc = null;
        if (needsDoc && type == "html" && !string.IsNullOrEmpty(content))
        {
            doc = new HtmlDocument();
            doc.LoadHtml(content);
        }

        // Queries run in list order, so one result's rows are appended grouped by query.
        foreach (var query in Queries)
        {
            switch (query.Type)
            {
                case ScraperQueryType.Regex:
                    HandleRegex(result, content, query, rows);
                    break;
                case ScraperQueryType.Css:
                    HandleCss(result, content, query, doc, rows);
                    break;
                case ScraperQueryType.Xpath:
                    HandleXpath(result, content, query, doc, rows);
                    break;
            }
        }
    }

    private static void HandleRegex(SearchResult result, string? content, ScraperQueryRow query, List<ScraperRow> rows)
    {
        // Html capture maps to SelectorCaptureType.Html; every other capture value maps to Text.
        var captureType = query.Capture == ScraperCaptureType.Html
            ? SelectorCaptureType.Html
            : SelectorCaptureType.Text;

        // Runs on the raw content string, so it works for every searchable type, not just HTML.
        foreach (var match in SelectorMatcher.MatchRegex(content, query.Selector, captureType))
            rows.Add(new ScraperRow(result.Id, result.Url, query.Selector, match, query.Capture.ToString(), query.Type.ToString()));
    }

    private static void HandleCss(SearchResult result, string? content, ScraperQueryRow query, HtmlDocument? doc, List<ScraperRow> rows)
    {
        // doc is null for non-HTML results or empty content, so CSS queries add nothing for
        // assets.
        if (doc is null) return;
        var captureType = query.Capture == ScraperCaptureType.Html
            ? SelectorCaptureType.Html
            : SelectorCaptureType.Text;

        foreach (var match in SelectorMatcher.MatchCss(doc, query.Selector, captureType))
            rows.Add(new ScraperRow(result.Id, result.Url, query.Selector, match, query.Capture.ToString(), query.Type.ToString()));
    }

    private static void HandleXpath(SearchResult result, string? content, ScraperQueryRow query, HtmlDocument? doc, List<ScraperRow> rows)
    {
        // Same rule as the CSS handler: without a parsed HTML document, XPath queries add no rows.
        if (doc is null) return;
        var captureType = query.Capture == ScraperCaptureType.Html
            ? SelectorCaptureType.Html
            : SelectorCaptureType.Text;

        foreach (var match in SelectorMatcher.MatchXpath(doc, query.Selector, captureType))
            rows.Add(new ScraperRow(result.Id, result.Url, query.Selector, match, query.Capture.ToString(), query.Type.ToString()));
    }
}
