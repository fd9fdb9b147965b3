/*
 * Applies command-line changes to one project and reports the result as pretty JSON or as console
 * tables. RunAsync resolves the project and parses the given flags into an update request. It
 * applies that request through the Api, then re-reads the project so the report shows saved
 * values. GetApiProjectWithConfig fetches the project's API record and adds its crawl settings and
 * services, and PrintProjectAndSettings prints that record and a settings table built from the
 * same settings JSON. Success returns 0 and an empty request returns 1, while other failures go to
 * ConsoleUtils.ExitWithHelp with 1 for input or invalid-operation errors, 2 for an unknown project
 * and 6 for anything else.
 */
using Humanizer;
using Welbetor.Auxiliary;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;

using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welbetor.Cli.Actions;

internal static class UpdateAction
{
    public static async Task<int> RunAsync(UpdateVerb verb)
    {
        var sw = Stopwatch.StartNew();
        var api = new Api();

        try
        {


            // --- Validate input ---
            var project = await ProjectResolver.ResolveAsync(verb.Project);
            if (project is not null)
            {
                // Each flag's value is looked up in verb.Given by the flag's name; Parse yields
                // either a request or an error message, and the message is used only when the
                // request is null.
                var (request, error) = ProjectUpdateRequest.Parse(project,
                    flag => verb.Given.GetValueOrDefault(flag.Name),
                    flag => flag.Name);
                if (request is not null)
                {
                    // An empty request means no flag was given that changes anything; that case is
                    // reported further down and returns 1 without applying anything.
                    if (!request.IsEmpty)
                    {

                        // --- Apply ---
                        var body = await request.ApplyAsync(api, project, flag => flag.Name, CancellationToken.None);
                        if (body.Error is not null)
                        {
                            ConsoleUtils.ExitWithHelp(1, $"Error: {body.Error}");
                        }

                        // --- Output ---
                        if (string.Equals(verb.Format, "json", StringComparison.OrdinalIgnoreCase))
                        {
                            // The project is refreshed after applying so the JSON shows stored
                            // settings; a null Settings string is deserialized as an empty one.
                            var updatedForJson = await ConsoleUtils.RefreshProject(project);
                            var settingsForJson = ProjectCrawlSettings.Deserialize(updatedForJson.Settings ?? string.Empty, project);
                            var jsonWithConfig = await GetApiProjectWithConfig(api, updatedForJson, settingsForJson);
                            if (body.Connected.Count > 0)
                            {
                                var results = jsonWithConfig["results"] as JsonArray;
                                if (results is not null && results.Count > 0)
                                {
                                    // The connected report is attached only to the first result,
                                    // since the request asks for this one project id; DeepClone is
                                    // needed because a JsonNode can belong to only one parent.
                                    results[0]!.AsObject()["connected"] = body.Connected.DeepClone();
                                }
                            }
                            ConsoleUtils.WriteJsonPretty(jsonWithConfig);
                        }
                        else
                        {
                            // The header echoes how the project was named on the command line: a
                            // numeric argument is shown as an id, anything else as the quoted
                            // name.
                            var rowKey = uint.TryParse(verb.Project, out var _) ? $"updating project id {project.Id}" : $"updating project \"{project.Name}\"";
                            ConsoleUtils.WriteSectionHeader(rowKey, Console.Out);
                            Console.Out.WriteLine($"Updated Project (ID={project.Id}) in {ConsoleUtils.FTime(sw.Elapsed)}.");
                            foreach (var node in body.Connected)
                            {
                                Console.Out.WriteLine($"{node?["option"]?.GetValue<string>()}: {node?["said"]?.GetValue<string>()}");
                            }
                            Console.Out.WriteLine();
                            var project_ = await ConsoleUtils.RefreshProject(project);
                            await PrintProjectAndSettings(api, project_, Console.Out);
                        }

                    }
                    else
                    {
                        var msg = "Nothing to update. Provide --name, --urls, or --crawler-* options.";
                        if (string.Equals(verb.Format, "json", StringComparison.OrdinalIgnoreCase))
                        {
                            // The message is recorded on the same Api instance that then fetches
                            // the project JSON written below.
                            api.AddError(msg);
                            var settings = ProjectCrawlSettings.Deserialize(project.Settings ?? string.Empty, project);
                            ConsoleUtils.WriteJsonPretty(await GetApiProjectWithConfig(api, project, settings));
                        }
                        else
                        {
                            ConsoleUtils.WriteSectionHeader("error", Console.Error);
                            Console.Error.WriteLine($"Error: {msg}");
                            Console.Error.WriteLine();
                            await PrintProjectAndSettings(api, project, Console.Error);
                        }
                        // This path returns early, so it finalizes the run itself instead of
                        // reaching the call at the end of the method.
                        ConsoleUtils.FinalizeActionRun();
                        return 1;
                    }
                }
                else
                {
                    ConsoleUtils.ExitWithHelp(1, $"Error: {error}");
                }
            }
            else
            {
                var projects_ = await ConsoleUtils.ProjectsTableBuildAll(api);
                ConsoleUtils.ExitWithHelp(2, $"Error: Project not found: {verb.Project}", projects_);
            }
        }
        catch (CliExitException)
        {
            // Rethrown as is so the general Exception handler below does not catch it and report
            // it again with status 6.
            throw;
        }
        catch (KeyNotFoundException exc)
        {
            // A missing key is handled like an unknown project: the table of all projects is shown
            // with status 2.
            var projects_ = await ConsoleUtils.ProjectsTableBuildAll(api);
            ConsoleUtils.ExitWithHelp(2, $"Error: {exc.Message}", projects_);
        }
        catch (InvalidOperationException exc)
        {
            ConsoleUtils.ExitWithHelp(1, $"Error: {exc.Message}");
        }
        catch (Exception exc)
        {
            ConsoleUtils.ExitWithHelp(6, $"Error: {exc.Message}");
        }

        ConsoleUtils.FinalizeActionRun();
        return 0;


    }

