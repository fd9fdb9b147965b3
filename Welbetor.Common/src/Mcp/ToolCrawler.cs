/*
 * Serves one MCP tool that creates, configures, crawls and pauses projects, picking the handler
 * from the lowercased action argument. Argument names, schema properties and what ReadOption looks
 * up all come from OptionName over ProjectUpdateRequest.Options, so the three stay in step.
 * Warnings gathered along the way are returned with the handler's JSON result. An update parses
 * everything before taking the database write lock and then the crawl session's write slot, and
 * releases both in a finally. A crawl is handed to CrawlSession, which keeps running after this
 * tool has answered, and pause and update consult the same static session state.
 */
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using Welbetor.Cli;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Project = Welbetor.Models.Project;

namespace Welbetor.Mcp;

// Manages projects and their crawls. Update and crawl share one schema: project, mode when crawling,
// and the crawl options as arguments, under their own names.
internal sealed class ToolCrawler : ToolBase
{
	public const string ToolName = "welbetor_crawler";

	/// <summary>
	/// Returned unchanged by GetDescription, so this text is all the calling agent learns about the
	/// tool's actions and their rules.
	/// </summary>
	private const string toolDescription = "Creates, configures and crawls WelbeTor projects, the same as the app and the cli. " +
	"action create: a new project from name and urls. One url crawls that site (or the directory " +
	"below it, https://example.com/blog/ stays in /blog/); several urls, one per line, make a list project " +
	"that fetches exactly those pages. " +
	"action update: change the name, a list project's urls, or any crawl option, given by its own name " +
	"as an argument (crawler-crawl-delay: 1). Only what is given changes; the response has every option's " +
	"current value under config. An update given only the project is how to read them: it changes nothing, " +
	"and works while the app is open. An empty string clears a text option. The " +
	"authorization and x-auth-token header values read back masked, as the app shows them (Bearer eyJh•••9fQ4), " +
	"and a masked value sent back leaves them as they are. " +
	"Linking a service:set crawler-search-type (gsc, bing) or crawler-analytics-type (ga, matomo, with " +
	"crawler-analytics-url), and give its credential as crawler-search-key or crawler-analytics-key: a " +
	"Google service account key's JSON, a Bing API key, a Matomo auth token. Prefer @ and the path to a " +
	"file holding it (@/path/to/key.json), read locally, so the secret never enters the conversation. " +
	"The key is checked with the service before anything is saved; then the property matching the " +
	"project's url is set for you, unless the update names one. connected in the response says what each " +
	"key did and lists the properties it can read; services says, per family, the service, whether a key " +
	"is saved and for which account (never the key), and what is loaded: when, how many pages, and " +
	"inspection. An empty key logs out. " +
	"action crawl: starts crawling and returns at once, the crawl runs in the background. mode new starts " +
	"over and replaces the project's stored crawl, continue resumes a paused one, auto (default) continues " +
	"a paused crawl and otherwise starts new. mode search or analytics refreshes a linked service's data " +
	"over the last crawl without recrawling the site, and inspect continues search console's URL " +
	"inspection, up to 2000 pages a day; welbetor_crawls' __meta__.serviceCrawl says how it went. " +
	"One crawl runs at a time. Follow it with welbetor_crawls (perpage 1): complete true means done, and " +
	"welbetor_report and welbetor_search read it as it fills. A site of a few hundred pages takes " +
	"minutes, thousands take longer; crawl options like crawler-crawl-delay and crawler-thread-model set " +
	"the pace. " +
	"action pause: stops the running crawl where it is, crawl with mode continue picks it up; it stops an " +
	"inspect, keeping what was answered, and waits out a refresh. When the conversation ends, a running " +
	"crawl pauses, and the app or a later crawl with mode continue picks it up. " +
	"The WelbeTor app and this tool share one crawl database and take turns writing it. While the user " +
	"has the app open, update and crawl are refused (create, pause and an update that only reads still " +
	"work): that is the app keeping its place, not an error to retry. Tell the user, and offer the two " +
	"ways on: they run the crawl or make the change in the app (name the project and the setting for " +
	"them), or they close the app and you manage projects and crawls from here. Reading, reports and " +
	"search work either way. While a crawl from here is running the app won't open, it tells the user to " +
	"check for MCP/CLI crawling activity: pause the crawl when they want the app back.";

