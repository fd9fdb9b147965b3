/*
 * Lists the standard projects as pretty JSON or as a headed table with one row per project. Any
 * failure other than a CLI exit ends the run with code 5.
 */
using Welbetor.ViewModels;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Welbetor.Cli.Actions;

internal static class ListAction
{
    public static async Task<int> RunAsync(ListVerb verb)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        Api api = new(null);

        try
        {
            // Projects come through ApiCache rather than directly from the Api instance.
            JsonObject result = await ApiCache.GetStandardProjects(api);

            if (string.Equals(verb.Format, "json", StringComparison.OrdinalIgnoreCase))
            {
                ConsoleUtils.WriteJsonPretty(result);
                ConsoleUtils.FinalizeActionRun();
                return 0;
            }

            JsonArray? results = result["results"]?.AsArray();
            // An empty or missing results array prints a single line and returns 0 without a
            // table.
            if (results is null || results.Count == 0)
            {
                Console.Out.WriteLine($"No projects found in {ConsoleUtils.FTime(stopwatch.Elapsed)}.");
                return 0;
            }

            // One project gives "list project" and "Found 1 project", and any other count adds an
            // s.
            string countSuffix = results.Count == 1 ? "" : "s";
            ConsoleUtils.WriteSectionHeader($"list project{countSuffix}", Console.Out);
            Console.WriteLine($"Found {results.Count} project{countSuffix} in {ConsoleUtils.FTime(stopwatch.Elapsed)}");
            Console.WriteLine();

            List<IReadOnlyList<string>> rows = await ConsoleUtils.ProjectsTableGetRows(api, results);
            Table table = new(TableColumns.Project, rows, Console.Out);
            table.Print();
            Console.WriteLine();
        }
        catch (CliExitException)
        {
            throw;                // a deliberate exit (e.g. --help); don't mask as error 5
        }
        catch (Exception ex)
        {
            ConsoleUtils.ExitWithHelp(5, "Error: " + ex.Message);
        }

        ConsoleUtils.FinalizeActionRun();
        return 0;
    }
}
