using System.Globalization;
using System.Text.Json.Nodes;
using Welbetor.Cli;
using Welbetor.Utils;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// Runs the "extra" reports — IssuesList, LinkCheck, SpellCheck, Cannibalization and Scraper — for the
/// API. One spec table drives all of them so the endpoint stays generic.
/// </summary>
public static class PluginReportRunner
{
    private sealed record ReportSpec(
        string Name, string Method, string[] Sorts, string DefaultSort, Func<PluginBase> Create);

    private static readonly ReportSpec[] specs =
    [
        new("issueslist", "GetIssuesReport", InputChoices.PluginIssuesListSort,
            "-level", static () => new IssuesListPlugin()),
        new("linkcheck", "GetLinkCheckReport", InputChoices.PluginLinkCheckSort,
            "id", static () => new LinkCheckPlugin()),
        new("spellcheck", "GetSpellCheckReport", InputChoices.PluginSpellCheckSort,
            "term", static () => new SpellCheckPlugin()),
        new("cannibalization", "GetCannibalizationReport", InputChoices.PluginCannibalizationSort,
            "-rank", static () => new CannibalizationPlugin()),
        new("scraper", "GetScraperReport", InputChoices.PluginScraperSort,
            "id", static () => new ScraperPlugin()),
    ];

    /// <summary>The report names the API serves.</summary>
    public static readonly string[] Reports = [.. specs.Select(spec => spec.Name)];

    private static ReportSpec? FindSpec(string report) =>
        specs.FirstOrDefault(spec => spec.Name == report);

    private static ReportSpec GetSpec(string report) =>
        FindSpec(report) ?? throw new ArgumentException($"Unknown report: {report}");

    /// <summary>The report's API method name (e.g. "GetLinkCheckReport").</summary>
    public static string GetMethod(string report) => GetSpec(report).Method;

    /// <summary>The report's title, as its plugin reports it.</summary>
    public static string GetTitle(string report) => GetSpec(report).Create().Title;

    /// <summary>The report's sortable columns, for rule derivation.</summary>
    public static string[] GetSortChoices(string report) => FindSpec(report)?.Sorts ?? [];

    /// <summary>
    /// The report's default sort, for rule derivation — <c>null</c> for an unknown report.
    /// </summary>
    public static string? GetDefaultSort(string report) => FindSpec(report)?.DefaultSort;

    /// <summary>
    /// Runs a report — the project's plugin output (every row; a consumer pages it)
    /// plus the normalized sort that produced it.
    /// </summary>
    public static async Task<(PluginResult Result, string Sort)> RunAsync(PluginReportRequest request)
    {
        // No sort requested: the report's default sort applies.
        string sort = string.IsNullOrWhiteSpace(request.Sort)
            ? GetDefaultSort(request.Report)
            : request.Sort.Trim().ToLowerInvariant();

        // Several cannibalization keywords run one report each, combined into one result.
        if (request.Report == "cannibalization" && request.Keywords.Count > 1)
            return await RunCannibalizationPhrases(request);

        PluginBase plugin = request.Report switch
        {
            "issueslist" => BuildIssuesList(request),
            "scraper" => BuildScraper(request),
            "spellcheck" => new SpellCheckPlugin
            {
                Language = request.Language ?? "en_US",
                IgnoreNumbers = request.IgnoreNumbers,
                IgnorePunctuation = request.IgnorePunctuation,
                AffFileContent = request.AffFileContent,
                DicFileContent = request.DicFileContent,
            },
            "cannibalization" => new CannibalizationPlugin
            {
                Keywords = request.Keywords.FirstOrDefault() ?? string.Empty,
                Language = request.Language ?? "en",
            },
            "linkcheck" => new LinkCheckPlugin { Distinct = request.Distinct },
            _ => throw new ArgumentException($"Unknown report: {request.Report}"),
        };

        // The project is set after construction because every switch branch builds its plugin
        // differently.
        plugin.ProjectId = request.ProjectId;

        PluginResult result = await plugin.RunAsync(null);

        // A plugin reports failure through its error extra, which is raised here as an exception,
        // so no partial result is returned.
        if (result.Extra.TryGetValue("error", out string? error))
            throw new InvalidOperationException(error);

        if (request.Report == "issueslist")
        {
            if (request.Keys.Count > 0)
                KeepIssueKeys(result, request.Keys);

            if (request.Distinct)
            {
                // After filtering, so only the requested keys are summarized.
                result = GroupIssues(result);

                // A sort on a column the summary lacks is dropped rather than applied.
                if (sort != null && !HasHeading(result, sort.TrimStart('-')))
                    sort = null;
            }
        }

        // Distinct summarizes the scrape: one row per distinct selection, with the
        // count of pages where it appeared; without a requested sort, most pages first.
        if (request.Report == "scraper" && request.Distinct)
        {
            result = GroupMatches(result);

            // The -urls default applies only when no sort was requested at all. An explicit sort
            // is kept even on the summary.
            if (string.IsNullOrWhiteSpace(request.Sort))
                sort = "-urls";
        }

        SortRows(result, sort);

        return (result, sort);
    }

