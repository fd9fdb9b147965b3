/*
 * Three MCP tools, each a ToolBase with a name, a title, a description and a JSON schema built on
 * request. welbetor_projects lists projects, welbetor_crawls pages through one project's crawls
 * and adds its live crawl state, and welbetor_delete removes a project or only its search or
 * analytics data. Each CallAsync follows the same path: it warns about argument names outside
 * ArgumentNames, reads and checks the rest, calls Api and returns the JSON together with any
 * warnings. The crawls and delete schemas read every project when they are built, so their project
 * lists reflect the database at that moment. Delete holds the database write lock and the app's
 * write slot together, and releases both at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.Auxiliary;
using Welbetor.Cli;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;
using ModelContextProtocol.Protocol;

namespace Welbetor.Mcp;

/// <summary>Lists the user's projects.</summary>
internal sealed class ToolProjects : ToolBase
{
    /// <summary>
    /// The tool name clients call. The description strings in this file also name the tools as
    /// plain text, so renaming one means editing those strings too.
    /// </summary>
    public const string ToolName = "welbetor_projects";

    /// <summary>
    /// Returned as is by GetDescription. Its text steers the calling model toward the other tools,
    /// which it names by their literal tool names.
    /// </summary>
    private const string toolDescription =
        "Lists the user's WelbeTor projects, the starting point for the other welbetor tools. "
        + "The other tools name every project and its id in their project argument, so when the "
        + "user's site is plainly one of those, skip this call; make it for the start urls, the "
        + "type and the dates. "
        + "Call it once; ids are stable for the session. Each result has id, name, type and its start "
        + "urls. A CrawledUrl project is one website crawled from its start url; a CrawledList project "
        + "crawled a list of URLs, which can span sites. The name is a label the user chose and may "
        + "not match the domain (example.com crawls www.example.com); take the host from urls. Pass "
        + "id or name as project to the other tools: welbetor_crawls for when a project was last "
        + "crawled and what the crawl found, welbetor_report for whole-site analysis, "
        + "welbetor_search for its pages and assets. A project can hold no resources at all, if "
        + "it was never crawled or its crawl stored nothing; a search on it returns an empty "
        + "result, not an error. Crawl options aren't listed here: welbetor_crawler with action "
        + "update and only the project reads them, changing nothing, app open or not. If that tool isn't "
        + "available to you, the user has them in the app, on the project's Crawler page.";

    private const string idsDescription = "Project ids to retrieve. Empty for all projects.";

    /// <summary>
    /// The {fields} placeholder is replaced in GetSchema by the comma-joined fieldChoices, so the
    /// text always lists the same choices the enum allows.
    /// </summary>
    private const string fieldsDescription =
        "Fields beyond id, name and type: {fields}. urls is always included. created and modified "
        + "are ISO 8601; modified is the project's last change, settings edits included, not the "
        + "time of its last crawl, which welbetor_crawls has.";

    /// <summary>fields' choices, less image.</summary>
    private static readonly string[] fieldChoices =
        [.. InputChoices.ApiProjectsFields.Where(field => field != "image")];

    /// <summary>Always requested, whatever fields were asked for.</summary>
    private const string defaultField = "urls";

    /// <summary>
    /// Every argument name CallAsync accepts without a warning. It has to stay in step with the
    /// property keys in GetSchema.
    /// </summary>
    internal static readonly string[] ArgumentNames = ["ids", "fields"];

    public override string Name => ToolName;

    public override string Title => "List WelbeTor projects";

    public override Task<string> GetDescription(CancellationToken cancellationToken)
        => Task.FromResult(toolDescription);

    public override Task<JsonObject> GetSchema(CancellationToken cancellationToken)
    {
        // The fields enum is built from fieldChoices rather than InputChoices.ApiProjectsFields,
        // so image is never offered to a caller.
        JsonObject properties = new()
        {
            ["ids"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "integer" },
                ["description"] = idsDescription,
            },
            ["fields"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["enum"] = ToJsonArray(fieldChoices) },
                ["description"] = fieldsDescription.Replace("{fields}", string.Join(", ", fieldChoices)),
            },
        };
        // Nothing is required. Without ids, every project is returned, as idsDescription says.
        return Task.FromResult<JsonObject>(new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray(),
        });
    }

    public override async Task<CallToolResult> CallAsync(Arguments arguments, CancellationToken cancellationToken)
    {
        List<uint> ids = arguments.GetUIntList("ids");
        List<string> warnings = [];
        WarnUnknownArguments(arguments, ArgumentNames, warnings);
        // Choices outside fieldChoices are left out and reported through warnings rather than
        // failing the call.
        List<string> fields = ReadChoices(arguments, "fields", fieldChoices, warnings);
        // urls is added only if it is missing, so it never appears twice. For example, ["created"]
        // becomes ["created", "urls"], while ["urls", "created"] stays as it is.
        if (!fields.Contains(defaultField))
        {
            fields.Add(defaultField);
        }

        Api api = new();
        // The project query itself. ids and the widened fields list pass straight through.
        JsonObject response = await api.GetProjects(ids, fields);
        // Warnings from unknown arguments and rejected field choices go back alongside the data,
        // not in place of it.
        return JsonResult(response, warnings);
    }
}

/// <summary>Lists one project's crawls, each with its summary report on request.</summary>
internal sealed class ToolCrawls : ToolBase
{
    public const string ToolName = "welbetor_crawls";

    private const string toolDescription =
        "Lists one project's crawls, newest first: when each ran, how long it took and whether "
        + "it completed. The first result is the crawl welbetor_search and welbetor_report read. Ask for the report field to get "
        + "that crawl's summary, the site at a glance without a search. "
        + "report.detail.counts: pages and assets, internal and external, by outcome (Ok, Error, NoRobots, "
        + "Redirect), plus Ssl, how many were served over https. Keys read collection, scope, outcome: "
        + "pageInternalError, assetExternalOk. report.detail.sizes (bytes) and report.detail.timings (response ms) "
        + "give the 50th, 90th and 95th percentiles and the standard deviation (Std) for the same groups. "
        + "The counts also say what the crawl kept: asset near 0 means the crawl stored pages only, so "
        + "there are no images, CSS or JS to search; pageExternal and assetExternal at 0 mean nothing from "
        + "other sites was stored, and welbetor_search's external argument has nothing to add. pageInternalError above 0 is a reason "
        + "to run the linkcheck report, pageInternalNoRobots to search with norobots true. Earlier crawls keep "
        + "their summaries, so a few side by side show how the site changed between crawls. No results means the "
        + "project hasn't been crawled. __meta__.state is the project's crawl now: crawling, paused, complete "
        + "or not crawled, or refreshing search, refreshing analytics or inspecting while a service crawl runs; "
        + "__meta__.serviceCrawl says how the last one went. While the latest crawl isn't complete its report "
        + "is null, searches see what it has stored so far, and the issueslist and linkcheck reports wait for it to finish.";

    /// <summary>
    /// {fields} is replaced in GetSchema by the comma-joined InputChoices.ApiCrawlsFields.
    /// </summary>
    private const string fieldsDescription =
        "Fields beyond result, id, project and complete: {fields}. created (when the crawl started, ISO 8601) "
        + "and time (its duration in ms) are always included. modified is its last write. report is the summary "
        + "described above, about 2 KB a crawl: with it, keep perpage small, 1 for the current crawl alone.";

    private const string completeDescription = "Only complete or incomplete crawls. Default any.";

    private const string sortDescription =
        "A field for ascending, -field for descending. Default -created, newest first. timer sorts by duration.";

    /// <summary>
    /// This text repeats defaultPerPage and maxPerPage by hand, so a change to either constant
    /// needs a matching change here.
    /// </summary>
    private const string perPageDescription = "Crawls per page. Default 5, max 100.";

    /// <summary>
    /// Used both as the schema's advertised default and as ReadChoice's fallback in CallAsync, so
    /// the default shown and the default applied are the same value.
    /// </summary>
    private const string defaultSort = "-created";

    private const string offsetDescription =
        "Crawls to skip. __meta__.results.pagination.nextOffset gives the next page, null on the last.";

    /// <summary>
    /// The names CallAsync accepts without warning through WarnUnknownArguments.
    /// </summary>
    internal static readonly string[] ArgumentNames =
        ["project", "fields", "complete", "sort", "perpage", "offset", "limit"];

    /// <summary>Always included, whatever fields were asked for: every crawl's start time and duration.</summary>
    private static readonly string[] defaultFields = ["created", "time"];

    /// <summary>PerPage's default and ceiling. Each crawl's report is about 2 KB.</summary>
    private const uint defaultPerPage = 5;
    /// <summary>
    /// Passed with defaultPerPage to ReadPerPage, which receives the warnings list.
    /// </summary>
    private const uint maxPerPage = 100;

    public override string Name => ToolName;

    public override string Title => "WelbeTor crawl history";

    public override Task<string> GetDescription(CancellationToken cancellationToken)
        => Task.FromResult(toolDescription);

    public override async Task<JsonObject> GetSchema(CancellationToken cancellationToken)
    {
        // The projects are read every time the schema is built, so the project property lists
        // whatever exists at that moment.
        List<Project> projects = await new Models.Projects().All();

        JsonObject properties = new()
        {
            ["project"] = ProjectProperty(projects),
            ["fields"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["enum"] = ToJsonArray(InputChoices.ApiCrawlsFields) },
                ["description"] = fieldsDescription.Replace("{fields}", string.Join(", ", InputChoices.ApiCrawlsFields)),
            },
            ["complete"] = new JsonObject
            {
                ["enum"] = ToJsonArray(InputChoices.ApiCrawlsComplete),
                ["default"] = "any",
                ["description"] = completeDescription,
            },
            ["sort"] = new JsonObject
            {
                ["enum"] = ToJsonArray(InputChoices.ApiCrawlsSort),
                ["default"] = defaultSort,
                ["description"] = sortDescription,
            },
            ["perpage"] = new JsonObject { ["type"] = "integer", ["description"] = perPageDescription },
            ["offset"] = new JsonObject { ["type"] = "integer", ["description"] = offsetDescription },
        };
        // No property is marked required, but CallAsync still returns ResolveProject's error when
        // no project can be resolved.
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray(),
        };
    }

    public override async Task<CallToolResult> CallAsync(Arguments arguments, CancellationToken cancellationToken)
    {
        List<string> warnings = [];
        WarnUnknownArguments(arguments, ArgumentNames, warnings);

        (Project? project, string error) = await ResolveProject(arguments);
        // When resolution fails, the error is returned before any field, sort or Api work is done.
        if (project is null)
        {
            return ErrorResult(error);
        }

        // The requested choices come first, then created and time are appended, and Distinct
        // removes repeats. For example, ["time", "report"] gives ["time", "report", "created",
        // "time"], which Distinct reduces to ["time", "report", "created"].
        List<string> fields = [.. ReadChoices(arguments, "fields", InputChoices.ApiCrawlsFields, warnings).Concat<string>(defaultFields).Distinct()];
        // Only the exact strings complete and incomplete narrow the query. The any default, and
        // whatever else ReadChoice returns, falls through to CrawlCompleteStatus.Any.
        CrawlCompleteStatus complete = ReadChoice(arguments, "complete", InputChoices.ApiCrawlsComplete, "any", warnings) switch
        {
            "complete" => CrawlCompleteStatus.Complete,
            "incomplete" => CrawlCompleteStatus.Incomplete,
            _ => CrawlCompleteStatus.Any,
        };
        (CrawlSortField sortField, CrawlSortDirection direction) =
            CrawlSortHelper.GetSortableSplitProperties(ReadChoice(arguments, "sort", InputChoices.ApiCrawlsSort, defaultSort, warnings));

        Api api = new();
        // An absent offset becomes 0, the first page. The per-page count comes from ReadPerPage
        // using the default of 5 and the ceiling of 100.
        JsonObject envelope = await api.GetCrawls(string.Empty, project.Id, complete, fields,
            arguments.GetUInt("offset") ?? 0, ReadPerPage(arguments, defaultPerPage, maxPerPage, warnings),
            sortField, direction);

        // The project's crawl now, and how the last service crawl went.
        if (envelope["__meta__"] is JsonObject meta)
        {
            // Added after the query and computed from the session and from ProjectCounts, not from
            // the crawl rows returned.
            meta["state"] = await ReadState(project);
            (string mode, bool running, string? said, bool error)? run = CrawlSession.ServiceRunFor(project.Id);
            // ServiceRunFor gives null when there is no service run to report, and then
            // serviceCrawl is left out of __meta__ entirely.
            if (run is not null)
            {
                // The tuple is copied field by field, and said may be written as JSON null.
                meta["serviceCrawl"] = new JsonObject
                {
                    ["mode"] = run.Value.mode,
                    ["running"] = run.Value.running,
                    ["said"] = run.Value.said,
                    ["error"] = run.Value.error,
                };
            }
        }

        return JsonResult(envelope, warnings);
    }

    /// <summary>
    /// A running session wins over stored counts. Only when no crawl is running for this project,
    /// or the running mode is null or targets the whole project, are the counts loaded and mapped.
    /// </summary>
    private static async Task<string> ReadState(Project project)
    {
        if (CrawlSession.IsRunningFor(project.Id))
        {
            CrawlMode? mode = CrawlSession.RunningMode;
            if (mode is not null && mode.Target != CrawlTarget.Project)
            {
                // Inspect gives inspecting. Any other non-project target gives refreshing followed
                // by the mode's Name, so a mode named search yields refreshing search.
                return mode.Target == CrawlTarget.Inspect ? "inspecting" : "refreshing " + mode.Name;
            }
        }

        ProjectCounts counts = new(project);
        // The counts are loaded before GetProjectState reads them.
        await counts.Get();
        // Any state besides Active, Paused and Completed reads as not crawled.
        return counts.GetProjectState() switch
        {
            ProjectState.Active => "crawling",
            ProjectState.Paused => "paused",
            ProjectState.Completed => "complete",
            _ => "not crawled",
        };
    }
}

/// <summary>Deletes a project and everything stored with it, or only what a linked search or analytics
/// service loaded for it. Refused while the project is crawling.</summary>
internal sealed class ToolDelete : ToolBase
{
    public const string ToolName = "welbetor_delete";

    private const string toolDescription =
        "Deletes a project and everything stored with it: every crawl, page and report. There is no "
        + "undo, so confirm the project with the user first. To start a project's crawl over, "
        + "welbetor_crawler crawl with mode new does that and keeps the project. With search or "
        + "analytics true, only that linked service's loaded data goes (search: clicks, impressions "
        + "and inspections; analytics: views and the rest), the project and its link stay, and a "
        + "crawl with mode search or analytics loads it again from what the service still keeps. "
        + "Refused while the project is crawling, and while the user has the WelbeTor app open "
        + "(the app has the crawl database then, it's not an error to retry): tell the user, and "
        + "offer to have them delete it in the app, or to close the app so you can.";

    /// <summary>
    /// {projects} is replaced in GetSchema with ListProjects over every project, so the caller sees
    /// each valid id and name.
    /// </summary>
    private const string projectDescription = "The project to delete, by id or name. Always required. Projects: {projects}.";

    internal static readonly string[] ArgumentNames = ["project", "search", "analytics"];

    public override string Name => ToolName;

    public override string Title => "Delete WelbeTor project";

    /// <summary>
    /// Marked destructive and idempotent: repeating the same delete leaves the same end state.
    /// </summary>
    protected override ToolAnnotations Annotations => new()
    {
        ReadOnlyHint = false,
        DestructiveHint = true,
        IdempotentHint = true,
        OpenWorldHint = false,
    };

    public override Task<string> GetDescription(CancellationToken cancellationToken)
        => Task.FromResult(toolDescription);

    public override async Task<JsonObject> GetSchema(CancellationToken cancellationToken)
    {
        List<Project> projects = await new Models.Projects().All();

        JsonObject properties = new()
        {
            ["project"] = new JsonObject
            {
                ["type"] = new JsonArray("integer", "string"),
                ["description"] = projectDescription.Replace("{projects}", ListProjects(projects)),
            },
            ["search"] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] = "Clear the search service's loaded data instead, the project stays.",
            },
            ["analytics"] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] = "Clear the analytics service's loaded data instead, the project stays.",
            },
        };
        // project is the only required argument, while search and analytics are optional booleans.
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray("project"),
        };
    }

    public override async Task<CallToolResult> CallAsync(Arguments arguments, CancellationToken cancellationToken)
    {
        List<string> warnings = [];
        WarnUnknownArguments(arguments, ArgumentNames, warnings);

        // A missing or blank project gets its own error that lists every project, so the caller
        // can pick one without a separate welbetor_projects call.
        if (string.IsNullOrWhiteSpace(arguments.GetString("project")))
        {
            // Every project is read again here, so the error lists them as they are now rather
            // than as the schema last showed them.
            List<Project> all = await new Models.Projects().All();
            return ErrorResult("project is required. Projects: " + ListProjects(all) + ".");
        }
        (Project? project, string error) = await ResolveProject(arguments);
        if (project is null)
        {
            return ErrorResult(error);
        }

        // Built once and used for two refusals: the running check below and TryBeginWrite.
        string busy = project.Name + " is crawling. Pause it with welbetor_crawler first.";
        // Checked before any lock is taken, so this refusal leaves nothing to release.
        if (CrawlSession.IsRunningFor(project.Id))
        {
            return ErrorResult(busy);
        }

        // Take the database write lock, then the app's write slot; the lock is released if the second fails.
        string? writeLocked = DatabaseWriteLock.TryAcquire("to manage crawls and projects through MCP");
        // A non-null result is the refusal message. Nothing is held yet, so the call can simply
        // return it.
        if (writeLocked is not null)
        {
            return ErrorResult(writeLocked);
        }
        // Null means the slot was granted. On refusal the database lock is already held and the
        // finally block has not been entered yet, so the lock is released by hand just below.
        string? app = CrawlSession.TryBeginWrite(project, busy);
        if (app is not null)
        {
            DatabaseWriteLock.Release();
            return ErrorResult(app);
        }

        // From here on, both the slot and the lock are held. The finally block gives them up in
        // reverse order, whether the delete succeeds or throws.
        try
        {
            List<AuxiliaryFamily> clear = [];
            // Only an explicit true counts; a false or missing flag adds nothing. Both flags can
            // be set, which clears both families in one call.
            if (arguments.GetBool("search") is true)
            {
                clear.Add(AuxiliaryFamily.Search);
            }
            if (arguments.GetBool("analytics") is true)
            {
                clear.Add(AuxiliaryFamily.Analytics);
            }

            Api api = new();
            // With no flag set, the whole project is deleted. Otherwise only the listed families'
            // data goes, and the project remains.
            JsonObject result = clear.Count == 0 ? await api.DeleteProject(project.Id) : await api.DeleteAuxiliary(project.Id, clear);

            // The deleted project's resources went with it: clear the response cache so a search URL for
            // the same project can't answer from entries left over from before.
            ApiCache.Clear();
            return JsonResult(result, warnings);
        }
        finally
        {
            // The app's write slot is ended before the database lock is released, the reverse of
            // the order they were taken in.
            CrawlSession.EndWrite(project.Id);
            DatabaseWriteLock.Release();
        }
    }
}