    private static async Task<JsonObject> GetApiProjectWithConfig(Api api, Project project, ProjectCrawlSettings crawlSettings)
    {
        // Only the listed fields are requested for this single id; every returned result then gets
        // a "config" object keyed by flag name and a "services" object.
        var apiResult = await api.GetProjects(new() { project.Id }, new() { "created", "modified", "urls", "type" });
        var results = apiResult["results"]?.AsArray();
        if (results is not null)
        {
            foreach (var node in results)
            {
                node!.AsObject()["config"] = BuildSettingsJsonObject(crawlSettings);
                node.AsObject()["services"] = await ProjectUpdateRequest.AuxiliaryJson(project, crawlSettings);
            }
        }
        return apiResult;
    }

    private static async Task PrintProjectAndSettings(Api api, Project project, TextWriter writer)
    {
        var crawlSettings = ProjectCrawlSettings.Deserialize(project.Settings ?? string.Empty, project);
        var apiResult = await GetApiProjectWithConfig(api, project, crawlSettings);
        var results = apiResult["results"]?.AsArray();
        if (results is not null)
        {
            var rows = await ConsoleUtils.ProjectsTableGetRows(api, results);
            var projectTable = new Table(TableColumns.Project, rows, writer);
            projectTable.Print();
            writer.WriteLine();
        }
        PrintSettingsTable(project, crawlSettings, writer);
    }

    private static void PrintSettingsTable(Project project, ProjectCrawlSettings crawlSettings, TextWriter writer)
    {
        var rows = BuildSettingsRows(project, crawlSettings);
        // The Option column is at least as wide as its header; rows is never empty here because
        // BuildSettingsRows always adds the analytics row, so Max cannot throw.
        var optionWidth = Math.Max("Option".Length, rows.Max(r => r.Option.Length));
        // The padding is 1 + optionWidth + 3 spaces, for example 24 spaces when optionWidth is 20,
        // and is written before each continuation line of a value.
        var continuationPad = new string(' ', 1 + optionWidth + 3);

        var settingsTable = new Table(
            [
                new TableColumn("Option", ColumnAlign.Left, RenderStyle.Flag),
                new TableColumn("Value", ColumnAlign.Left, RenderStyle.Default, null, (value, w, wr) =>
                {
                    // A value with line breaks prints its first line padded to the column width w,
                    // and each further line on a new line after continuationPad.
                    var lines = value.Split('\n');
                    ConsoleUtils.Val(lines[0].PadRight(w), wr);
                    for (var li = 1; li < lines.Length; li++)
                    {
                        wr.WriteLine();
                        wr.Write(continuationPad);
                        ConsoleUtils.Val(lines[li], wr);
                    }
                })
            ],
            rows.Select(r => (IReadOnlyList<string>)[r.Option, r.Value]).ToList(),
            writer);
        settingsTable.Print();
        writer.WriteLine();
    }

    private static List<(string Option, string Value)> BuildSettingsRows(Project project, ProjectCrawlSettings crawlSettings)
    {
        // Rows come straight from the settings JSON; a null value becomes an empty string.
        var rows = BuildSettingsJsonObject(crawlSettings)
            .Select(e => (Option: e.Key, Value: e.Value?.GetValue<string>() ?? ""))
            .ToList();
        var searchKeyRow = rows.FindIndex(row => row.Option == Flags.CrawlerSearchDays.Name);
        // The search-key status row goes right after the search-days row, or at the end when that
        // row is absent; the analytics status row is always last.
        rows.Insert(searchKeyRow >= 0 ? searchKeyRow + 1 : rows.Count,
            (Flags.CrawlerSearchKey.Name, Linking.StatusSaid(project, Linking.ServiceOf(crawlSettings.SearchType))));
        rows.Add((Flags.CrawlerAnalyticsKey.Name, Linking.StatusSaid(project, Linking.ServiceOf(crawlSettings.AnalyticsType))));
        return rows;
    }

    /// <summary>
    /// The JSON config and the printed table both use this object, so they list the same options
    /// under the same flag names.
    /// </summary>
    private static JsonObject BuildSettingsJsonObject(ProjectCrawlSettings crawlSettings)
        => ProjectUpdateRequest.SettingsJson(crawlSettings, flag => flag.Name);

}