    private static ScraperPlugin BuildScraper(PluginReportRequest request) =>
        new()
        {
            Queries = [.. SelectorMatcher.ParseSelectors(request.Selectors).Select(sq => new ScraperQueryRow
            {
                Type = sq.Type switch
                {
                    SelectorType.Xpath => ScraperQueryType.Xpath,
                    SelectorType.Css => ScraperQueryType.Css,
                    SelectorType.Regex => ScraperQueryType.Regex,
                    _ => ScraperQueryType.Xpath,
                },
                Capture = sq.Capture == SelectorCaptureType.Html
                    ? ScraperCaptureType.Html
                    : ScraperCaptureType.Text,
                Selector = sq.Selector,
            }),],
        };

    private static IssuesListPlugin BuildIssuesList(PluginReportRequest request)
    {
        IssuesListPlugin plugin = new();

        if (request.Categories.Count > 0)
            plugin.Categories = [.. request.Categories.Select(IssuesListPlugin.ParseCategory)];

        if (request.Levels.Count > 0)
            plugin.Levels = [.. request.Levels.Select(IssuesListPlugin.ParseLevel)];

        return plugin;
    }

    /// <summary>
    /// Runs one cannibalization report per keyword of <paramref name="request"/> and
    /// combines their rows and totals into a single result.
    /// </summary>
    static async Task<(PluginResult Result, string Sort)> RunCannibalizationPhrases(PluginReportRequest request)
    {
        // Totals are summed across keywords as uint. Each keyword's own Total is added, whatever
        // its row count.
        uint totalSum = 0;
        bool headingsSet = false;
        List<string> allHeadings = [];
        HashSet<string> allNumericHeadings = new(StringComparer.OrdinalIgnoreCase);
        List<List<string>> allRows = [];

        foreach (string keyword in request.Keywords)
        {
            var plugin = new CannibalizationPlugin
            {
                ProjectId = request.ProjectId,
                Keywords = keyword,
                Language = request.Language ?? "en",
            };

            PluginResult result = await plugin.Process();
            totalSum += result.Total;

            // Headings and numeric headings come from the first keyword's result only. Later
            // results are assumed to share its column layout, and only their rows are appended.
            if (!headingsSet)
            {
                allHeadings.AddRange(result.Headings);
                allNumericHeadings.UnionWith(result.NumericHeadings);
                headingsSet = true;
            }

            // Each row is copied, so the combined result doesn't share row lists with the
            // per-keyword results.
            allRows.AddRange(result.Rows.Select(row => new List<string>(row)));
        }

        var combinedResult = new PluginResult
        {
            Headings = allHeadings,
            NumericHeadings = allNumericHeadings,
            Rows = allRows,
            Total = totalSum,
        };

        string sort;
        if (string.IsNullOrWhiteSpace(request.Sort))
        {
            // The default groups rows by keyword, then by descending rank within each keyword.
            SortRowsCompound(combinedResult, "keywords", "-rank");
            sort = "keywords|-rank";
        }
        else
        {
            sort = request.Sort.Trim().ToLowerInvariant();
            SortRows(combinedResult, sort);
        }

        return (combinedResult, sort);
    }

