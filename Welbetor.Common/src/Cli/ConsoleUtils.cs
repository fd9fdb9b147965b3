/*
 * Provides the console layer shared by CLI actions: colored writers, word and value wrapping,
 * section headers, error exits, colorized JSON and project tables. Every named color writer
 * funnels into W, which tints text only when colorEnabled was true at type initialization.
 * InitializeActionRun sets the encodings and may swap the console streams, so it belongs before
 * any writing; FinalizeActionRun flushes both streams at the end. JSON is serialized with
 * PrettyJsonOptions and then recolored one indented line at a time. Project tables join cached
 * project listings with one batched query for each project's latest crawl report.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Welbetor.Models;
using Welbetor.ViewModels;

namespace Welbetor.Cli;

public static class ConsoleUtils
{
    // True if the console is capable of writing colorful insanity
    private static readonly bool isConsoleCapable =
        OperatingSystem.IsMacCatalyst() ||
        OperatingSystem.IsWindows() ||
        (OperatingSystem.IsLinux() && !OperatingSystem.IsAndroid());

    /// <summary>
    /// Includes MacCatalyst, iOS and macOS; on these platforms color and cancellation are disabled
    /// and InitializeActionRun replaces the standard streams.
    /// </summary>
    private static readonly bool isApple =
        OperatingSystem.IsMacCatalyst() ||
        OperatingSystem.IsIOS() ||
        OperatingSystem.IsMacOS();

    // True if ANSI escape codes should be used for color
    private static readonly bool colorEnabled =
        !Console.IsOutputRedirected &&
        !isApple &&
        Environment.GetEnvironmentVariable("NO_COLOR") == null;

    /// <summary>
    /// Android is excluded even though it also reports as Linux, so this is false there.
    /// </summary>
    public static bool IsConsoleEnabled => isConsoleCapable;
    public static bool IsColorEnabled => colorEnabled;
    /// <summary>
    /// Exposes the opposite of isApple, so cancellation is offered everywhere except Apple
    /// platforms.
    /// </summary>
    public static bool IsCancelEnabled => !isApple;

    #region Writers (just like Console.Write and Console.WriteLine, but in color!)

    // -- Non-table writers --

    public static void Cmd(string t, TextWriter writer) => W(t, ConsoleColor.White, writer);
    /// <summary>
    /// Each of these one-line writers only chooses a color and delegates to W, so changing one
    /// color affects every caller of that writer.
    /// </summary>
    public static void Desc(string t, TextWriter writer) => W(t, ConsoleColor.Gray, writer);
    public static void Dim(string t, TextWriter writer) => W(t, ConsoleColor.DarkGray, writer);
    public static void Flag(string t, TextWriter writer) => W(t, ConsoleColor.DarkCyan, writer);
    public static void Header(string t, TextWriter writer) => W(t, ConsoleColor.White, writer);
    public static void HeaderError(string t, TextWriter writer) => W(t, ConsoleColor.Yellow, writer);
    public static void HeaderDecoration(string t, TextWriter writer) => W(t, ConsoleColor.DarkGray, writer);
    public static void JsonBracket(string t, TextWriter writer) => W(t, ConsoleColor.DarkGray, writer);
    public static void JsonProperty(string t, TextWriter writer) => W(t, ConsoleColor.DarkCyan, writer);
    public static void JsonPropertyQuote(string t, TextWriter writer) => W(t, ConsoleColor.DarkCyan, writer);
    public static void JsonValueId(string t, TextWriter writer) => W(t, ConsoleColor.Yellow, writer);
    public static void JsonValueNullUndefined(string t, TextWriter writer) => W(t, ConsoleColor.DarkGray, writer);
    public static void JsonValueBoolean(string t, TextWriter writer) => W(t, ConsoleColor.Cyan, writer);
    public static void JsonValueNumber(string t, TextWriter writer) => W(t, ConsoleColor.White, writer);
    public static void JsonValueString(string t, TextWriter writer) => W(t, ConsoleColor.Gray, writer);

    public static void Licensed(string t, TextWriter writer) => W(t, ConsoleColor.DarkGreen, writer);
    public static void Req(string t, TextWriter writer) => W(t, ConsoleColor.Yellow, writer);
    public static void Separator(string t, TextWriter writer) => W(t, ConsoleColor.Yellow, writer);
    public static void Spin(string t, TextWriter writer) => W(t, ConsoleColor.Yellow, writer);
    // -- Table-snapped writers --

    public static void TableBorder(string t, TextWriter writer) => W(t, ConsoleColor.DarkGray, writer);
    public static void TableHeader(string t, TextWriter writer) => W(t, ConsoleColor.White, writer);
    public static void TableId(string t, TextWriter writer) => W(t, ConsoleColor.Yellow, writer);
    public static void TableModified(string t, TextWriter writer) => W(t, ConsoleColor.Gray, writer);
    public static void TableName(string t, TextWriter writer) => W(t, ConsoleColor.White, writer);
    /// <summary>
    /// Dims zero values so that nonzero metrics stand out in table columns.
    /// </summary>
    public static void TableNum(string t, TextWriter writer)
    {
        // Leading minus signs and spaces are stripped first, so "-0.00" and a padded "   0" also
        // count as zero; "0.5" does not match and stays white, and so does any zero written with
        // other precision such as "0.0".
        ConsoleColor color = t.TrimStart('-', ' ') is "0" or "" or "0.00" or "0.000"
            ? ConsoleColor.DarkGray
            : ConsoleColor.White;

        // The chosen color goes through W, so it is dropped when color is disabled.
        W(t, color, writer);
    }
    public static void TableProjectId(string t, TextWriter writer) => W(t, ConsoleColor.Gray, writer);
    public static void TableType(string t, TextWriter writer) => W(t, ConsoleColor.Gray, writer);
    public static void TableUrl(string t, TextWriter writer) => W(t, ConsoleColor.Gray, writer);
    public static void Val(string t, TextWriter writer) => W(t, ConsoleColor.Gray, writer);
    public static void VerName(string t, TextWriter writer) => W(t, ConsoleColor.White, writer);
    public static void VerNum(string t, TextWriter writer) => W(t, ConsoleColor.DarkGray, writer);

    public static void CsvHeader(string t, TextWriter writer) => W(t, ConsoleColor.DarkCyan, writer);
    public static void CsvDelimiter(string t, TextWriter writer) => W(t, ConsoleColor.DarkGray, writer);
    public static void CsvId(string t, TextWriter writer) => W(t, ConsoleColor.Yellow, writer);
    public static void CsvNumber(string t, TextWriter writer) => W(t, ConsoleColor.White, writer);
    public static void CsvString(string t, TextWriter writer) => W(t, ConsoleColor.Gray, writer);

    public static void ExamplePrompt(string t, TextWriter writer) => W(t, ConsoleColor.Green, writer);

    #endregion

    /// <summary>
    /// DoesNotReturn tells the compiler that code after a call is unreachable; the method keeps
    /// that promise by always throwing instead of returning.
    /// </summary>
    [DoesNotReturn]
    public static void ExitWithHelp(int code, string errorMessage, Table? helpTable = null)
    {
        // Everything goes to standard error, so standard output, which may hold JSON, is left
        // untouched.
        WriteSectionHeader("error", Console.Error);
        WL(errorMessage, null, Console.Error);
        WL(Console.Error);
        if (helpTable != null)
        {
            // The table's writer is reassigned and is not restored afterwards, so the table keeps
            // writing to standard error.
            helpTable.Writer = Console.Error;
            helpTable.Print();
            WL(Console.Error);
        }
        W("Use -h or --help for help.", ConsoleColor.DarkYellow, Console.Error);
        // The exit code travels in CliExitException.ExitCode instead of ending the process here.
        throw new CliExitException(code);
    }

    public static void FinalizeActionRun()
    {
        // Flush all buffered output to their actual streams
        Console.Out.Flush();
        // Needed when the streams were not replaced with auto-flushing writers, so that buffered
        // text is written before the run ends.
        Console.Error.Flush();
    }

    public static async Task<Project?> RefreshProject(Project project)
    {
        Models.Projects model = new();
        // If the lookup yields null, the project passed in is returned unchanged, so callers keep
        // their stale copy rather than receiving null.
        return await model.GetById(project.Id) ?? project;
    }

    public static string FTime(TimeSpan e)
    {
        // Formats a time frame with the least amount of human-readable noise,
        // omitting days and hours when they are zero.

        if (e.Days > 0)
            return e.ToString(@"dd\:hh\:mm\:ss\.fff");
        // Days and hours are omitted when they are zero; for example, 1 hour, 2 minutes and 3.5
        // seconds gives "01:02:03.500", and 3.5 seconds alone gives "00:03.500".
        if (e.Hours > 0)
            return e.ToString(@"hh\:mm\:ss\.fff");
        return e.ToString(@"mm\:ss\.fff");
    }

    /// <summary>
    /// Uses the same rules as FTime but drops the milliseconds; 3.5 seconds gives "00:03".
    /// </summary>
    public static string FSTime(TimeSpan e)
    {
        if (e.Days > 0)
            return e.ToString(@"dd\:hh\:mm\:ss");
        if (e.Hours > 0)
            return e.ToString(@"hh\:mm\:ss");
        return e.ToString(@"mm\:ss");
    }

    public static int GetClampedWidth()
    {
        // Clamp console width between 64 and 96 for max readability
        int width = 80;
        // WindowWidth throws when no console is attached, and the fallback of 80 is kept in that
        // case.
        try { width = Console.WindowWidth; } catch { /* Ignore if no console attached */ }
        // For example, a window width of 120 gives 96, a width of 40 gives 64, and the fallback of
        // 80 is returned unchanged.
        return Math.Clamp(width, 64, 96);
    }

    public static void InitializeActionRun()
    {
        // Configure console encoding for UTF-8
        if (!OperatingSystem.IsMacCatalyst())
        {
            // Sets UTF-8 on the console itself; MacCatalyst is skipped entirely.
            Console.OutputEncoding = Encoding.UTF8;
            Console.InputEncoding = Encoding.UTF8;
        }
        // Replace redirected or Apple streams with auto-flushing UTF-8 writers
        if (!OperatingSystem.IsMacCatalyst() && (Console.IsOutputRedirected || isApple))
        {
            // UTF8Encoding(false) writes no byte order mark, so piped output does not start with
            // one. AutoFlush makes each write reach the stream immediately.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        }
        if (!OperatingSystem.IsMacCatalyst() && (Console.IsErrorRedirected || isApple))
        {
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
        }
    }

    // Core centralized color tagging handler
    public static void W(string text, ConsoleColor? color, TextWriter writer)
    {
        // colorEnabled is fixed once at startup from stdout redirection only, so writes to
        // standard error follow the same decision.
        if (colorEnabled && color != null)
        {
            // Color is applied by changing the console's foreground color around the write and
            // then restoring it, so later plain writes are not tinted.
            var originalColor = Console.ForegroundColor;
            Console.ForegroundColor = color.Value;
            writer.Write(text);
            Console.ForegroundColor = originalColor;
        }
        else
        {
            writer.Write(text);
        }
    }

    // Core centralized colored WL handler
    public static void WL(string text, ConsoleColor? color, TextWriter writer)
    {
        // Writes the text first and then the newline, so the line break itself is never colored.
        W(text, color, writer);
        writer.WriteLine();
    }

    // Bare WriteLine to configured writer
    public static void WL(TextWriter writer)
    {
        writer.WriteLine();
    }

    /// <summary>
    /// Flows long strings across lines: first line uses up to firstLineAvailable chars,
    /// continuation lines are indented and fill to lineWidth.
    /// </summary>
    public static void WriteDescFlow(
        string desc, int indent, int lineWidth, int firstLineAvailable, TextWriter writer)
    {
        // Text that fits in the first line is printed as is, with no splitting.
        if (desc.Length <= firstLineAvailable) { Desc(desc, writer); WL(writer); return; }

        // Splits only on single spaces, so runs of spaces produce empty words that still take up a
        // separator.
        string[] words = desc.Split(' ');
        string pad = new(' ', indent);
        StringBuilder current = new();
        bool firstLine = true;
        int avail = firstLineAvailable;

        foreach (string word in words)
        {
            string candidate = current.Length == 0 ? word : " " + word;
            // Trace with firstLineAvailable 10 and lineWidth 20 on "alpha beta gamma": "alpha
            // beta" fills exactly 10 characters; " gamma" would reach 16, so the first line is
            // flushed and "gamma" starts a padded line.
            if (current.Length + candidate.Length > avail && current.Length > 0)
            {
                // The first line carries no pad, because the caller's cursor already sits at the
                // start column.
                if (!firstLine) writer.Write(pad);
                Desc(current.ToString(), writer);
                WL(writer);
                current.Clear();
                // The current.Length > 0 guard lets a word longer than the limit sit alone on its
                // own line instead of looping.
                current.Append(word);
                // Only the first line uses firstLineAvailable; every later line is measured
                // against lineWidth, excluding the pad.
                if (firstLine) { firstLine = false; avail = lineWidth; }
            }
            else { current.Append(candidate); }
        }

        if (current.Length > 0)
        {
            if (!firstLine) writer.Write(pad);
            Desc(current.ToString(), writer);
            WL(writer);
        }
    }

    /// <summary>
    /// Writes JSON with colorized output when terminal, or plain JSON when redirected.
    /// </summary>
    public static void WriteJsonPretty(JsonObject obj, TextWriter? writer = null)
    {
        // The pretty-printed text is produced first; coloring then works on that text and never on
        // the JSON tree.
        string json = obj.ToJsonString(PrettyJsonOptions);
        WriteJsonColorized(json, writer ?? Console.Out);
    }

    /// <summary>
    /// Builds an API meta error response, writes it to stdout, and returns the exit code.
    /// </summary>
    public static int WriteJsonError(Api api, string errorMessage, int exitCode, JsonObject request, JsonObject? results = null, TextWriter? writer = null)
    {
        // Records the error on the api instance before wrapping, so the error appears in the meta
        // block of the written response.
        api.AddError(errorMessage);
        // When no results are given, an empty JSON object is wrapped in their place.
        WriteJsonPretty(api.WrapMeta(request, results ?? []), writer);
        FinalizeActionRun();
        // Returns the code rather than throwing, so the caller decides how to end the run.
        return exitCode;
    }

    /// <summary>
    /// Hand-colorizes pretty-printed JSON while preserving whitespace.
    /// </summary>
    public static void WriteJsonColorized(string json, TextWriter writer)
    {
        if (!colorEnabled)
        {
            // Without color the JSON is written unchanged in a single call.
            writer.WriteLine(json);
            writer.Flush();
            return;
        }

        foreach (string line in json.Split('\n'))
        {
            // Strips the carriage return left by splitting on '\n', so Windows line endings are
            // not written twice.
            WriteColorizedJsonLine(line.TrimEnd('\r'), writer);
            writer.WriteLine();
        }

        writer.Flush();
    }

    public static void WriteSectionHeader(string label, TextWriter writer)
    {
        // clamp width+pad just as table widths are clamped, and subtract the decoration+padding
        int width = GetClampedWidth() - "·· ".Length - label.Length - " ".Length;
        // Trace with a clamped width of 80 and the label "error": 80 - 3 - 5 - 1 leaves 71 dots,
        // so the line is 80 characters wide. Labels that are too long still get 2 dots.
        string decoration = new('·', Math.Max(2, width));
        HeaderDecoration("·· ",writer);
        // Compares by reference, so only writes to the current Console.Error instance get the
        // error header color.
        if (writer == Console.Error)
            HeaderError(label, writer);
        else
            Header(label, writer);
        HeaderDecoration(" " + decoration, writer);
        WL(writer);
    }

    /// <summary>
    /// Flows comma-separated value lists across lines, with continuation lines
    /// indented to match the column where the first value starts.
    /// </summary>
    public static void WriteValsFlow(
        string vals, int indent, int lineWidth, int firstLineAvailable, TextWriter writer)
    {
        // A list that fits in the first line is printed directly without splitting.
        if (vals.Length <= firstLineAvailable) { Val(vals, writer); WL(writer); return; }

        // Splits only on ", ", so values that are separated by a bare comma stay together in one
        // token.
        string[] tokens = vals.Split(", ");
        string pad = new(' ', indent);

        // If even the first token overflows, put everything on continuation lines
        if (firstLineAvailable <= 0 || tokens[0].Length > firstLineAvailable)
        {
            // Ends the partial line so that every token goes onto padded continuation lines, as in
            // FlushTokens.
            WL(writer);
            FlushTokens(tokens, pad, lineWidth, writer);
            return;
        }

        StringBuilder current = new();
        bool firstLine = true;
        int avail = firstLineAvailable;

        foreach (string token in tokens)
        {
            string candidate = current.Length == 0 ? token : ", " + token;
            // Follows the same flow as WriteDescFlow, but lines are joined with ", " and a
            // separator is never left at the end of a line.
            if (current.Length + candidate.Length > avail && current.Length > 0)
            {
                if (!firstLine) writer.Write(pad);
                Val(current.ToString(), writer);
                WL(writer);
                current.Clear();
                current.Append(token);
                // Continuation lines are measured against lineWidth and indented with the pad.
                if (firstLine) { firstLine = false; avail = lineWidth; }
            }
            else { current.Append(candidate); }
        }

        if (current.Length > 0)
        {
            if (!firstLine) writer.Write(pad);
            Val(current.ToString(), writer);
            WL(writer);
        }
    }

    /// <summary>
    /// Wraps comma-separated values across lines with a consistent indent on all lines.
    /// </summary>
    public static void WriteValsIndented(string vals, int indent, int lineWidth, TextWriter writer)
    {
        string[] tokens = vals.Split(", ");
        string pad = new(' ', indent);
        // Unlike WriteValsFlow, every line, including the first, gets the pad.
        FlushTokens(tokens, pad, lineWidth, writer);
    }

    /// <summary>
    /// Fetches standard projects, joins their latest crawl report counts, and builds a rendered table.
    /// </summary>
    public static async Task<Table?> ProjectsTableBuildAll(Api api)
    {
        try
        {
            // Any failure, including a missing cache entry or an unparsable report, is turned into
            // a null table.
            JsonObject latestResponse = await ApiCache.GetStandardProjects(api);
            JsonArray? projects = latestResponse["results"]?.AsArray();
            if (projects == null || projects.Count == 0) return null;

            List<IReadOnlyList<string>> rows = await ProjectsTableGetRows(api, projects);
            // This table writes to standard error, while ProjectTableBuild writes to standard
            // output.
            return new Table(TableColumns.Project, rows, Console.Error);
        }
        catch { return null; }
    }

    /// <summary>
    /// Filters the latest standard projects by a set of target IDs, joins their latest report counts, and builds the rendered table.
    /// </summary>
    public static async Task<Table?> ProjectTableBuild(Api api, List<uint> filter)
    {
        // Missing or non-array results become an empty array, so an empty listing returns null.
        JsonArray projects = (await ApiCache.GetStandardProjects(api))["results"]?.AsArray() ?? [];
        // An empty filter means all projects. Entries without an id are treated as id 0.
        JsonArray filtered = filter.Count == 0
            ? projects
            : new JsonArray([.. projects.OfType<JsonObject>()
                .Where(n => filter.Contains((uint?)n["id"]?.GetValue<uint>() ?? 0))
                .Select(n => n.DeepClone())]);
        if (filtered.Count == 0) return null;

        List<IReadOnlyList<string>> rows = await ProjectsTableGetRows(api, filtered);
        return new Table(TableColumns.Project, rows, Console.Out);
    }

    public static async Task<List<IReadOnlyList<string>>> ProjectsTableGetRows(Api api, JsonArray projects)
    {
        List<IReadOnlyList<string>> rows = [];

        // Batch query reports once
        Crawls reportsModel = new();
        // One query covers all the projects, so building the rows costs a single report lookup
        // instead of one per project.
        Dictionary<uint, string> reportsById = await reportsModel.LatestReportsByProject();

        // Render data rows
        foreach (JsonObject entry in projects.OfType<JsonObject>())
        {
            // Drops null and whitespace-only URLs before counting them.
            List<string> urls = [.. (entry["urls"]?.AsArray())?.Select(u => u?.ToString() ?? "")
                .Where(u => u.Trim() != "") ?? []];
            string url = urls.FirstOrDefault() ?? "";
            // For example, three URLs produce "first (+2 more)".
            if (urls.Count > 1) url += $" (+{urls.Count - 1} more)";
            string id = entry["id"]?.ToString() ?? "";
            string type = entry["type"]?.ToString() ?? "";
            string name = entry["name"]?.ToString() ?? "";

            // Projects without a report keep "0", which TableNum renders dimmed.
            string pageTime = "0", assetTime = "0";

            // A missing or non-numeric id skips the report lookup.
            if (uint.TryParse(id, out uint pid) && reportsById.TryGetValue(pid, out string? reportJson) && !string.IsNullOrEmpty(reportJson))
            {
                // A malformed report string makes JsonNode.Parse throw; ProjectsTableBuildAll
                // turns that into null, while ProjectTableBuild lets the exception propagate.
                var counts = System.Text.Json.Nodes.JsonNode.Parse(reportJson)?["detail"]?["counts"];
                pageTime = counts?["page"]?.ToString() ?? "0";
                assetTime = counts?["asset"]?.ToString() ?? "0";
            }

            // The column order is id, type, name, url, page count and asset count. Tables are
            // built from these rows together with TableColumns.Project, so the two must stay
            // aligned.
            rows.Add([
                id, type, name, url, pageTime, assetTime
            ]);
        }
        return rows;
    }

    // Private helpers

    private static void FlushTokens(string[] tokens, string pad, int lineWidth, TextWriter writer)
    {
        StringBuilder current = new();
        foreach (string token in tokens)
        {
            string candidate = current.Length == 0 ? token : ", " + token;
            // Every line is measured against lineWidth, excluding the pad, and a single oversized
            // token still gets a line of its own.
            if (current.Length + candidate.Length > lineWidth && current.Length > 0)
            {
                writer.Write(pad);
                Val(current.ToString(), writer);
                WL(writer);
                current.Clear();
                current.Append(token);
            }
            else { current.Append(candidate); }
        }
        if (current.Length > 0)
        {
            writer.Write(pad);
            Val(current.ToString(), writer);
            WL(writer);
        }
    }

    /// <summary>
    /// JSON string literals terminate at an unescaped '"'; backslash-escapes are skipped two at a
    /// time, so an escaped quote (\") inside — or the escaped backslash led by one (\\") — is not
    /// treated as the closing quote.
    /// </summary>
    private static readonly char[] _jsonStringTerminators = ['"', '\\'];

    /// <summary>
    /// Returns the index of the closing quote, or -1 when none is found. Trace on "a\"b" followed
    /// by a quote, starting at 1: the backslash at index 2 sends the search to 4, and the quote at
    /// 5 is returned.
    /// </summary>
    private static int FindJsonClosingQuote(string s, int start)
    {
        int i = start;
        while (true)
        {
            int hit = s.IndexOfAny(_jsonStringTerminators, i);
            if (hit < 0) return -1;
            if (s[hit] == '"') return hit;
            i = hit + 2; // a backslash escape — skip the backslash and the escaped char
        }
    }

    /// <summary>
    /// Keys whose numeric values are identifiers (id, groupId, crawlTypeId, ...) and should read as metadata rather than metric noise.
    /// </summary>
    private static bool IsIdKey(string key) =>
        key.Equals("id", StringComparison.OrdinalIgnoreCase)
        || key.EndsWith("Id", StringComparison.Ordinal)
        || key.EndsWith("id", StringComparison.Ordinal);

    /// <summary>
    /// "-12" is an integer, while "-", "" and "1.5" are not; "1.5" and "1e3" then fall through to
    /// IsJsonNumber.
    /// </summary>
    private static bool IsJsonInteger(string s)
    {
        if (s.Length == 0) return false;
        int i = s[0] == '-' ? 1 : 0;
        if (i >= s.Length) return false;
        for (int j = i; j < s.Length; j++)
            if (!char.IsAsciiDigit(s[j])) return false;
        return true;
    }

    private static bool IsJsonNumber(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// Shared so that one options instance is reused for every serialization rather than built on
    /// each call.
    /// </summary>
    internal static readonly JsonSerializerOptions PrettyJsonOptions = new() { WriteIndented = true };

    private static void WriteColorizedJsonLine(string line, TextWriter writer)
    {
        int indent = 0;
        while (indent < line.Length && line[indent] == ' ') indent++;
        // Indentation is written raw, so the layout of the serializer's output is kept exactly.
        if (indent > 0) writer.Write(line[..indent]);

        string rest = line[indent..];
        if (rest.Length == 0) return;

        // A line counts as a property only when a quoted string is followed, after optional
        // spaces, by a colon; other quoted lines, such as array items, are treated as values.
        if (rest[0] == '"')
        {
            int keyEnd = FindJsonClosingQuote(rest, 1);
            // -1 means no closing quote was found, so the line falls through and is colored as a
            // plain value.
            if (keyEnd > 0)
            {
                int after = keyEnd + 1;
                while (after < rest.Length && rest[after] == ' ') after++;
                if (after < rest.Length && rest[after] == ':')
                {
                    string key = rest[1..keyEnd];
                    JsonPropertyQuote("\"", writer);
                    JsonProperty(key, writer);
                    JsonPropertyQuote("\"", writer);
                    // Writes the span from after the closing quote through the colon, which keeps
                    // any spaces before the colon.
                    JsonBracket(rest[(keyEnd + 1)..(after + 1)], writer);
                    int valStart = after + 1;
                    while (valStart < rest.Length && rest[valStart] == ' ')
                    {
                        writer.Write(' ');
                        valStart++;
                    }
                    // For example, `  "groupId": 42,` produces the key groupId and then the value
                    // "42,", which is colored as an identifier.
                    WriteColorizedJsonValue(rest[valStart..], IsIdKey(key), writer);
                    return;
                }
            }
        }

        WriteColorizedJsonValue(rest, false, writer);
    }

    private static void WriteColorizedJsonValue(string value, bool isIdKey, TextWriter writer)
    {
        string trailer = string.Empty;
        // Only one trailing comma is removed, and it is written afterwards in bracket color.
        if (value.EndsWith(','))
        {
            trailer = ",";
            value = value[..^1];
        }

        if (value.Length > 0)
        {
            if (value[0] == '"')
            {
                JsonValueString(value, writer);
            }
            else if (value is "{" or "}" or "[" or "]" or "[]" or "{}")
            {
                JsonBracket(value, writer);
            }
            else if (value is "null" or "undefined")
            {
                JsonValueNullUndefined(value, writer);
            }
            else if (value is "true" or "false")
            {
                JsonValueBoolean(value, writer);
            }
            else if (IsJsonInteger(value))
            {
                // An integer is colored as an identifier only when its key matched IsIdKey; values
                // inside arrays never get that color.
                if (isIdKey)
                    JsonValueId(value, writer);
                else
                    JsonValueNumber(value, writer);
            }
            else if (IsJsonNumber(value))
            {
                JsonValueNumber(value, writer);
            }
            else
            {
                Console.Out.Write(value);
            }
        }

        if (trailer.Length > 0)
            JsonBracket(trailer, writer);
    }
}
