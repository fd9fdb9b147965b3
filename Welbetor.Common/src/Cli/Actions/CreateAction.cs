/*
 * Creates a project from a name, a project type and a list of URLs given inline or, with a leading
 * '@', read from a text file. The URL text is checked and normalized first, and a single-URL type
 * becomes a list type when more than one URL is present. Then the API call is made. On success the
 * result is printed as JSON or as a summary, and the summary also detects when the server returned
 * an existing project instead of a new one. Failures end the run through ConsoleUtils.ExitWithHelp
 * with distinct codes: 1 for bad input, 2 for a server-reported project error, 3 for an existing
 * project and 6 for anything else.
 */
using Welbetor.Models;
using Welbetor.ViewModels;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Welbetor.Cli.Actions;

internal static class CreateAction
{
    public static async Task<int> RunAsync(CreateVerb verb)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        Api api = new(null);

        // Matching is case-insensitive, so "CrawledURL" and "crawledurl" are both accepted.
        if (!TryParseProjectType(verb.Type, out ProjectType projectType))
        {
            ConsoleUtils.ExitWithHelp(1, $"Invalid project type: {verb.Type}. Valid types: {ChoiceFormatting.Join(InputChoices.ProjectType, ", ")}");
        }

        string urlsInput = verb.Urls;

        if (urlsInput.StartsWith('@'))
        {
            string fullPath = urlsInput[1..];

            try
            {
                // Reject binary files via a quick null-byte sniff
                await using (FileStream sniff = File.OpenRead(fullPath))
                {
                    byte[] sniffBuffer = new byte[8192];
                    int sniffRead = await sniff.ReadAsync(sniffBuffer.AsMemory(0, sniffBuffer.Length));
                    // Only the bytes returned by this one read, at most 8192, are searched for a
                    // zero byte.
                    if (Array.IndexOf(sniffBuffer, (byte)0, 0, sniffRead) >= 0)
                    {
                        ConsoleUtils.ExitWithHelp(1, $"URL file '{fullPath}' appears to be a binary file.");
                    }
                }

                const int MaxLines = 10_000;
                List<string> lines = new(256);
                using (StreamReader reader = new(fullPath, detectEncodingFromByteOrderMarks: true))
                {
                    string? textLine;
                    while ((textLine = await reader.ReadLineAsync()) is not null)
                    {
                        // The check runs before adding, so a file of exactly 10,000 lines is
                        // accepted and the 10,001st line ends the run.
                        if (lines.Count >= MaxLines)
                        {
                            ConsoleUtils.ExitWithHelp(1, $"URL file '{fullPath}' exceeds {MaxLines:N0} lines.");
                        }
                        lines.Add(textLine);
                    }
                }

                // Rejoining with '\n' turns CRLF files into the same newline-separated text that
                // inline input uses.
                urlsInput = string.Join('\n', lines);
            }
            catch (CliExitException)
            {
                throw;                // already an exit; don't rewrap
            }
            catch (Exception ex)
            {
                ConsoleUtils.ExitWithHelp(1, $"Could not read URL file '{fullPath}': {ex.Message}");
            }
        }

        // Upgrade CrawledUrl to CrawledList when multiple URLs are provided
        string[] urlCandidates = urlsInput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The split options drop blank and whitespace-only lines, so "a\n\n" counts as one URL
        // while "a\nb" switches CrawledUrl to CrawledList. The unsplit text is still what gets
        // sent.
        if (urlCandidates.Length > 1 && projectType == ProjectType.CrawledUrl)
        {
            projectType = ProjectType.CrawledList;
        }

        try
        {
            string? auth = null;
            JsonObject result = await api.CreateProject(verb.Name, projectType, urlsInput);
            bool isJson = string.Equals(verb.Format, "json", StringComparison.OrdinalIgnoreCase);

            if (isJson)
            {
                ConsoleUtils.WriteJsonPretty(result);
            }
            else
            {
                await OutputProjectCreatedSummary(result, verb.Name, stopwatch);
            }
        }
        catch (CliExitException)
        {
            throw;                // already an exit; don't rewrap
        }
        catch (ProjectCreateException ex)
        {
            // Server reported a project-level error.
            Table? outputTable = null;
            // A message containing "(ID=17)" yields project 17, whose table is shown with the
            // error. Without a match only the message is printed.
            Match match = Regex.Match(ex.Message, @"\(ID=(\d+)\)");
            if (match.Success && uint.TryParse(match.Groups[1].Value, out uint existingId))
            {
                outputTable = await ConsoleUtils.ProjectTableBuild(api, [existingId]);
            }
            ConsoleUtils.ExitWithHelp(2, "Error: " + ex.Message, outputTable);
        }
        catch (Exception ex)
        {
            // Unexpected error (network failure, malformed response, etc.)
            ConsoleUtils.ExitWithHelp(6, "Error: " + ex.Message);
        }

        ConsoleUtils.FinalizeActionRun();
        return 0;
    }

    private static bool TryParseProjectType(string type, out ProjectType projectType)
    {
        projectType = type.ToLower() switch
        {
            "crawledlist" => ProjectType.CrawledList,
            "crawledurl" => ProjectType.CrawledUrl,
            _ => ProjectType.Unknown
        };
        // Any other text maps to Unknown and makes the parse fail.
        return projectType != ProjectType.Unknown;
    }

    private static async Task OutputProjectCreatedSummary(JsonObject result, string projectName, Stopwatch stopwatch)
    {
        // Try to extract project info from results
        uint? newId = result["results"]?[0]?["id"]?.GetValue<uint>();
        // A missing id is shown as 0.
        string newIdString = (newId ?? 0).ToString();

        string? createdString = result["results"]?[0]?["created"]?.GetValue<string>();

        // Detect whether this is a new creation or an existing project by checking how old it is.
        // Any timestamp more than 1 minute old means the project already existed.
        bool alreadyExisted = false;
        if (DateTime.TryParse(createdString, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime created))
        {
            // A project created 90 seconds ago gives 1.5 minutes and is treated as existing. A
            // missing or unparseable timestamp counts as newly created.
            alreadyExisted = (DateTime.UtcNow - created.ToUniversalTime()).TotalMinutes > 1;
        }

        List<uint> projectIds = [newId ?? 0];
        Api api = new(null);
        Table? projectsTable = await ConsoleUtils.ProjectTableBuild(api, projectIds);

        if (alreadyExisted)
        {
            string extraMessage = $"Project (ID={newIdString}) already exists with provided name or URL(s).";
            ConsoleUtils.ExitWithHelp(3, extraMessage, projectsTable);
        }

        TextWriter output = Console.Out;

        ConsoleUtils.WriteSectionHeader($"creating project \"{projectName}\"", output);
        output.WriteLine($"Project (ID={newIdString}) created in {ConsoleUtils.FTime(stopwatch.Elapsed)}.");
        output.WriteLine();

        if (projectsTable is not null)
        {
            // The table is pointed at the same writer as the header before printing.
            projectsTable.Writer = output;
            projectsTable.Print();
        }
        output.WriteLine();
    }
}