    /// <summary>Whether a report's plugin result carries a column (e.g. KEY in IssuesList).</summary>
    private static bool HasHeading(PluginResult result, string heading) =>
        result.Headings.Any(candidate => string.Equals(candidate, heading, StringComparison.OrdinalIgnoreCase));

    /// <summary>Keeps only rows whose KEY column is among the requested keys.</summary>
    internal static void KeepIssueKeys(PluginResult result, List<string> keys)
    {
        int keyColumn = result.Headings.IndexOf("KEY");
        // Without a KEY column the filter leaves every row in place.
        if (keyColumn < 0)
            return;

        HashSet<string> wanted = new(keys, StringComparer.OrdinalIgnoreCase);
        // Rows too short to hold a KEY cell are dropped along with rows whose key wasn't
        // requested. Total is then reset to the kept count.
        result.Rows.RemoveAll(row => keyColumn >= row.Count || !wanted.Contains(row[keyColumn]));
        result.Total = (uint)result.Rows.Count;
    }

    /// <summary>
    /// Groups IssuesList rows by issue key: one row per issue with the count of URLs it was
    /// found on, the first occurrence's fields, and the catalog's description and fix.
    /// </summary>
    internal static PluginResult GroupIssues(PluginResult issues)
    {
        int idx = issues.Headings.IndexOf("ID");
        int lvl = issues.Headings.IndexOf("LEVEL");
        int iss = issues.Headings.IndexOf("ISSUE");
        int url = issues.Headings.IndexOf("URL");
        int key = issues.Headings.IndexOf("KEY");
        int cat = issues.Headings.IndexOf("CATEGORY");

        Dictionary<string, IssueDefinition> catalog = IssuesListCatalog.All
            .ToDictionary(issue => issue.Key, StringComparer.Ordinal);

        Dictionary<string, (List<string> First, int Count)> groups = new(StringComparer.Ordinal);
        List<string> order = [];
        foreach (List<string> row in issues.Rows)
        {
            // Rows are grouped by exact key; KeepIssueKeys matches keys case-insensitively, but
            // this grouping is case-sensitive. The first row of each key supplies ID, level,
            // issue, URL and category. Order keeps first-seen order, so the summary follows the
            // incoming row order.
            string itemKey = row[key];
            if (groups.TryGetValue(itemKey, out var group))
                groups[itemKey] = (group.First, group.Count + 1);
            else
            {
                groups[itemKey] = (row, 1);
                order.Add(itemKey);
            }
        }

        var summary = new PluginResult
        {
            Headings = ["ID", "LEVEL", "ISSUE", "URLS", "DESCRIPTION", "FIX", "URL", "KEY", "CATEGORY"],
            NumericHeadings = ["ID", "URLS"],
            RankedHeadings = issues.RankedHeadings,
            Total = (uint)order.Count,
            Rows = [.. order.Select(itemKey =>
            {
                (List<string> First, int Count) = groups[itemKey];
                // A key missing from the catalog still gets a row, with empty DESCRIPTION and FIX.
                catalog.TryGetValue(itemKey, out var definition);
                return new List<string> { First[idx], First[lvl], First[iss],
                    Count.ToString(CultureInfo.InvariantCulture), definition?.Description ?? string.Empty,
                    definition?.Fix ?? string.Empty, First[url], itemKey, First[cat] };
            })],
        };

        return summary;
    }

