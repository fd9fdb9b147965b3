/*
 * Runs the api verb: it checks the method, the output format and the project, then builds a JSON
 * answer and a table of headings and rows from one of two sources. GetProjects, GetCrawls and
 * GetResources query Api directly, and Table flattens the answer's results array. The other
 * methods run a report or the exporter over every row, then Wrap and SliceRows cut that full
 * result to the requested window. The answer is written as JSON or CSV to the console or to
 * --output, except that a warc archive always goes to the --output file. Choices, Ids and Split
 * turn raw option strings into lists, and bad input ends the run.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Welbetor.ViewModels.PluginViewModels;

namespace Welbetor.Cli.Actions;

/// <summary>
/// The api verb: one method of <see cref="Api"/>, one report of <see cref="PluginReportRunner"/>
/// or the exporter, answered as JSON (the default), CSV or, for the exporter, a WARC archive, on
/// stdout or in the --output file.
/// </summary>
internal static class ApiAction
{
    /// <summary>
    /// The options each method reads; api -m &lt;method&gt; -h lists these, in the api verb's order.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, Flag[]> MethodFlags = new Dictionary<string, Flag[]>
    {
        ["GetProjects"] = [Flags.Method, Flags.Ids, Flags.Fields, Flags.ApiFormat, Flags.Output],
        ["GetCrawls"] = [Flags.Method, Flags.Project, Flags.Fields, Flags.Complete, Flags.Sort, Flags.Offset, Flags.PerPage, Flags.ApiFormat, Flags.Output],
        ["GetResources"] = [Flags.Method, Flags.Project, Flags.Fields, Flags.Query, Flags.Collection, Flags.External, Flags.NoRobots, Flags.Extras, Flags.Selectors, Flags.Sort, Flags.Offset, Flags.PerPage, Flags.ApiFormat, Flags.Output],
        ["GetLinkCheckReport"] = [Flags.Method, Flags.Project, Flags.Distinct, Flags.Sort, Flags.Offset, Flags.PerPage, Flags.ApiFormat, Flags.Output],
        ["GetExporterReport"] = [Flags.Method, Flags.Project, Flags.Fields, Flags.Query, Flags.Collection, Flags.External, Flags.NoRobots, Flags.Offset, Flags.PerPage, Flags.WarcType, Flags.ApiFormat, Flags.Output],
        ["GetScraperReport"] = [Flags.Method, Flags.Project, Flags.Selectors, Flags.Distinct, Flags.Sort, Flags.Offset, Flags.PerPage, Flags.ApiFormat, Flags.Output],
        ["GetSpellCheckReport"] = [Flags.Method, Flags.Project, Flags.Language, Flags.IgnoreNumbers, Flags.IgnorePunctuation, Flags.AffFile, Flags.DicFile, Flags.Sort, Flags.Offset, Flags.PerPage, Flags.ApiFormat, Flags.Output],
        ["GetCannibalizationReport"] = [Flags.Method, Flags.Project, Flags.Keywords, Flags.Language, Flags.Sort, Flags.Offset, Flags.PerPage, Flags.ApiFormat, Flags.Output],
        ["GetIssuesReport"] = [Flags.Method, Flags.Project, Flags.Categories, Flags.Levels, Flags.Distinct, Flags.Sort, Flags.Offset, Flags.PerPage, Flags.ApiFormat, Flags.Output],
    };

    /// <summary>
    /// Exit codes: 1 bad input, 2 unknown project, 5 the method failed.
    /// </summary>
    public static async Task<int> RunAsync(ApiVerb verb)
    {
        // The Api instance is built before any checks, because the project-not-found error below
        // uses it to list every project.
        Api api = new();

        // The keys of MethodFlags are the methods this action accepts.
        if (!MethodFlags.ContainsKey(verb.Method))
        {
            ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"Unknown method: {verb.Method}. Valid methods: {ChoiceFormatting.Join(InputChoices.ApiMethod, ", ")}");
        }

        // With no -f the format is json; with several pipe-separated values all are validated but
        // only the first is used, so "csv|json" gives csv.
        string format = Choices(Flags.ApiFormat, verb.Format, InputChoices.ApiFormat).FirstOrDefault() ?? "json";
        // A warc archive comes only from the exporter and is only ever written to a file, so both
        // conditions are checked before any work starts.
        if (format == "warc" && verb.Method != "GetExporterReport")
        {
            ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"-f warc is GetExporterReport's, not {verb.Method}'s.");
        }
        if (format == "warc" && string.IsNullOrWhiteSpace(verb.Output))
        {
            ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, "-f warc needs --output, the file to write the archive to.");
        }

        // Every method but GetProjects works on one project.
        Project? project = null;
        if (verb.Method != "GetProjects")
        {
            if (string.IsNullOrWhiteSpace(verb.Project))
            {
                ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"Missing --project for {verb.Method}.");
            }
            // A null result means nothing matched --project; the error then shows the table of all
            // projects.
            project = await ProjectResolver.ResolveAsync(verb.Project);
            if (project is null)
            {
                ConsoleUtils.ExitWithHelp(ExitCodes.ProjectNotFound, $"Error: Project not found: {verb.Project}", await ConsoleUtils.ProjectsTableBuildAll(api));
            }
        }

        try
        {
            JsonObject answer;
            List<string> headings;
            List<List<string>> rows;

            // These three answers come straight from Api; GetCrawls and GetResources hand their
            // offset and per-page to the Api call itself.
            if (verb.Method is "GetProjects" or "GetCrawls" or "GetResources")
            {
                answer = verb.Method switch
                {
                    "GetProjects" => await api.GetProjects(Ids(verb.Ids), Choices(Flags.Fields, verb.Fields, InputChoices.ApiProjectsFields)),
                    "GetCrawls" => await GetCrawls(api, verb, project!),
                    _ => await GetResources(api, verb, project!),
                };
                (headings, rows) = Table(answer);
            }
            else
            {
                (PluginResult result, JsonObject arguments) = verb.Method == "GetExporterReport"
                    ? await RunExporter(verb, project!, format)
                    : await RunReport(verb, project!);

                // The archive is written before Wrap and SliceRows, so --offset and --perpage
                // don't limit it.
                if (format == "warc")
                {
                    // The exporter leaves the archive out when no stored resource has its headers.
                    if (!result.Extra.TryGetValue("warc", out string? warc))
                    {
                        ConsoleUtils.ExitWithHelp(ExitCodes.ApiError, $"Error: Nothing to archive in {project!.Name}: no stored resource has its headers.");
                    }
                    // Output is non-empty here because of the warc check near the top.
                    await File.WriteAllTextAsync(verb.Output!, warc);
                    ConsoleUtils.FinalizeActionRun();
                    return ExitCodes.Success;
                }

                // Reports return every row, so paging happens here: the same offset and per-page
                // go to Wrap for the JSON envelope and to SliceRows for the CSV rows, keeping both
                // formats on the same window.
                uint offset = verb.Offset ?? 0;
                answer = PluginReportRunner.Wrap(api, result, verb.Method, arguments, offset, verb.PerPage);
                headings = result.Headings;
                rows = PluginReportRunner.SliceRows(result.Rows, offset, verb.PerPage);
            }

            // CSV for a file goes through Export, whose returned file path is moved onto --output,
            // replacing any file already there.
            if (format == "csv" && verb.Output is not null)
            {
                File.Move(new Export().GenerateFromJson(new ExportedReport("csv", headings, rows)), verb.Output, overwrite: true);
            }
            else if (format == "csv")
            {
                // CSV on the console is written cell by cell by WriteCsv, with colors.
                WriteCsv(headings, rows, Console.Out);
            }
            else if (verb.Output is not null)
            {
                // JSON in a file uses the same pretty options as JSON on the console.
                await File.WriteAllTextAsync(verb.Output, answer.ToJsonString(ConsoleUtils.PrettyJsonOptions));
            }
            else
            {
                ConsoleUtils.WriteJsonPretty(answer);
            }
        }
        catch (CliExitException)
        {
            // Without this rethrow, the general catch below would turn a parse or
            // project-not-found exit into exit code 5.
            throw;                // already an exit; don't rewrap
        }
        catch (Exception ex)
        {
            // A method's own refusal (too many fields, a report that needs a completed crawl)
            // or a file that can't be written.
            ConsoleUtils.ExitWithHelp(ExitCodes.ApiError, "Error: " + ex.Message);
        }

        // Reached after the JSON and CSV branches; the warc branch finalizes and returns on its
        // own.
        ConsoleUtils.FinalizeActionRun();
        return ExitCodes.Success;
    }

    /// <summary>
    /// Only the first --complete and --sort values are used; the sort defaults to -created, and the
    /// helper splits it into a field and a direction.
    /// </summary>
    private static async Task<JsonObject> GetCrawls(Api api, ApiVerb verb, Project project)
    {
        // --complete true keeps the finished crawls, false the unfinished ones, none both.
        CrawlCompleteStatus complete = Choices(Flags.Complete, verb.Complete, InputChoices.CrawlerBoolean).FirstOrDefault() switch
        {
            "true" => CrawlCompleteStatus.Complete,
            "false" => CrawlCompleteStatus.Incomplete,
            _ => CrawlCompleteStatus.Any,
        };
        (CrawlSortField sortField, CrawlSortDirection direction) = CrawlSortHelper.GetSortableSplitProperties(
            Choices(Flags.Sort, verb.Sort, InputChoices.ApiCrawlsSort).FirstOrDefault() ?? "-created");

        // Offset defaults to 0 and per-page to 100 when not given.
        return await api.GetCrawls(string.Empty, project.Id, complete, Choices(Flags.Fields, verb.Fields, InputChoices.ApiCrawlsFields),
            verb.Offset ?? 0, verb.PerPage ?? 100, sortField, direction);
    }

    /// <summary>
    /// Unlike the exporter, resources sort by id by default and take the "any" collection when
    /// --collection is absent.
    /// </summary>
    private static async Task<JsonObject> GetResources(Api api, ApiVerb verb, Project project)
    {
        (ResourceSortField sortField, ResourceSortDirection direction) = SearchSortHelper.GetSortableSplitProperties(
            Choices(Flags.Sort, verb.Sort, InputChoices.ApiResourcesSort).FirstOrDefault() ?? "id");
        List<string> extras = Choices(Flags.Extras, verb.Extras, InputChoices.ApiResourcesExtras);
        // Selectors split on newlines only, so a single selector may itself contain pipes or
        // colons.
        List<string> selectors = Split(verb.Selectors, '\n');

        // Empty extras and selector lists are passed as null rather than as empty lists.
        return await api.GetResources(string.Empty, project.Id, verb.Query ?? string.Empty,
            Choices(Flags.Collection, verb.Collection, InputChoices.ApiResourcesCollection).FirstOrDefault() ?? "any",
            verb.External, verb.NoRobots, Choices(Flags.Fields, verb.Fields, InputChoices.ApiResourcesFields),
            verb.Offset ?? 0, verb.PerPage ?? 100, sortField, direction,
            extras.Count > 0 ? extras : null, selectors.Count > 0 ? selectors : null);
    }

    /// <summary>
    /// The report of the method, every row of it, and the arguments its answer echoes.
    /// </summary>
    private static async Task<(PluginResult Result, JsonObject Arguments)> RunReport(ApiVerb verb, Project project)
    {
        // First throws when no report maps to the method; that happens inside the try, so it ends
        // as exit code 5.
        string report = PluginReportRunner.Reports.First(each => PluginReportRunner.GetMethod(each) == verb.Method);
        // The is-pattern binds before &&, so --distinct counts only for the issues list, the link
        // check and the scraper, and is ignored for other reports.
        bool distinct = report is "issueslist" or "linkcheck" or "scraper" && verb.Distinct;

        // The grouped rows of the issues list and the scraper also sort by urls.
        string[] sorts = distinct && report is "issueslist" or "scraper"
            ? [.. PluginReportRunner.GetSortChoices(report), "urls", "-urls"]
            : PluginReportRunner.GetSortChoices(report);

        // Only spellcheck's language is checked against the list; cannibalization receives
        // --language exactly as typed.
        string? language = verb.Language;
        if (report == "spellcheck" && language != null)
        {
            // Dashes become underscores and case is ignored, so "en-gb" matches a listed "en_GB"
            // and is stored in the listed spelling.
            language = InputChoices.PluginSpellCheckLanguage.FirstOrDefault(choice => choice.Equals(language.Replace('-', '_'), StringComparison.OrdinalIgnoreCase));
            if (language == null)
            {
                ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"Invalid {Flags.Language.Name}: {verb.Language}. Valid values: {ChoiceFormatting.Join(InputChoices.PluginSpellCheckLanguage, ", ")}");
            }
        }

        // Each report-specific field is filled only for its own report, so options meant for other
        // reports are ignored rather than rejected; the .aff and .dic files are read only for
        // spellcheck.
        PluginReportRequest request = new()
        {
            Report = report,
            ProjectId = project.Id,
            Sort = Choices(Flags.Sort, verb.Sort, sorts).FirstOrDefault(),
            Offset = verb.Offset ?? 0,
            PerPage = verb.PerPage,
            Distinct = distinct,
            Categories = report == "issueslist" ? Choices(Flags.Categories, verb.Categories, InputChoices.PluginIssuesListCategory) : [],
            Levels = report == "issueslist" ? Choices(Flags.Levels, verb.Levels, InputChoices.PluginIssuesListLevel) : [],
            Language = report is "spellcheck" or "cannibalization" ? language : null,
            IgnoreNumbers = report == "spellcheck" && verb.IgnoreNumbers,
            IgnorePunctuation = report == "spellcheck" && verb.IgnorePunctuation,
            AffFileContent = report == "spellcheck" ? await ReadFile(Flags.AffFile, verb.AffFile) : null,
            DicFileContent = report == "spellcheck" ? await ReadFile(Flags.DicFile, verb.DicFile) : null,
            Keywords = report == "cannibalization" ? Split(verb.Keywords, '|', '\n') : [],
            Selectors = report == "scraper" ? Split(verb.Selectors, '\n') : [],
        };

        // These checks use the split lists, so a value made only of separators or spaces, such as
        // "| |", counts as missing.
        if (report == "cannibalization" && request.Keywords.Count == 0)
        {
            ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"{verb.Method} needs {Flags.Keywords.Name}, the phrases to check, one per line.");
        }
        if (report == "scraper" && request.Selectors.Count == 0)
        {
            ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"{verb.Method} needs {Flags.Selectors.Name}, as type:result:selector or type:selector.");
        }

        (PluginResult result, string sort) = await PluginReportRunner.RunAsync(request);

        // The echoed arguments leave out options at their defaults; the sort comes from the
        // runner's answer, not from the request.
        JsonObject arguments = new() { ["project"] = project.Id, ["offset"] = request.Offset };
        if (request.PerPage.HasValue) arguments["perpage"] = request.PerPage.Value;
        if (sort != null) arguments["sort"] = sort;
        if (request.Distinct) arguments["distinct"] = true;
        if (request.Categories.Count > 0) arguments["categories"] = string.Join('|', request.Categories);
        if (request.Levels.Count > 0) arguments["levels"] = string.Join('|', request.Levels);
        if (request.Language != null) arguments["language"] = request.Language;
        if (request.IgnoreNumbers) arguments["ignore-numbers"] = true;
        if (request.IgnorePunctuation) arguments["ignore-punctuation"] = true;
        if (request.Keywords.Count > 0) arguments["keywords"] = string.Join('\n', request.Keywords);
        if (request.Selectors.Count > 0) arguments["selectors"] = string.Join('\n', request.Selectors);
        return (result, arguments);
    }

    /// <summary>
    /// The exporter's rows for JSON and CSV, or its archive for WARC: the stored HTML, or the page
    /// as markdown with --warc-type markdown.
    /// </summary>
    private static async Task<(PluginResult Result, JsonObject Arguments)> RunExporter(ApiVerb verb, Project project, string format)
    {
        // Target example: -f warc with --warc-type markdown gives "text", -f warc alone gives
        // "html", and -f csv or json passes the format through unchanged.
        string warcType = Choices(Flags.WarcType, verb.WarcType, InputChoices.ApiWarcType).FirstOrDefault() ?? "html";
        ExporterPlugin exporter = new()
        {
            ProjectId = project.Id,
            Target = format == "warc" ? warcType == "markdown" ? "text" : "html" : format,
            Query = verb.Query ?? string.Empty,
            Collection = Choices(Flags.Collection, verb.Collection, InputChoices.ApiResourcesCollection).FirstOrDefault() ?? "page",
            Fields = Split(verb.Fields, '|'),
            External = verb.External,
            NoRobots = verb.NoRobots,
        };

        // The exporter gets no offset or per-page, so it processes every matching resource; paging
        // happens afterwards in RunAsync.
        PluginResult result = await exporter.Process();

        // The collection, query and fields are echoed as the exporter holds them, so the "page"
        // default appears even when --collection was not given.
        JsonObject arguments = new()
        {
            ["project"] = project.Id,
            ["offset"] = verb.Offset ?? 0,
            ["collection"] = exporter.Collection,
        };
        if (verb.PerPage.HasValue) arguments["perpage"] = verb.PerPage.Value;
        if (exporter.Query.Length > 0) arguments["query"] = exporter.Query;
        if (exporter.Fields.Count > 0) arguments["fields"] = string.Join('|', exporter.Fields);
        if (exporter.External) arguments["external"] = true;
        if (exporter.NoRobots) arguments["norobots"] = true;
        return (result, arguments);
    }

    /// <summary>
    /// The pipe-separated values of a choice option, each in its listed spelling; a value that
    /// isn't listed ends the run with the valid ones.
    /// </summary>
    private static List<string> Choices(Flag flag, string? given, string[] choices)
    {
        // A null or blank input gives an empty list, so callers' FirstOrDefault returns null and
        // they fall back to their defaults.
        List<string> chosen = [];
        foreach (string value in Split(given, '|'))
        {
            // Matching ignores case but returns the listed spelling, so "CSV" becomes "csv" before
            // any comparison in RunAsync.
            string? choice = choices.FirstOrDefault(each => each.Equals(value, StringComparison.OrdinalIgnoreCase));
            if (choice is null)
            {
                ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"Invalid {flag.Name}: {value}. Valid values: {ChoiceFormatting.Join(choices, ", ")}");
            }
            chosen.Add(choice);
        }
        return chosen;
    }

    /// <summary>
    /// Each pipe-separated value must parse as uint: "12|abc" stops at abc, and a negative or too
    /// large number also ends the run.
    /// </summary>
    private static List<uint> Ids(string? given)
    {
        List<uint> ids = [];
        foreach (string value in Split(given, '|'))
        {
            if (!uint.TryParse(value, out uint id))
            {
                ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"Invalid {Flags.Ids.Name}: {value} is not a project id.");
            }
            ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Entries are trimmed and blanks dropped: " a | |b " gives ["a", "b"], and null gives an empty
    /// list.
    /// </summary>
    private static List<string> Split(string? given, params char[] separators)
        => [.. (given ?? string.Empty).Split(separators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)];

    /// <summary>
    /// A null path gives null content, so spellcheck runs without its own dictionary files.
    /// </summary>
    private static async Task<string?> ReadFile(Flag flag, string? path)
    {
        if (path is null)
        {
            return null;
        }
        try
        {
            return await File.ReadAllTextAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only read failures (IO and access errors) become a parse error; any other exception
            // reaches RunAsync's catch.
            ConsoleUtils.ExitWithHelp(ExitCodes.ParseError, $"Could not read {flag.Name} '{path}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The results of a GetProjects, GetCrawls or GetResources answer as a table: a column per
    /// field in the order the fields first appear, a list's items joined with ", ".
    /// </summary>
    private static (List<string> Headings, List<List<string>> Rows) Table(JsonObject answer)
    {
        // A missing or non-array results field gives an empty table, and entries that aren't
        // objects are skipped.
        List<JsonObject> results = [.. (answer["results"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()];
        // Headings are the union of all keys in first-seen order: results {a, b} and {b, c} give
        // a, b, c.
        List<string> headings = [.. results.SelectMany(result => result.Select(field => field.Key)).Distinct()];
        // A field missing from a result gives an empty cell, so every row has one cell per
        // heading.
        List<List<string>> rows = [.. results.Select(result => headings.Select(heading => Cell(result[heading])).ToList())];
        return (headings, rows);
    }

    /// <summary>
    /// Arrays join recursively, so [1, [2, 3]] becomes "1, 2, 3"; string values appear without JSON
    /// quotes, and objects as JSON text.
    /// </summary>
    private static string Cell(JsonNode? node) => node switch
    {
        null => string.Empty,
        JsonArray list => string.Join(", ", list.Select(Cell)),
        JsonValue value => value.ToString(),
        _ => node.ToJsonString(),
    };

    /// <summary>
    /// CSV on the console, quoted as the exports quote it: a cell holding a quote or a comma is
    /// wrapped in quotes, its own quotes doubled. Ids, numbers and text take their colors.
    /// </summary>
    private static void WriteCsv(List<string> headings, List<List<string>> rows, TextWriter writer)
    {
        // Headings are written as given; only the row cells below are quoted.
        for (int i = 0; i < headings.Count; i++)
        {
            if (i > 0)
            {
                ConsoleUtils.CsvDelimiter(",", writer);
            }
            ConsoleUtils.CsvHeader(headings[i], writer);
        }
        writer.WriteLine();

        foreach (List<string> row in rows)
        {
            for (int col = 0; col < row.Count; col++)
            {
                if (col > 0)
                {
                    ConsoleUtils.CsvDelimiter(",", writer);
                }

                // Quoting example: He said "hi", ok becomes "He said ""hi"", ok". A line break
                // alone does not trigger quoting.
                string value = row[col].IndexOfAny(['"', ',']) != -1 ? $"\"{row[col].Replace("\"", "\"\"")}\"" : row[col];
                // The bound check matters because a report row may have more cells than headings;
                // the extra cells still get number or text colors.
                if (col < headings.Count && PluginReportRunner.IsIdHeading(headings[col]))
                {
                    ConsoleUtils.CsvId(value, writer);
                }
                else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    ConsoleUtils.CsvNumber(value, writer);
                }
                else
                {
                    ConsoleUtils.CsvString(value, writer);
                }
            }
            writer.WriteLine();
        }
        // The writer is flushed once, after the last row.
        writer.Flush();
    }
}
