/*
 * Deletes a project, or only its auxiliary search and analytics data, after resolving the project
 * from a name or a numeric ID. Output is either the API's JSON or a short text summary timed from
 * the start of the run. In JSON mode, errors come back as a JSON error object with an exit code
 * rather than as help text: 2 when the project is not found and 6 for any other failure.
 */
using Welbetor.Auxiliary;
using Welbetor.Models;
using Welbetor.ViewModels;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Welbetor.Cli.Actions;

internal static class DeleteAction
{
    public static async Task<int> RunAsync(DeleteVerb verb)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        Api api = new(null);
        bool isJson = string.Equals(verb.Format, "json", StringComparison.OrdinalIgnoreCase);

        try
        {
            // Delete project always expects resolved project ID (by name or numeric ID)
            Project? resolvedProject = await ProjectResolver.ResolveAsync(verb.Project);
            if (resolvedProject is null)
            {
                if (isJson)
                {
                    // In JSON mode the not-found case returns its code directly, puts the
                    // attempted method and argument in the payload, and writes to standard error.
                    return ConsoleUtils.WriteJsonError(api, $"Project not found: {verb.Project}", 2, new JsonObject
                    {
                        ["method"] = "DeleteProject",
                        ["arguments"] = new JsonObject
                        {
                            ["project"] = verb.Project
                        }
                    }, new JsonObject { ["deleted"] = false }, Console.Error);
                }
                ConsoleUtils.ExitWithHelp(2, $"Error: Project not found: {verb.Project}");
            }

            // Either flag switches to clearing auxiliary data, and the method returns before the
            // project itself is touched.
            if (verb.Search || verb.Analytics)
            {
                var families = new List<AuxiliaryFamily>();
                if (verb.Search)
                {
                    families.Add(AuxiliaryFamily.Search);
                }
                if (verb.Analytics)
                {
                    families.Add(AuxiliaryFamily.Analytics);
                }

                // With both flags the text reads "search and analytics", in the order the families
                // were added.
                string family = string.Join(" and ", families.Select(each => each.ToString().ToLowerInvariant()));

                JsonObject apiResult = await api.DeleteAuxiliary(resolvedProject.Id, families);

                if (isJson)
                {
                    ConsoleUtils.WriteJsonPretty(apiResult);
                }
                else
                {
                    ConsoleUtils.WriteSectionHeader($"clearing {family} data", Console.Out);
                    Console.Out.WriteLine($"Cleared {family} data for Project (ID={resolvedProject.Id}) in {ConsoleUtils.FTime(stopwatch.Elapsed)}.");
                    Console.Out.WriteLine();
                }

                ConsoleUtils.FinalizeActionRun();
                return 0;
            }

            // Only reached when neither auxiliary flag is set.
            JsonObject result = await api.DeleteProject(resolvedProject.Id);

            if (isJson)
            {
                ConsoleUtils.WriteJsonPretty(result);
            }
            else
            {
                // Numeric input shows the resolved ID, and any other input shows the resolved
                // project's name.
                string sectionLabel = uint.TryParse(verb.Project, out _)
                    ? $"deleting project id {resolvedProject.Id}"
                    : $"deleting project \"{resolvedProject.Name}\"";
                ConsoleUtils.WriteSectionHeader(sectionLabel, Console.Out);
                Console.Out.WriteLine($"Deleted Project (ID={resolvedProject.Id}) in {ConsoleUtils.FTime(stopwatch.Elapsed)}.");
                Console.Out.WriteLine();
            }

            ConsoleUtils.FinalizeActionRun();
        }
        catch (CliExitException)
        {
            throw;                // a deliberate exit (e.g. --help); don't mask as error 6
        }
        catch (Exception ex)
        {
            if (isJson)
            {
                // Same JSON error shape as the not-found case, but with code 6.
                return ConsoleUtils.WriteJsonError(api, ex.Message, 6, new JsonObject
                {
                    ["method"] = "DeleteProject",
                    ["arguments"] = new JsonObject
                    {
                        ["project"] = verb.Project
                    }
                }, new JsonObject { ["deleted"] = false });
            }
            ConsoleUtils.ExitWithHelp(6, "Error: " + ex.Message);
        }

        return 0;
    }
}