    /// <summary>
    /// Groups Scraper rows by selector, type, capture and value: one row per distinct
    /// selection, with URLS counting the distinct pages it was found on.
    /// </summary>
    internal static PluginResult GroupMatches(PluginResult matches)
    {
        int idx = matches.Headings.IndexOf("ID");
        int url = matches.Headings.IndexOf("URL");
        int sel = matches.Headings.IndexOf("SELECTOR");
        int val = matches.Headings.IndexOf("VALUE");
        int cap = matches.Headings.IndexOf("CAPTURE");
        int typ = matches.Headings.IndexOf("TYPE");

        Dictionary<(string Selector, string Type, string Capture, string Value), (List<string> First, HashSet<string> Urls)> groups = [];
        List<(string Selector, string Type, string Capture, string Value)> order = [];
        foreach (List<string> row in matches.Rows)
        {
            // Two rows fall into the same group only when selector, type, capture and value all
            // match exactly.
            var key = (row[sel], row[typ], row[cap], row[val]);
            if (!groups.TryGetValue(key, out var group))
            {
                group = (row, new HashSet<string>(StringComparer.Ordinal));
                groups[key] = group;
                order.Add(key);
            }
            // URLS counts distinct URLs, not rows. The same value found twice on one page counts
            // once; found on pages A, A and B, it counts 2.
            group.Urls.Add(row[url]);
        }

        var summary = new PluginResult
        {
            Headings = ["ID", "URLS", "URL", "SELECTOR", "VALUE", "CAPTURE", "TYPE"],
            NumericHeadings = ["ID", "URLS"],
            Total = (uint)order.Count,
            Rows = [.. order.Select(key =>
            {
                (List<string> First, HashSet<string> Urls) = groups[key];
                return new List<string> { First[idx], Urls.Count.ToString(CultureInfo.InvariantCulture),
                    First[url], key.Selector, First[val], First[cap], key.Type };
            })],
        };

        return summary;
    }

    /// <summary>
    /// Sorts in place, mirroring the GUI reports' column header sorting: a field prefixed
    /// with "-" sorts descending, otherwise ascending; ID and numeric columns sort numerically,
    /// everything else alphabetically, case-insensitively.
    /// </summary>
    public static void SortRows(PluginResult result, string? sort)
    {
        if (string.IsNullOrWhiteSpace(sort))
            return;

        SortRowsCompound(result, sort);
    }