	private const string actionDescription = "What to do: create, update, crawl or pause.";

	/// <summary>
	/// The {projects} placeholder is filled in GetSchema with the list of projects that exist at
	/// the time the schema is built.
	/// </summary>
	private const string projectDescriptionWrite = "update, crawl: the project, by id or name. Required " +
	"when more than one project exists. Projects: {projects}.";

	private const string nameDescription = "create: the project name (required). update: a new name.";

	private const string urlsDescription = "create (required): the url to crawl, or several, one per line, " +
	"for a list project. update: a list project's urls, replacing them all. " +
	"A site project's url can't change, create another project instead.";

	private const string modeDescription = "crawl: what to crawl. The site: new starts over, continue " +
	"resumes a paused crawl, auto (default) picks. A linked service over the last crawl: search or " +
	"analytics refreshes its data, inspect asks search console for the index status of more pages.";

	private const string pathExclusionsDescription = "Paths the crawl skips, one per line, replacing the " +
	"list. A plain entry matches the start of the path (/private/); regex: before a pattern matches " +
	"anywhere (regex:\\?page=\\d+). An empty string clears.";

	/// <summary>
	/// Used both as the schema enum for action and in the error messages listing the valid actions.
	/// </summary>
	private static readonly string[] actions = { "create", "update", "crawl", "pause" };

	/// <summary>
	/// Every argument name the tool knows. WarnIgnored only reports names found here; unknown names
	/// are left to WarnUnknownArguments.
	/// </summary>
	internal static readonly string[] ArgumentNames = BuildArgumentNames();

	// The header values read back masked; a masked value sent back is ignored.
	private static readonly Flag[] maskedOptions = { Flags.CrawlerHeadersAuthorization, Flags.CrawlerHeadersXAuthToken };
	/// <summary>
	/// Strips every leading hyphen, so a flag name like --crawler-crawl-delay becomes the argument
	/// crawler-crawl-delay.
	/// </summary>
	static string OptionName(Flag flag) => flag.Name.TrimStart('-');

	static string[] BuildArgumentNames()
	{
		// The five fixed arguments come first, followed by one entry per crawl option.
		List<string> names = new() { "action", "project", "name", "urls", "mode" };
		names.AddRange(ProjectUpdateRequest.Options.Select(OptionName));
		return names.ToArray();
	}

	public override string Name => ToolName;

	public override string Title => "WelbeTor crawler";

	/// <summary>
	/// A new annotations object is built on each access.
	/// </summary>
	protected override ToolAnnotations Annotations => new ToolAnnotations
	{
		ReadOnlyHint = false,
		DestructiveHint = false,
		// Changing an option is idempotent, starting a crawl isn't.
		IdempotentHint = false,
		OpenWorldHint = true
	};

	public override Task<string> GetDescription(CancellationToken cancellationToken) => Task.FromResult(toolDescription);

	public override async Task<JsonObject> GetSchema(CancellationToken cancellationToken)
	{
		// Projects are read on every schema request, so the project list in the description is
		// current whenever the schema is fetched.
		var projects = await new Models.Projects().All();
		JsonObject optionProperties = new()
		{
			["action"] = new JsonObject { ["enum"] = ToJsonArray(actions), ["description"] = actionDescription },
			["project"] = new JsonObject { ["type"] = new JsonArray("integer", "string"), ["description"] = projectDescriptionWrite.Replace("{projects}", ListProjects(projects)) },
			["name"] = new JsonObject { ["type"] = "string", ["description"] = nameDescription },
			["urls"] = new JsonObject { ["type"] = "string", ["description"] = urlsDescription },
			["mode"] = new JsonObject { ["enum"] = ToJsonArray(InputChoices.CrawlerMode), ["description"] = modeDescription }
		};
		// The crawl options, under their own names.
		foreach (Flag option in ProjectUpdateRequest.Options)
		{
			// Keyed by the same OptionName that ReadOption looks up, so each option offered in the
			// schema is also accepted by update.
			optionProperties[OptionName(option)] = OptionSchema(option);
		}

		return new JsonObject
		{
			["type"] = "object",
			["properties"] = optionProperties,
			["required"] = new JsonArray("action")
		};
	}