    private static void SortRowsCompound(PluginResult result, params string[] sorts)
    {
        if (sorts.Length == 0)
            return;

        int count = sorts.Length;
        (int Index, bool Numeric, bool NilIsNegativeInfinity, string[]? Rank, bool IsDescending)[] sortKeys
            = new (int Index, bool Numeric, bool NilIsNegativeInfinity, string[]? Rank, bool IsDescending)[count];
        // Unknown fields are skipped, so valid counts the usable keys and sortKeys only fills its
        // first valid slots. When no field matches, the rows keep their order.
        int valid = 0;
        foreach (string sortStr in sorts)
        {
            bool IsDescending = sortStr.StartsWith('-');
            string field = IsDescending ? sortStr[1..] : sortStr;
            // Fields match headings case-insensitively, so "-Rank" and "-rank" sort the same
            // column.
            int index = result.Headings.FindIndex(h => string.Equals(h, field, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                bool Numeric = IsIdHeading(field)
                    || result.NumericHeadings.Any(h => string.Equals(h, field, StringComparison.OrdinalIgnoreCase));

                result.RankedHeadings.TryGetValue(field, out string[]? rank);

                bool nilIsNegativeInfinity = false;
                // A plain column whose non-blank cells are all finite numbers is sorted
                // numerically, with its blanks treated as -infinity. This applies only when the
                // column isn't declared numeric and has no rank.
                if (!Numeric && rank == null && IsNumbersOrBlanks(result.Rows, index))
                {
                    Numeric = true;
                    nilIsNegativeInfinity = true;
                }

                sortKeys[valid++] = (index, Numeric, nilIsNegativeInfinity, rank, IsDescending);
            }
        }

        if (valid == 0)
            return;

        int rowCount = result.Rows.Count;
        // Per-cell keys are laid out row-major with stride valid. Row i, key k lives at i * valid
        // + k; with 3 rows and 2 keys, row 2's second key is at index 5.
        double[] numKeys = new double[rowCount * valid];
        bool[] hasNum = new bool[rowCount * valid];
        string[] strKeys = new string[rowCount * valid];

        for (int i = 0; i < rowCount; i++)
        {
            var row = result.Rows[i];
            for (int k = 0; k < valid; k++)
            {
                var (index, numeric, nilIsNegativeInfinity, rank, _) = sortKeys[k];
                // A row shorter than the column sorts as an empty cell.
                string val = index < row.Count ? row[index] : string.Empty;
                strKeys[i * valid + k] = val;

                if (nilIsNegativeInfinity && val.Length == 0)
                {
                    numKeys[i * valid + k] = double.NegativeInfinity;
                    hasNum[i * valid + k] = true;
                }
                else if (rank is not null)
                {
                    int rankIndex = Array.FindIndex(rank, r => string.Equals(r, val, StringComparison.OrdinalIgnoreCase));
                    // Ranked columns sort by position in the rank list, matched
                    // case-insensitively. A value missing from the list gets rank.Length, so it
                    // sorts after every listed value; with ranks [a, b, c], an unknown value
                    // scores 3.
                    numKeys[i * valid + k] = rankIndex < 0 ? rank.Length : rankIndex;
                    hasNum[i * valid + k] = true;
                }
                else if (numeric && double.TryParse(val, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double number))
                {
                    numKeys[i * valid + k] = number;
                    hasNum[i * valid + k] = true;
                }
            }
        }

        int[] sortOrder = new int[rowCount];
        for (int i = 0; i < rowCount; i++)
        {
            sortOrder[i] = i;
        }

        // Rows are sorted through an index array, and ties fall back to the original row position,
        // so equal keys keep their earlier order. With k keys the loop stops at the first key that
        // differs.
        Array.Sort(sortOrder, (a, b) =>
        {
            for (int k = 0; k < valid; k++)
            {
                int c;
                // The numeric path applies only when both cells have a numeric key. A parsed value
                // against unparsed text falls back to a case-insensitive ordinal text comparison
                // for that key.
                if (hasNum[a * valid + k] && hasNum[b * valid + k])
                    c = numKeys[a * valid + k].CompareTo(numKeys[b * valid + k]);
                else
                    c = string.Compare(strKeys[a * valid + k], strKeys[b * valid + k], StringComparison.OrdinalIgnoreCase);

                if (c != 0)
                    return sortKeys[k].IsDescending ? -c : c;
            }
            return a.CompareTo(b);
        });

        List<List<string>> newRows = new(rowCount);
        for (int i = 0; i < rowCount; i++)
        {
            newRows.Add(result.Rows[sortOrder[i]]);
        }

        result.Rows.Clear();
        result.Rows.AddRange(newRows);
    }

    /// <summary>
    /// True when every non-blank cell of the column parses as a finite number and at least
    /// one does — the blanks then count as -infinity in numeric sorting.
    /// </summary>
    private static bool IsNumbersOrBlanks(List<List<string>> rows, int colIndex)
    {
        bool anyNumber = false;
        foreach (var row in rows)
        {
            string val = colIndex < row.Count ? row[colIndex] : string.Empty;
            if (val.Length != 0)
            {
                if (!double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ||
                    !double.IsFinite(n))
                    return false;
                anyNumber = true;
            }
        }
        return anyNumber;
    }

    /// <summary>
    /// ID headings, and those ending in "_ID" (e.g. PARENT_ID), count as ID columns.
    /// </summary>
    public static bool IsIdHeading(string heading) =>
        heading.Equals("ID", StringComparison.OrdinalIgnoreCase) ||
        heading.EndsWith("_ID", StringComparison.OrdinalIgnoreCase);

    /// <summary>Renders one page of a report result: the common envelope, a RESULTS array
    /// whose RESULT numbers items from offset + 1, and a RESULTS object with total, offset,
    /// count and, where given, perpage.</summary>
    public static JsonObject Wrap(Api api, PluginResult result, string method, JsonObject requestArgs,
        uint offset, uint? perPage)
    {
        JsonObject request = Api.WrappedRequest(method, requestArgs);

        List<List<string>> pageRows = SliceRows(result.Rows, offset, perPage);

        JsonArray resultsArray = [];
        for (int index = 0; index < pageRows.Count; index++)
        {
            List<string> row = pageRows[index];
            // Each entry's result field is its 1-based position in the whole report, not in the
            // page. Offset 20 gives the first entry result 21.
            JsonObject entry = new() { ["result"] = (int)(offset + (uint)index + 1) };

            // Cells beyond the headings, and headings beyond the row, are skipped, so a short row
            // simply omits those fields.
            for (int h = 0; h < result.Headings.Count && h < row.Count; h++)
                AddFieldToObject(entry, result.Headings[h], row[h],
                    result.NumericHeadings, result.BooleanHeadings, result.NullableStringHeadings);

            resultsArray.Add(entry);
        }

        JsonObject results = new()
        {
            ["total"] = result.Total,
            ["offset"] = offset,
            ["count"] = pageRows.Count,
        };
        if (perPage.HasValue)
            results["perpage"] = perPage.Value;

        JsonObject value = new() { ["results"] = results };

        return api.WrapResult(request, value, "results", resultsArray);
    }

    /// <summary>
    /// Pagination helper. Pages beyond the end of the report compute to an empty subset,
    /// without error.
    /// </summary>
    public static List<List<string>> SliceRows(List<List<string>> rows, uint offset, uint? perPage)
    {
        // Offset is clamped to the row count, so a page past the end yields an empty list. With 10
        // rows, offset 15 and perpage 5, start is 10 and take is 0. Offsets above int.MaxValue are
        // reduced by the clamp before the cast.
        int startIndex = (int)Math.Min(offset, (uint)rows.Count);
        int remainingCount = rows.Count - startIndex;
        // Without perpage, the page runs to the end of the rows.
        int takeCount = perPage.HasValue ? (int)Math.Min(perPage.Value, (uint)remainingCount) : remainingCount;

        return rows.GetRange(startIndex, takeCount);
    }

    /// <summary>One report cell typed by its column's declared category: 
    /// numeric, nullable-string and ID headings as numbers, or nulls once empty,
    /// boolean headings as true/false, everything else as the literal text.</summary>
    private static void AddFieldToObject(JsonObject obj, string heading, string raw,
        ICollection<string> numericHeadings, ICollection<string> booleanHeadings,
        ICollection<string> nullableStringHeadings)
    {
        // Field names are the headings in lower case, using the current culture's casing rules.
        string key = heading.ToLower();

        if (numericHeadings.Contains(heading) || nullableStringHeadings.Contains(heading)
            || IsIdHeading(heading))
        {
            if (string.IsNullOrEmpty(raw))
            {
                obj[key] = null;
                return;
            }

            // Whole numbers become long; other numeric text becomes double. Text that parses as
            // neither is emitted unchanged as a string even in a numeric column.
            if (long.TryParse(raw, out long n))
                obj[key] = n;
            else if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                obj[key] = d;
            else
                obj[key] = raw;
        }
        else if (booleanHeadings.Contains(heading))
        {
            // Only the exact text "1" is true; anything else, including "true", is false.
            obj[key] = raw == "1";
        }
        else
        {
            obj[key] = raw;
        }
    }
}