	static JsonObject OptionSchema(Flag option)
	{
		// The type is chosen from the comma-separated Vals. For example, "true,false" gives
		// boolean; "1,2,4" gives number, with " One of 1, 2, 4." added to the description;
		// "gsc,bing" gives an enum; empty Vals gives string.
		string description = option == Flags.CrawlerPathExclusions ? pathExclusionsDescription : option.Desc;
		if (option.Licensed)
			description = (description + " Paid license.").Trim();

		JsonObject schema = new();
		if (option.Vals.Length > 0)
		{
			string[] values = option.Vals.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			if (values.All(value => value == "true" || value == "false"))
			{
				schema["type"] = "boolean";
			}
			else if (values.All(value => double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out _)))
			{
				schema["type"] = "number";
				description = (description + " One of " + string.Join(", ", values) + ".").Trim();
			}
			else
			{
				schema["enum"] = ToJsonArray(values);
			}
		}
		else
		{
			schema["type"] = "string";
		}

		// An empty description is omitted rather than sent as an empty string.
		if (description.Length > 0)
		{
			schema["description"] = description;
		}

		return schema;
	}

	public override async Task<CallToolResult> CallAsync(Arguments arguments, CancellationToken cancellationToken)
	{
		List<string> warnings = new();
		WarnUnknownArguments(arguments, ArgumentNames, warnings);

		// Lowercased, so Create and CRAWL match; a missing action and an unknown one get different
		// errors.
		string? action = arguments.GetString("action")?.ToLowerInvariant();
		switch (action)
		{
			case "create":
				return await CreateAsync(arguments, warnings);

			case "update":
				return await UpdateAsync(arguments, warnings, cancellationToken);

			case "crawl":
				return await CrawlAsync(arguments, warnings);

			case "pause":
				return await PauseAsync(warnings);

			case null:
				return ErrorResult($"action is required: {string.Join(", ", actions)}.");

			default:
				return ErrorResult($"No action {action}. Actions: {string.Join(", ", actions)}.");
		}
	}

	private async Task<CallToolResult> CreateAsync(Arguments arguments, List<string> warnings)
	{
		string? name = arguments.GetString("name");
		string? urls = arguments.GetText("urls");
		// A single url is often sent as a string, a list arrives as an array.
		if (string.IsNullOrWhiteSpace(urls) && arguments.GetStringList("urls", false).Count > 0)
		{
			// Joined with newlines so the line count below treats array items the same way as
			// lines in a string.
			urls = string.Join('\n', arguments.GetStringList("urls", false));
		}

		if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(urls))
		{
			return ErrorResult("create needs name and urls.");
		}

		WarnIgnored(arguments, new[] { "name", "urls", "action" }, "create", warnings);

		// Several urls, one per line, make a list project.
		ProjectType type = urls.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length > 1
			? ProjectType.CrawledList
			: ProjectType.CrawledUrl;
		var api = new ViewModels.Api();
		JsonObject response;
		try
		{
			// created is requested so the repeat check below can read it.
			response = await api.CreateProject(name!, type, urls!,
				["created", "modified", "urls", "type"]);
		}
		catch (ProjectCreateException ex)
		{
			// Only ProjectCreateException becomes an error result; any other exception propagates.
			return ErrorResult(ex.Message);
		}

		// A repeat create answers with the existing project: a created time older than a minute
		// means nothing new was made.
		if (DateTime.TryParse(response["results"]?[0]?["created"]?.GetValue<string>(), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime created)
			&& (DateTime.UtcNow - created.ToUniversalTime()).TotalMinutes > 1)
		{
			// If created is missing or doesn't parse, the check is skipped and the response is
			// returned as a success. A created time 90 seconds old gives 1.5 minutes, which is
			// reported as an existing project; the id falls back to 0 if it is absent.
			return ErrorResult($"A project with that name or url already exists (id: {response["results"]?[0]?["id"]?.GetValue<uint>() ?? 0}). " +
			"Use it, or update it, rather than creating another.");
		}

		return JsonResult(response, warnings);
	}

	private async Task<CallToolResult> UpdateAsync(Arguments arguments, List<string> warnings, CancellationToken cancellationToken)
	{
		// ResolveProject returns either a project or an error message, never both.
		var (project, error) = await ResolveProject(arguments);
		if (project == null)
		{
			return ErrorResult(error!);
		}

		// The same text is passed to TryBeginWrite below, so both refusals read the same way.
		string refusal = $"{project.Name} is crawling. Pause it to change its options, they apply from the " +
			"next crawl or continue.";
		// Checked before the read-only path, so even an update that gives only the project is
		// refused while that project is crawling.
		if (CrawlSession.IsRunningFor(project.Id))
			return ErrorResult(refusal);

		// No names are passed here because update adds name, urls and every option itself. That
		// leaves mode as the only known argument it can warn about, and only when mode isn't auto.
		WarnIgnored(arguments, Array.Empty<string>(), "update", warnings);

		// Parse first, so nothing changes when an argument is refused. A request with nothing set
		// just reads.
		var (request, parseError) = ProjectUpdateRequest.Parse(project, flag => ReadOption(arguments, flag), OptionName);
		if (request == null)
		{
			return ErrorResult(parseError!);
		}

		var api = new ViewModels.Api();
		// The read-only path takes no lock, which is why it still answers while the app holds the
		// database.
		if (request.IsEmpty)
		{
			warnings.Add("nothing to update: give name, urls or an option. Current values are under config");
			return JsonResult(await ProjectWithConfig(api, project), warnings);
		}

		// While the app holds the database, update is refused.
		string? busy = DatabaseWriteLock.TryAcquire("to manage crawls and projects through MCP");
		// TryAcquire returns null on success and a message for the user otherwise.
		if (busy != null)
		{
			return ErrorResult(busy);
		}

		// Acquired after the database lock. On refusal the database lock is released here, because
		// the finally below is not reached.
		string? serviceBusy = CrawlSession.TryBeginWrite(project, refusal);
		if (serviceBusy != null)
		{
			DatabaseWriteLock.Release();
			return ErrorResult(serviceBusy);
		}

		ProjectUpdateResult applied;
		try
		{
			// The finally releases the session write and then the database lock, in reverse order
			// of acquisition. This happens on success, on a caught refusal and on any other
			// exception.
			applied = await request.ApplyAsync(api, project, OptionName, cancellationToken);
		}
		// A value refused while applying.
		catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException)
		{
			// Other exception types propagate, after the finally has released both locks.
			return ErrorResult(ex.Message);
		}
		finally
		{
			CrawlSession.EndWrite(project.Id);
			DatabaseWriteLock.Release();
		}

		// A refusal reported in the result rather than thrown; both locks are already released by
		// this point.
		if (applied.Error != null)
		{
			return ErrorResult(applied.Error);
		}

		// Warnings from the apply step's __meta__ are merged in, and null or empty entries are
		// dropped.
		if (applied.Envelope?["__meta__"]?["warnings"] is JsonArray updateWarnings)
		{
			warnings.AddRange(updateWarnings.Select(warning => warning?.GetValue<string>() ?? "")
				.Where(warning => warning.Length > 0));
		}

		// The name may have changed, re-read the project before reporting it back with the config.
		Project updated = await new Models.Projects().GetById(project.Id) ?? project;
		// Built from the re-read project, so config and services show the settings as they are
		// after the update.
		var result = await ProjectWithConfig(api, updated);
		if (applied.Connected.Count > 0 && result["results"] is JsonArray results && results.Count > 0)
		{
			// Attached to the first result only, and cloned because a JsonNode that already has a
			// parent can't be added to another.
			results[0]!.AsObject()["connected"] = applied.Connected.DeepClone();
		}

		return JsonResult(result, warnings);
	}

	private async Task<CallToolResult> CrawlAsync(Arguments arguments, List<string> warnings)
	{
		var (project, error) = await ResolveProject(arguments);
		if (project == null)
		{
			return ErrorResult(error!);
		}

		// For crawl, only mode is used besides action and project; a mode of auto is never
		// reported as ignored.
		WarnIgnored(arguments, new[] { "mode" }, "crawl", warnings);

		// Checked before the mode is resolved, so a second crawl request for a running project
		// never reaches CrawlSession.StartAsync.
		if (CrawlSession.IsRunningFor(project.Id))
		{
			return ErrorResult($"{project.Name} is already crawling. Follow it with welbetor_crawls.");
		}

		var (mode, modeError, refusal) = await CrawlMode.Resolve(project, arguments.GetString("mode"));
		if (mode == null)
		{
			// The error says what to do, the agent reads it as-is.
			return ErrorResult(modeError!);
		}

		// JavaScript rendering needs Chromium.
		if (mode.Target == CrawlTarget.Project && project.SettingsObject.JavascriptEnabled && !Crawler.RenderGetProxy.IsAvailable())
		{
			// Only a site crawl gets this warning; service refreshes don't render pages. The crawl
			// still starts.
			warnings.Add("JavaScript rendering is configured but Chromium is unavailable, so the crawl uses " +
				"the HTTP crawler");
		}

		// Returns null once the crawl has started; it keeps running after this method returns.
		string? failure = await CrawlSession.StartAsync(project, mode);
		if (failure != null)
		{
			return ErrorResult(failure);
		}

		var api = new ViewModels.Api();
		var result = ViewModels.Api.WrappedRequest("Crawl", new JsonObject { ["project"] = project.Id, ["mode"] = mode.Name });
		// The response only confirms the start: crawling true plus the project's id and name.
		// Progress is read through welbetor_crawls.
		return JsonResult(api.WrapMeta(result, new JsonObject { ["crawling"] = true, ["project"] = new JsonObject { ["id"] = project.Id, ["name"] = project.Name } }), warnings);
	}

	private async Task<CallToolResult> PauseAsync(List<string> warnings)
	{
		// Read before pausing, so the response names the project the pause was aimed at.
		uint? projectId = CrawlSession.RunningProjectId;
		// False means no crawl was running; any last error is used to tell that case apart from a
		// crawl that simply never started.
		if (!await CrawlSession.PauseAsync())
		{
			string? last = CrawlSession.TakeLastError();
			return ErrorResult(last == null
				? "No crawl is running in this session."
				: $"No crawl is running. The last one stopped on an error: {last}");
		}

		var api = new ViewModels.Api();
		var result = ViewModels.Api.WrappedRequest("Pause", new JsonObject { ["project"] = projectId });
		// paused is false when the session still reports running after PauseAsync, and the warning
		// below says so.
		var wrapped = api.WrapMeta(result, new JsonObject { ["paused"] = !CrawlSession.IsRunning });
		if (CrawlSession.IsRunning)
		{
			// The crawl may still be finishing its pause.
			warnings.Add("the crawl is still finishing its pause, check again with welbetor_crawls");
		}

		return JsonResult(wrapped, warnings);
	}

	// null unless the argument was sent. A masked header value sent back is read as absent, so the
	// stored value stays.
	static string? ReadOption(Arguments arguments, Flag flag)
	{
		// Returns null when the argument is absent, which leaves the option unchanged. An empty
		// string is non-null and passes through, which clears a text option.
		string name = OptionName(flag);
		if (!arguments.Has(name))
		{
			return null;
		}

		// numeric is true for options without Vals, the ones the schema types as string; these are
		// read with GetText.
		bool numeric = flag.Vals.Length == 0;
		string? value = numeric ? arguments.GetText(name) : arguments.GetString(name);
		if (value != null && value.Contains("•••") && maskedOptions.Contains(flag))
		{
			// Sending back "Bearer eyJh•••9fQ4" for the authorization header yields null, so the
			// stored value is kept. Other options with ••• are read as given.
			return null;
		}

		// A service credential sent as a JSON object, a Google service account key, is read as its text.
		if (value == null && ProjectUpdateRequest.SecretOptions.Contains(flag))
		{
			value = arguments.GetObjectText(name);
		}

		if (value == null && numeric)
		{
			// An array sent for a free-text option is joined one item per line, so ["/a/", "/b/"]
			// becomes "/a/\n/b/", matching the one-per-line format of path exclusions.
			var list = arguments.GetStringList(name, true);
			value = list.Count > 0 ? string.Join('\n', list) : null;
		}

		return value;
	}

	// The project as the projects list shows it, with its crawl options under config and its linked
	// services under services.
	static async Task<JsonObject> ProjectWithConfig(ViewModels.Api api, Project project)
	{
		// Requests only the given project, with the same fields that create returns.
		var envelope = await api.GetProjects(new List<uint> { project.Id },
			new List<string> { "created", "modified", "urls", "type" });
		// Null settings deserialize from an empty string, and the result is shared by config and
		// services.
		var crawlSettings = ProjectCrawlSettings.Deserialize(project.Settings ?? string.Empty, project);
		if (envelope["results"] is JsonArray all)
		{
			foreach (var entry in all)
			{
				if (entry is JsonObject entryObject)
				{
					// The schema's names, so the config echoed back is what an update accepts. The
					// header values are masked before they leave.
					var values = ProjectUpdateRequest.SettingsJson(crawlSettings, OptionName);
					foreach (var flag in maskedOptions)
					{
						string? value = values[OptionName(flag)]?.GetValue<string>();
						// Empty header values stay empty, so an unset header isn't shown as
						// masked.
						if (value != null && value.Length > 0)
						{
							values[OptionName(flag)] = DisplayMask.Secret(value);
						}
					}

					entryObject["config"] = values;
					entryObject["services"] = await ProjectUpdateRequest.AuxiliaryJson(project, crawlSettings);
				}
			}
		}

		return envelope;
	}

	// Warns about known arguments the action doesn't use.
	static void WarnIgnored(Arguments arguments, string[] usedNames, string action, List<string> warnings)
	{
		// Compared case-insensitively. action and project are always treated as used, so they
		// never produce an ignored warning.
		HashSet<string> used = new(usedNames, StringComparer.OrdinalIgnoreCase) { "action", "project" };
		if (action == "update")
		{
			used.UnionWith(["name", "urls"]);
			used.UnionWith(ProjectUpdateRequest.Options.Select(OptionName));
		}

		// Example: a crawl given name "x" and mode "new" warns "ignored, not used by crawl: name",
		// because mode is used by crawl and name isn't.
		var ignored = arguments.Names
			.Where(name => !used.Contains(name) && ArgumentNames.Contains(name, StringComparer.OrdinalIgnoreCase))
			.Where(name => !name.Equals("mode", StringComparison.OrdinalIgnoreCase) || !string.Equals(arguments.GetString(name), "auto", StringComparison.OrdinalIgnoreCase))
			.ToList();
		if (ignored.Count > 0)
		{
			warnings.Add($"ignored, not used by {action}: {string.Join(", ", ignored)}");
		}
	}
}
