/*
 * Turns the options of a project update into a set of optional changes, checks them against the
 * project, then saves them and links or unlinks the search and analytics services. Parse fills a
 * new instance through ParseInto. ParseInto reads each option through the caller's read callback,
 * sets the matching nullable property only when that option was given, and returns the first error
 * it meets. ApplyAsync checks every given key before anything is saved, hands the name, the urls
 * and ApplyTo to the api's UpdateProject, and only afterwards keeps keys, logs out, and picks or
 * clears properties. SettingsJson and AuxiliaryJson render a project's stored settings and linked
 * services as JSON for output.
 */
using Welbetor.Auxiliary;
using Welbetor.Cli;
using Welbetor.Models;
using Welbetor.Utils;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welbetor.ViewModels;

/// <summary>
/// The options of <c>welbetor project update</c>, validated and ready to apply.
/// </summary>
internal sealed class ProjectUpdateRequest
{
	/// <summary>The crawler options the verb sets.</summary>
	public static readonly Flag[] Options = [.. VerbsSchema.Update.Where(flag => flag.Name.StartsWith("--crawler-", StringComparison.Ordinal))];

	/// <summary>The credential options.</summary>
	public static readonly Flag[] SecretOptions = [Flags.CrawlerSearchKey, Flags.CrawlerAnalyticsKey];

	// A key file's bigger than any key or token, so a wrong file is not read whole.
	private const int maxKeyFileBytes = 64 * 1024;

	/// <summary>
	/// Null when the name option is absent or blank. A blank name does not go through Value, so on
	/// its own it leaves IsEmpty true. Each nullable property below follows the same rule: null
	/// means keep what the project has stored.
	/// </summary>
	public string? Name { get; private set; }

	/// <summary>
	/// Holds the raw option text when it is not blank; null leaves the stored urls alone.
	/// </summary>
	public string? Urls { get; private set; }

	public ProjectCrawlThreadModel? ThreadModel { get; private set; }

	public ProjectExternalPageHandling? ExternalPages { get; private set; }

	public ProjectAssetHandling? AssetHandling { get; private set; }

	/// <summary>
	/// When set, one of the values from GetCrawlDelayOptions, matched exactly by ReadNumber.
	/// </summary>
	public double? CrawlDelay { get; private set; }

	public double? NetworkTimeout { get; private set; }

	public bool? SitemapEnabled { get; private set; }

	/// <summary>
	/// Already normalized against the project's first valid uri; ParseInto rejects a value that
	/// does not normalize.
	/// </summary>
	public string? SitemapUrl { get; private set; }

	public bool? JavascriptEnabled { get; private set; }

	/// <summary>
	/// Written to JavascriptTimeoutPostRendered by ApplyTo.
	/// </summary>
	public double? JavascriptTimeout { get; private set; }

	/// <summary>
	/// Kept unparsed. An empty string removes the header in SetHeader, and any other value sets or
	/// adds it.
	/// </summary>
	public string? HeaderAuthorization { get; private set; }

	public string? HeaderXAuthToken { get; private set; }

	public string? HeaderUserAgent { get; private set; }

	/// <summary>
	/// Written to FollowRelNoFollow by ApplyTo.
	/// </summary>
	public bool? FollowAll { get; private set; }

	public bool? IndexMetaNoRobots { get; private set; }

	public string? Rewrites { get; private set; }

	/// <summary>
	/// Replaces the stored list as a whole when set; an empty list clears it.
	/// </summary>
	public List<ProjectCrawlSettingsDisallow>? PathExclusions { get; private set; }

	public SearchType? SearchType { get; private set; }

	public string? SearchProperty { get; private set; }

	public bool? SearchInspect { get; private set; }

	/// <summary>
	/// Converted from the double that ReadNumber returns; the valid options are whole numbers of
	/// days.
	/// </summary>
	public int? SearchDays { get; private set; }

	public AnalyticsType? AnalyticsType { get; private set; }

	public string? AnalyticsProperty { get; private set; }

	/// <summary>
	/// Null when the option is absent, empty when it was given empty, and otherwise the normalized
	/// https address.
	/// </summary>
	public string? AnalyticsUrl { get; private set; }

	public int? AnalyticsDays { get; private set; }

	/// <summary>
	/// The key text, or the trimmed content of the file named after an @. An empty string means log
	/// out of the search service.
	/// </summary>
	public string? SearchKey { get; private set; }

	public string? AnalyticsKey { get; private set; }

	/// <summary>True while the request names no option at all.</summary>
	public bool IsEmpty { get; private set; } = true;

	/// <summary>Reads the project-level and crawler options out of a request body, validated against the project.</summary>
	public static (ProjectUpdateRequest? options, string? error) Parse(Models.Project project, Func<Flag, string?> read, Func<Flag, string> label)
	{
		// The instance only escapes when ParseInto found no error, so callers never see a
		// half-filled request.
		ProjectUpdateRequest update = new();
		string? error = update.ParseInto(project, read, label);

		return error is null
			? (update, null)
			: (null, error);
	}

	/// <summary>Saves the changes and reports which of them applied; <paramref name="label"/> names the options in the messages.</summary>
	public async Task<ProjectUpdateResult> ApplyAsync(Api api, Models.Project project, Func<Flag, string> label, CancellationToken cancellationToken)
	{
		// Stored settings are only consulted to find the service and the Matomo address when the
		// update itself does not give them.
		ProjectCrawlSettings stored = ProjectCrawlSettings.Deserialize(project.Settings ?? string.Empty, project);
		List<KeyToKeep> keys = [];

		// First pass: every given key is checked against its service before anything is saved. Any
		// failure returns before UpdateProject runs, so the project stays as it was.
		foreach ((Flag flag, AuxiliaryFamily family, string? key) in Keys())
		{
			// Null means the key was not given. Empty means log out, which the second loop below
			// handles once the save has succeeded.
			if (string.IsNullOrEmpty(key))
			{
				continue;
			}

			// The update's own type wins; without one, the stored type decides. A null result
			// means no service is chosen in either place.
			AuxiliaryService? service = ServiceFor(family, stored);

			if (service is null)
			{
				// For example, a search key given with no search type here or stored yields a
				// message naming the search type option and "gsc or bing".
				Flag kind = family == AuxiliaryFamily.Search ? Flags.CrawlerSearchType : Flags.CrawlerAnalyticsType;
				string choices = family == AuxiliaryFamily.Search ? "gsc or bing" : "ga or matomo";

				return ProjectUpdateResult.Failed($"{label(flag)} needs a service: set {label(kind)} to {choices}, in this update or before it.");
			}

			// A non-empty address in the update wins. A null or empty one falls back to the stored
			// address. The address is passed to the check for search keys too.
			string instance = string.IsNullOrEmpty(AnalyticsUrl) ? stored.AnalyticsUrl : AnalyticsUrl;

			if (service == AuxiliaryService.Matomo && string.IsNullOrEmpty(instance))
			{
				return ProjectUpdateResult.Failed(label(flag) + " needs the Matomo address: set " + label(Flags.CrawlerAnalyticsUrl) + ", in this update or before it.");
			}

			AuxiliaryCheck check = await Linking.Check(project, service.Value, key, instance, "then update again", cancellationToken);

			// Null Properties marks a failed check; its reason is folded onto one line so the
			// message stays a single line.
			if (check.Properties is null)
			{
				return ProjectUpdateResult.Failed(label(flag) + ": " + OneLine(check.Said) + " Nothing was changed.");
			}

			// The check is kept with the key, so the second phase reuses its account, match and
			// property list without checking again.
			keys.Add(new(flag, family, service.Value, key, check));
		}

		// Settings are only sent when some crawler option was given. Unapplied reports options the
		// saved settings did not take as set.
		JsonObject envelope = await api.UpdateProject(
			project.Id,
			Name,
			Urls,
			HasSettings ? ApplyTo : null,
			readback => Unapplied(readback, label));

		// No key left until every check passed, and held until the save succeeded, so a request
		// that failed half way leaves what it sent unsaved rather than live.
		if (keys.Count == 0 && Keys().All(entry => entry.Credential is null))
		{
			// Neither key option was given at all, so there is nothing to keep or forget and the
			// result lists no connections.
			return new(envelope, null, []);
		}

		// The project is reloaded so keys, forgets and the property changes build on what was just
		// saved. If the reload finds nothing, the passed project is used.
		Models.Project? saved = await new Models.Projects().GetById(project.Id);
		Models.Project current = saved ?? project;
		ProjectCrawlSettings settings = ProjectCrawlSettings.Deserialize(current.Settings ?? string.Empty, current);
		JsonArray connected = [];
		// Set when a property is chosen or cleared, which calls for a second settings save at the
		// end.
		bool primed = false;

		foreach (KeyToKeep key in keys)
		{
			// A false result still lets the key work in this process; the report says so instead
			// of failing.
			bool kept = await Linking.Keep(current, key.Service, key.Credential, cancellationToken);
			string said = OneLine(key.Check.Said);
			string? chosen = null;

			// When the update did not name the property itself, the check's match fills it, or an
			// empty id clears it. For example, a search key whose check matched property "p1" sets
			// the search property to "p1".
			if (!NamesProperty(key.Family))
			{
				chosen = key.Check.Matched?.Id ?? string.Empty;
				SetProperty(settings, key.Family, chosen);
				primed = true;
				said += key.Check.Matched is not null
					? $" {label(PropertyFlag(key.Family))} set to {chosen}, the one matching the project's url."
					: " " + label(PropertyFlag(key.Family)) + " cleared, nothing matched: set it to one of the properties.";
			}

			if (!kept)
			{
				said += " The key could not be saved, it works until this process ends.";
			}

			JsonArray listed = [];

			// Properties is non-null here because keys with a null list returned at the failure
			// check above. At most 100 are listed.
			foreach (AuxiliaryProperty property in key.Check.Properties!.Take(100))
			{
				listed.Add(new JsonObject { ["id"] = property.Id, ["name"] = property.Name });
			}

			// An empty account is written as null, so the output shows no account rather than an
			// empty string.
			connected.Add(new JsonObject
			{
				["option"] = label(key.Flag),
				["service"] = key.Service.ToString().ToLowerInvariant(),
				["account"] = key.Check.Account == string.Empty ? null : key.Check.Account,
				["kept"] = kept,
				["propertySet"] = chosen,
				["properties"] = listed,
				["said"] = said,
			});
		}

		// Second pass: handles log-outs, after the save and after any kept keys.
		foreach ((Flag flag, AuxiliaryFamily family, string? key) in Keys())
		{
			// Only an explicitly empty key reaches the forget below; null (not given) and real
			// keys skip it.
			if (key != string.Empty)
			{
				continue;
			}

			await Linking.Forget(current, family);

			string left = "Logged out, the data already loaded stays.";

			// A property the update names is left to ApplyTo; otherwise the now-unlinked property
			// is cleared.
			if (!NamesProperty(family))
			{
				SetProperty(settings, family, string.Empty);
				primed = true;
				left += " " + label(PropertyFlag(family)) + " cleared.";
			}

			connected.Add(new JsonObject { ["option"] = label(flag), ["said"] = left });
		}

		// Settings are only written a second time when this method changed a property; otherwise
		// the settings from UpdateProject stand.
		if (primed)
		{
			await settings.SaveConfiguration(current);
		}

		return new(envelope, null, connected);
	}

	/// <summary>One line for a check's reason, so it cannot carry a line break into the rendering.</summary>
	private static string OneLine(string said)
		=> said.Replace("\r", string.Empty).Replace('\n', ' ');

	/// <summary>The linked services' credential options, in the order the result reports them.</summary>
	private (Flag Flag, AuxiliaryFamily Family, string? Credential)[] Keys()
		=> [(Flags.CrawlerSearchKey, AuxiliaryFamily.Search, SearchKey), (Flags.CrawlerAnalyticsKey, AuxiliaryFamily.Analytics, AnalyticsKey)];

	// The one the update decides from, where it says one — else whatever the project keeps.
	private AuxiliaryService? ServiceFor(AuxiliaryFamily family, ProjectCrawlSettings stored)
		=> family switch
		{
			AuxiliaryFamily.Search => Linking.ServiceOf(SearchType ?? stored.SearchType),
			_ => Linking.ServiceOf(AnalyticsType ?? stored.AnalyticsType),
		};

	/// <summary>
	/// True when the update gave the property option, even as an empty string.
	/// </summary>
	private bool NamesProperty(AuxiliaryFamily family)
		=> (family == AuxiliaryFamily.Search ? SearchProperty : AnalyticsProperty) is not null;

	private static Flag PropertyFlag(AuxiliaryFamily family)
		=> family == AuxiliaryFamily.Search ? Flags.CrawlerSearchProperty : Flags.CrawlerAnalyticsProperty;

	/// <summary>
	/// Every family other than Search writes the analytics property.
	/// </summary>
	private static void SetProperty(ProjectCrawlSettings settings, AuxiliaryFamily family, string property)
	{
		if (family == AuxiliaryFamily.Search)
		{
			settings.SearchProperty = property;
		}
		else
		{
			settings.AnalyticsProperty = property;
		}
	}

	/// <summary>A project's linked services, for the JSON <c>extra</c>. Keys, tokens and <c>matomoToken</c> are never here.</summary>
	public static async Task<JsonObject> AuxiliaryJson(Models.Project project, ProjectCrawlSettings crawlSettings)
	{
		// Counts and dates of the data already loaded for each service, read for the project's id.
		AuxiliarySynopsis synopsis = await new ResourcesAuxiliary().GetSynopsis(project.Id);

		// Lowercased enum names; Service compares them against "none" to decide whether to leave a
		// family out.
		string searchService = crawlSettings.SearchType.ToString().ToLowerInvariant();
		string analyticsService = crawlSettings.AnalyticsType.ToString().ToLowerInvariant();
		JsonObject? search = Service(AuxiliaryFamily.Search, searchService, synopsis.SearchUpdated, synopsis.SearchPages, synopsis.SearchOrphans);

		// Inspection figures only appear under a search report that exists and has a last
		// inspection time, written in UTC.
		if (search is not null && synopsis.InspectedLast is { } inspected)
		{
			search["inspection"] = new JsonObject
			{
				["inspected"] = synopsis.Inspected,
				["of"] = synopsis.InspectEligible,
				["indexed"] = synopsis.Indexed,
				["updated"] = inspected.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),
			};
		}

		return new()
		{
			["search"] = search,
			["analytics"] = Service(AuxiliaryFamily.Analytics, analyticsService, synopsis.AnalyticsUpdated, synopsis.AnalyticsPages, synopsis.AnalyticsOrphans),
		};

		// The one report `project list` and the project screen share. A never-linked service is left
		// off, so an unaffected project's projection is unchanged; once linked the account is so the
		// listed options each read the service's actual account rather than the remembered one.
		JsonObject? Service(AuxiliaryFamily family, string service, DateTimeOffset? updated, int pages, int orphans)
		{
			if (service == "none" && updated is null)
			{
				return null;
			}

			(bool linked, string account) = Linking.Status(project, Linking.ServiceOf(crawlSettings, family));
			// The linked state and account come from the service the settings name for this
			// family, not from the synopsis.
			JsonObject? report = new()
			{
				["service"] = service,
				["linked"] = linked,
			};

			// An empty account is left out rather than written empty.
			if (account != string.Empty)
			{
				report["account"] = account;
			}

			// Counts are only reported once the service's data has been loaded, so an unloaded
			// service shows no zeros.
			if (updated is { } when)
			{
				report["updated"] = when.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
				report["pages"] = pages;
				report["orphans"] = orphans;
			}

			return report;
		}
	}

	/// <summary>
	/// A credential option value as given, or read out of the file it names when it opens with <c>@</c>,
	/// so the key need not pass through the shell.
	/// </summary>
	private static (string? value, string? error) ReadKey(string? given, Flag flag, Func<Flag, string> label)
	{
		// Null, empty and plain values pass through unchanged, so an empty key keeps its log-out
		// meaning.
		if (given is null || !given.StartsWith('@'))
		{
			return (given, null);
		}

		// Surrounding spaces and quotes are stripped, e.g. @ "keys/a.txt" gives the path
		// keys/a.txt.
		string path = given[1..].Trim().Trim('"');

		try
		{
			FileInfo info = new(path);

			if (!info.Exists)
			{
				return (null, label(flag) + ": no file at " + path + ".");
			}

			// The length is checked before reading, so a large file is never loaded.
			if (info.Length > maxKeyFileBytes)
			{
				return (null, $"{label(flag)}: {path} is {info.Length:N0} bytes, too big for a key.");
			}

			// Surrounding whitespace and line breaks from the file are dropped from the key.
			string key = File.ReadAllText(path).Trim();

			// A NUL character marks a binary file, which is refused instead of being used as a
			// key.
			return key.Contains('\0')
				? (null, label(flag) + ": " + path + " is a binary file, not a key.")
				: (key, null);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			// Only these file and path errors become messages; any other exception propagates to
			// the caller.
			return (null, $"{label(flag)}: could not read {path} ({exception.Message}).");
		}
	}

	/// <summary>Whether any crawler setting is to change.</summary>
	private bool HasSettings
		=> ThreadModel.HasValue
			|| ExternalPages.HasValue
			|| AssetHandling.HasValue
			|| CrawlDelay.HasValue
			|| NetworkTimeout.HasValue
			|| SitemapEnabled.HasValue
			|| SitemapUrl is not null
			|| JavascriptEnabled.HasValue
			|| JavascriptTimeout.HasValue
			|| HeaderAuthorization is not null
			|| HeaderXAuthToken is not null
			|| HeaderUserAgent is not null
			|| FollowAll.HasValue
			|| IndexMetaNoRobots.HasValue
			|| Rewrites is not null
			|| PathExclusions is not null
			|| SearchType.HasValue
			|| SearchProperty is not null
			|| SearchInspect.HasValue
			|| SearchDays.HasValue
			|| AnalyticsType.HasValue
			|| AnalyticsProperty is not null
			|| AnalyticsUrl is not null
			|| AnalyticsDays.HasValue;

	/// <summary>Writes the given options into the settings, leaving the others as they are.</summary>
	internal void ApplyTo(ProjectCrawlSettings settings)
	{
		// Only the options given overwrite settings; nulls leave the stored values untouched.
		if (ThreadModel is { } threadModel)
		{
			settings.CrawlThreadModel = threadModel;
		}

		if (ExternalPages is { } externalPages)
		{
			settings.ExternalPageHandling = externalPages;
		}

		if (AssetHandling is { } assetHandling)
		{
			settings.AssetHandling = assetHandling;
		}

		if (CrawlDelay is { } crawlDelay)
		{
			settings.CrawlDelay = crawlDelay;
		}

		if (NetworkTimeout is { } networkTimeout)
		{
			settings.NetworkTimeout = networkTimeout;
		}

		if (SitemapEnabled is { } sitemapEnabled)
		{
			settings.SitemapEnabled = sitemapEnabled;
		}

		if (SitemapUrl is not null)
		{
			settings.SitemapUrl = SitemapUrl;
		}

		if (JavascriptEnabled is { } javascriptEnabled)
		{
			settings.JavascriptEnabled = javascriptEnabled;
		}

		if (JavascriptTimeout is { } javascriptTimeout)
		{
			settings.JavascriptTimeoutPostRendered = javascriptTimeout;
		}

		if (FollowAll is { } followAll)
		{
			// The follow-all option is stored as FollowRelNoFollow.
			settings.FollowRelNoFollow = followAll;
		}

		if (IndexMetaNoRobots is { } indexMetaNoRobots)
		{
			settings.IndexMetaNoRobots = indexMetaNoRobots;
		}

		if (Rewrites is not null)
		{
			settings.RewriteUrlArguments = Rewrites;
		}

		if (PathExclusions is not null)
		{
			// The whole disallow list is replaced; entries are not merged with the stored ones.
			settings.CrawlDisallows = PathExclusions;
		}

		if (SearchType is { } searchType)
		{
			settings.SearchType = searchType;
		}

		if (SearchProperty is not null)
		{
			settings.SearchProperty = SearchProperty;
		}

		if (SearchInspect is { } searchInspect)
		{
			settings.SearchInspect = searchInspect;
		}

		if (SearchDays is { } searchDays)
		{
			settings.SearchDays = searchDays;
		}

		if (AnalyticsType is { } analyticsType)
		{
			settings.AnalyticsType = analyticsType;
		}

		if (AnalyticsProperty is not null)
		{
			settings.AnalyticsProperty = AnalyticsProperty;
		}

		if (AnalyticsUrl is not null)
		{
			settings.AnalyticsUrl = AnalyticsUrl;
		}

		if (AnalyticsDays is { } analyticsDays)
		{
			settings.AnalyticsDays = analyticsDays;
		}

		// Headers go through SetHeader so an empty value removes the header instead of storing an
		// empty one.
		if (HeaderAuthorization is not null)
		{
			SetHeader(settings, "Authorization", HeaderAuthorization);
		}

		if (HeaderXAuthToken is not null)
		{
			SetHeader(settings, "X-Auth-Token", HeaderXAuthToken);
		}

		if (HeaderUserAgent is not null)
		{
			SetHeader(settings, "User-Agent", HeaderUserAgent);
		}
	}

	// An empty value removes the header, any other sets or adds it.
	private static void SetHeader(ProjectCrawlSettings settings, string name, string value)
	{
		// The stored header list is edited in place; nothing is written back from here.
		List<ProjectCrawlSettingsHeader> headers = settings.StoredCrawlHeaders;
		// Names match case-insensitively, and only the first match is changed or removed.
		ProjectCrawlSettingsHeader? existing = headers.FirstOrDefault(header => string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase));

		if (string.IsNullOrEmpty(value))
		{
			if (existing is not null)
			{
				headers.Remove(existing);
			}
		}
		else if (existing is not null)
		{
			existing.Value = value;
		}
		else
		{
			headers.Add(new ProjectCrawlSettingsHeader(name, value));
		}
	}

	/// <summary>The options the saved settings did not take as they were set.</summary>
	private IEnumerable<string> Unapplied(ProjectCrawlSettings readback, Func<Flag, string> label)
	{
		// Only the thread model is compared against the readback; the message gives the value that
		// took effect instead.
		if (ThreadModel is { } threadModel && readback.CrawlThreadModel != threadModel)
		{
			yield return $"{label(Flags.CrawlerThreadModel)} was not applied as set (effective: {readback.CrawlThreadModel}).";
		}
	}

	private string? ParseInto(Models.Project project, Func<Flag, string?> read, Func<Flag, string> label)
	{
		string? name = read(Flags.ProjectName);
		Name = string.IsNullOrWhiteSpace(name) ? null : Value(Flags.ProjectName);
		string? urls = read(Flags.Urls);
		Urls = string.IsNullOrWhiteSpace(urls) ? null : Value(Flags.Urls);

		// The license is checked on the raw values before any parsing, so an unlicensed option
		// fails first, even when its value is also invalid.
		List<string> unlicensed = FindUnlicensed(read, label);

		if (unlicensed.Count > 0)
		{
			return $"{string.Join(", ", unlicensed)} {(unlicensed.Count == 1 ? "needs" : "need")} a paid license. See {Utils.Settings.WebsiteBuyUrl}";
		}

		// JavaScript is parsed before the thread model because the standard model check below
		// depends on it.
		string? javascript = Value(Flags.CrawlerJavascriptEnabled);

		if (javascript is not null)
		{
			if (!bool.TryParse(javascript, out bool javascriptEnabled))
			{
				return Invalid(Flags.CrawlerJavascriptEnabled, javascript, ChoiceFormatting.Join(InputChoices.CrawlerBoolean, ", "));
			}

			// Turning rendering on requires the render proxy to be available; turning it off needs
			// no check.
			if (javascriptEnabled && !Crawler.RenderGetProxy.IsAvailable())
			{
				return "JavaScript rendering requires Chromium, not currently installed. Install it in the WelbeTor GUI.";
			}

			JavascriptEnabled = javascriptEnabled;
		}

		string? threadModel = Value(Flags.CrawlerThreadModel);

		if (threadModel is not null)
		{
			// The default value is refused, and the first character must be a letter because
			// Enum.TryParse also accepts numeric text such as "1".
			if (!Enum.TryParse(threadModel, true, out ProjectCrawlThreadModel model) || model == default || !char.IsLetter(threadModel.FirstOrDefault()))
			{
				return Invalid(Flags.CrawlerThreadModel, threadModel, ChoiceFormatting.Join(InputChoices.CrawlerThreadModel, ", "));
			}

			// Standard is refused while JavaScript is on, whether it is turned on in this update
			// or already on in the stored settings.
			if (model == ProjectCrawlThreadModel.Standard
				&& (JavascriptEnabled ?? ProjectCrawlSettings.Deserialize(project.Settings ?? string.Empty, project).JavascriptEnabled))
			{
				return label(Flags.CrawlerThreadModel) + " 'standard' requires " + label(Flags.CrawlerJavascriptEnabled) + " 'false'.";
			}

			ThreadModel = model;
		}

		string? externalPages = Value(Flags.CrawlerExternalPages);

		if (externalPages is not null)
		{
			// The text must also be one of the listed choices, so an enum name missing from that
			// list is refused.
			if (!Enum.TryParse(externalPages, true, out ProjectExternalPageHandling handling) || handling == default || !InputChoices.CrawlerExternalPages.Contains(externalPages.ToLowerInvariant()))
			{
				return Invalid(Flags.CrawlerExternalPages, externalPages, ChoiceFormatting.Join(InputChoices.CrawlerExternalPages, ", "));
			}

			ExternalPages = handling;
		}

		string? pageAssets = Value(Flags.CrawlerPageAssets);

		if (pageAssets is not null)
		{
			// A "+" is spelled "plus" for the enum, so "get+" parses as GetPlus, the same spelling
			// SettingsJson writes back.
			if (!Enum.TryParse(pageAssets.Replace("+", "plus"), true, out ProjectAssetHandling assets) || assets == default || !InputChoices.CrawlerPageAssets.Contains(pageAssets.ToLowerInvariant()))
			{
				return Invalid(Flags.CrawlerPageAssets, pageAssets, ChoiceFormatting.Join(InputChoices.CrawlerPageAssets, ", "));
			}

			AssetHandling = assets;
		}

		string? error;

		(CrawlDelay, error) = ReadNumber(Value(Flags.CrawlerCrawlDelay), Flags.CrawlerCrawlDelay, ProjectCrawlSettings.GetCrawlDelayOptions(), label);

		// Each number must equal one of the offered options exactly; any other value stops parsing
		// with its message.
		if (error is not null)
		{
			return error;
		}

		(NetworkTimeout, error) = ReadNumber(Value(Flags.CrawlerNetworkTimeout), Flags.CrawlerNetworkTimeout, ProjectCrawlSettings.GetNetworkTimeoutOptions(), label);

		if (error is not null)
		{
			return error;
		}

		(JavascriptTimeout, error) = ReadNumber(Value(Flags.CrawlerJavascriptTimeout), Flags.CrawlerJavascriptTimeout, ProjectCrawlSettings.GetJavascriptIdleNetworkOptions(), label);

		if (error is not null)
		{
			return error;
		}

		// The day options are turned into doubles so both day counts can share ReadNumber.
		double[] days = ProjectCrawlSettings.GetAuxiliaryDaysOptions().Select(option => (double)option).ToArray();

		(double? searchDays, error) = ReadNumber(Value(Flags.CrawlerSearchDays), Flags.CrawlerSearchDays, days, label);

		if (error is not null)
		{
			return error;
		}

		(double? analyticsDays, error) = ReadNumber(Value(Flags.CrawlerAnalyticsDays), Flags.CrawlerAnalyticsDays, days, label);

		if (error is not null)
		{
			return error;
		}

		// The cast cannot lose anything, since only values from the integer options get past
		// ReadNumber.
		SearchDays = (int?)searchDays;
		AnalyticsDays = (int?)analyticsDays;

		(SitemapEnabled, error) = ReadBool(Value(Flags.CrawlerSitemapEnabled), Flags.CrawlerSitemapEnabled, label);

		if (error is not null)
		{
			return error;
		}

		string? sitemapUrl = Value(Flags.CrawlerSitemapUrl);

		// Both the sitemap switch and the address are refused for projects whose type is not
		// CrawledUrl.
		if ((SitemapEnabled.HasValue || sitemapUrl is not null) && project.Type != ProjectType.CrawledUrl)
		{
			return "Cannot update sitemap settings for a list project. Only site/directory projects support a sitemap.";
		}

		if (sitemapUrl is not null)
		{
			SitemapUrl = ProjectCrawlSettings.NormalizeSitemapUrl(sitemapUrl, project.GetFirstValidUri());

			if (SitemapUrl is null)
			{
				return "Invalid sitemap URL '" + sitemapUrl + "'. Use a path on the project host, e.g. /sitemap.xml";
			}
		}

		(FollowAll, error) = ReadBool(Value(Flags.CrawlerFollowAll), Flags.CrawlerFollowAll, label);

		if (error is not null)
		{
			return error;
		}

		(IndexMetaNoRobots, error) = ReadBool(Value(Flags.CrawlerIndexMetaNoRobots), Flags.CrawlerIndexMetaNoRobots, label);

		if (error is not null)
		{
			return error;
		}

		(SearchInspect, error) = ReadBool(Value(Flags.CrawlerSearchInspect), Flags.CrawlerSearchInspect, label);

		if (error is not null)
		{
			return error;
		}

		// These values are stored unparsed; an empty string is kept and later clears the stored
		// value.
		HeaderAuthorization = Value(Flags.CrawlerHeadersAuthorization);
		HeaderXAuthToken = Value(Flags.CrawlerHeadersXAuthToken);
		HeaderUserAgent = Value(Flags.CrawlerHeadersUserAgent);
		Rewrites = Value(Flags.CrawlerRewrites);
		SearchProperty = Value(Flags.CrawlerSearchProperty);
		AnalyticsProperty = Value(Flags.CrawlerAnalyticsProperty);

		string? searchType = Value(Flags.CrawlerSearchType);

		if (searchType is not null)
		{
			// The value must be in the listed choices and must also parse as the enum.
			if (!InputChoices.CrawlerSearchType.Contains(searchType.ToLowerInvariant()) || !Enum.TryParse(searchType, true, out SearchType parsedSearch))
			{
				return Invalid(Flags.CrawlerSearchType, searchType, ChoiceFormatting.Join(InputChoices.CrawlerSearchType, ", "));
			}

			SearchType = parsedSearch;
		}

		string? analyticsType = Value(Flags.CrawlerAnalyticsType);

		if (analyticsType is not null)
		{
			if (!InputChoices.CrawlerAnalyticsType.Contains(analyticsType.ToLowerInvariant()) || !Enum.TryParse(analyticsType, true, out AnalyticsType parsedAnalytics))
			{
				return Invalid(Flags.CrawlerAnalyticsType, analyticsType, ChoiceFormatting.Join(InputChoices.CrawlerAnalyticsType, ", "));
			}

			AnalyticsType = parsedAnalytics;
		}

		string? analyticsUrl = Value(Flags.CrawlerAnalyticsUrl);

		if (!string.IsNullOrEmpty(analyticsUrl))
		{
			// Normalizing refuses anything that is not an https address, which returns the error
			// below.
			AnalyticsUrl = AnalyticsMatomo.NormalizeInstanceUrl(analyticsUrl);

			if (AnalyticsUrl is null)
			{
				return $"Invalid {label(Flags.CrawlerAnalyticsUrl)} '{analyticsUrl}'. Use an https address.";
			}
		}
		else
		{
			// A null or empty value is kept as given; an empty one clears the stored address
			// through ApplyTo.
			AnalyticsUrl = analyticsUrl;
		}

		(SearchKey, error) = ReadKey(Value(Flags.CrawlerSearchKey), Flags.CrawlerSearchKey, label);

		if (error is not null)
		{
			return error;
		}

		(AnalyticsKey, error) = ReadKey(Value(Flags.CrawlerAnalyticsKey), Flags.CrawlerAnalyticsKey, label);

		if (error is not null)
		{
			return error;
		}

		// A saved Matomo token stays tied to the address it was given for.
		if (AnalyticsUrl is { Length: > 0 } instance
			&& AnalyticsKey is null
			&& Secrets.Get(project.Id, AuxiliaryFamily.Analytics, "matomoToken") != string.Empty)
		{
			// The saved address is normalized the same way before comparing, so spelling
			// differences alone do not trip the check.
			string savedUrl = ProjectCrawlSettings.Deserialize(project.Settings ?? string.Empty, project).AnalyticsUrl;

			if (instance != AnalyticsMatomo.NormalizeInstanceUrl(savedUrl))
			{
				return $"{label(Flags.CrawlerAnalyticsUrl)}: the saved Matomo token belongs to {savedUrl}. Give {label(Flags.CrawlerAnalyticsKey)} with the new address, or an empty one to log out.";
			}
		}

		// Only CrawledUrl projects can link. The first offending option, in this order, is named;
		// a type equal to the enum default, or an empty key, passes.
		if (project.Type != ProjectType.CrawledUrl)
		{
			Flag? linked = SearchType is { } chosenSearch && chosenSearch != default ? Flags.CrawlerSearchType
				: AnalyticsType is { } chosenAnalytics && chosenAnalytics != default ? Flags.CrawlerAnalyticsType
				: !string.IsNullOrEmpty(SearchKey) ? Flags.CrawlerSearchKey
				: !string.IsNullOrEmpty(AnalyticsKey) ? Flags.CrawlerAnalyticsKey
				: null;

			if (linked is not null)
			{
				return label(linked) + ": linked services are for site/directory projects only, " + project.Name + " is a list project.";
			}
		}

		// One rule per line; blank lines are dropped and each line is trimmed. For example
		// "/admin\nregex:^/tmp" gives a plain rule for /admin and a regex rule for ^/tmp.
		string? exclusions = Value(Flags.CrawlerPathExclusions);

		if (exclusions is not null)
		{
			PathExclusions = [];

			foreach (string line in exclusions.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				// The "regex:" prefix is matched case-insensitively, and only the text after it is
				// checked and stored.
				if (!line.StartsWith("regex:", StringComparison.OrdinalIgnoreCase))
				{
					PathExclusions.Add(new ProjectCrawlSettingsDisallow(line, false));
					continue;
				}

				string pattern = line["regex:".Length..];
				string? regexError = ProjectCrawlSettingsDisallow.RegexError(pattern);

				if (regexError is not null)
				{
					return $"invalid regex in {label(Flags.CrawlerPathExclusions)} '{pattern}': {regexError}";
				}

				PathExclusions.Add(new ProjectCrawlSettingsDisallow(pattern, true));
			}
		}

		return null;

		// Reads a body value, marking the request as not empty.
		string? Value(Flag flag)
		{
			// Any non-null value, even an empty one, counts as given and marks the request as not
			// empty.
			string? value = read(flag);

			if (value is not null)
			{
				IsEmpty = false;
			}

			return value;
		}

		string Invalid(Flag flag, string value, string valid)
			=> $"Invalid {label(flag)} '{value}'. Valid values: {valid}";
	}

	/// <summary>The options given that need a feature the license does not cover.</summary>
	private List<string> FindUnlicensed(Func<Flag, string?> read, Func<Flag, string> label)
	{
		(Flag Flag, AppFeature Feature, bool OnlyWhenTrue)[] gated =
		[
			(Flags.CrawlerJavascriptEnabled, AppFeature.JavascriptRendering, true),
			(Flags.CrawlerJavascriptTimeout, AppFeature.JavascriptRendering, false),
			(Flags.CrawlerHeadersAuthorization, AppFeature.CrawlHeaders, false),
			(Flags.CrawlerHeadersXAuthToken, AppFeature.CrawlHeaders, false),
			(Flags.CrawlerHeadersUserAgent, AppFeature.CrawlHeaders, false),
			(Flags.CrawlerPathExclusions, AppFeature.CrawlDisallows, false),
			(Flags.CrawlerRewrites, AppFeature.UrlRewrites, false),
			(Flags.CrawlerFollowAll, AppFeature.FollowRelNoFollow, true),
			(Flags.CrawlerIndexMetaNoRobots, AppFeature.IndexMetaNoRobots, true),
		];

		// The license is read once and every gated option is tested against it.
		IUserLicense license = Utils.Settings.GetUserLicense();
		List<string> unlicensed = [];

		foreach ((Flag flag, AppFeature feature, bool onlyWhenTrue) in gated)
		{
			string? value = read(flag);
			// Switch options count only when "true" is given, in any case. The others count when
			// non-empty and not "0", so a JavaScript timeout of "0" passes unlicensed.
			bool used = onlyWhenTrue
				? string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
				: !string.IsNullOrEmpty(value) && value != "0";

			if (used && !license.Supports(feature))
			{
				unlicensed.Add(label(flag));
			}
		}

		return unlicensed;
	}

	private static (bool? value, string? error) ReadBool(string? text, Flag flag, Func<Flag, string> label)
	{
		if (text is null)
		{
			return (null, null);
		}

		// bool.TryParse accepts "true" and "false" in any case; anything else returns the list of
		// valid values.
		if (!bool.TryParse(text, out bool value))
		{
			return (null, $"Invalid {label(flag)} '{text}'. Valid values: {ChoiceFormatting.Join(InputChoices.CrawlerBoolean, ", ")}");
		}

		return (value, null);
	}

	private static (double? value, string? error) ReadNumber(string? text, Flag flag, IEnumerable<double> valid, Func<Flag, string> label)
	{
		if (text is null)
		{
			return (null, null);
		}

		List<double> choices = valid.ToList();

		// Parsing uses the invariant culture, so "0.5" is read and "0,5" is refused. The value
		// must then equal one of the choices.
		if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !choices.Contains(value))
		{
			return (null, $"Invalid {label(flag)} '{text}'. Valid values: {string.Join(", ", choices.Select(choice => choice.ToString(CultureInfo.InvariantCulture)))}");
		}

		return (value, null);
	}

	/// <summary>A project's crawler settings as the options that set them, for the JSON output.</summary>
	public static JsonObject SettingsJson(ProjectCrawlSettings crawlSettings, Func<Flag, string> label)
	{
		// GetPlus is written as "get+", the spelling ParseInto accepts back.
		string pageAssets = crawlSettings.AssetHandling == ProjectAssetHandling.GetPlus
			? "get+"
			: crawlSettings.AssetHandling.ToString().ToLower();
		// Regex rules get their "regex:" prefix back and rules are joined by line breaks, which
		// gives the same text ParseInto splits.
		string exclusions = string.Join("\n", crawlSettings.CrawlDisallows.Select(disallow => disallow.IsRegex ? "regex:" + disallow.Match : disallow.Match));

		(Flag Flag, string? Value)[] values =
		[
			(Flags.CrawlerThreadModel, crawlSettings.CrawlThreadModel.ToString().ToLower()),
			(Flags.CrawlerExternalPages, crawlSettings.ExternalPageHandling.ToString().ToLower()),
			(Flags.CrawlerPageAssets, pageAssets),
			(Flags.CrawlerCrawlDelay, crawlSettings.CrawlDelay.ToString("G", CultureInfo.InvariantCulture)),
			(Flags.CrawlerNetworkTimeout, crawlSettings.NetworkTimeout.ToString("G", CultureInfo.InvariantCulture)),
			(Flags.CrawlerSitemapEnabled, crawlSettings.SitemapEnabled.ToString().ToLower()),
			(Flags.CrawlerSitemapUrl, crawlSettings.SitemapUrl),
			(Flags.CrawlerJavascriptEnabled, crawlSettings.JavascriptEnabled.ToString().ToLower()),
			(Flags.CrawlerJavascriptTimeout, crawlSettings.JavascriptTimeoutPostRendered.ToString("G", CultureInfo.InvariantCulture)),
			(Flags.CrawlerHeadersAuthorization, CrawlHeaderValue("Authorization")),
			(Flags.CrawlerHeadersXAuthToken, CrawlHeaderValue("X-Auth-Token")),
			(Flags.CrawlerHeadersUserAgent, CrawlHeaderValue("User-Agent")),
			(Flags.CrawlerFollowAll, crawlSettings.FollowRelNoFollow.ToString().ToLower()),
			(Flags.CrawlerIndexMetaNoRobots, crawlSettings.IndexMetaNoRobots.ToString().ToLower()),
			(Flags.CrawlerRewrites, crawlSettings.RewriteUrlArguments),
			(Flags.CrawlerPathExclusions, exclusions),
			(Flags.CrawlerSearchType, crawlSettings.SearchType.ToString().ToLower()),
			(Flags.CrawlerSearchProperty, crawlSettings.SearchProperty),
			(Flags.CrawlerSearchInspect, crawlSettings.SearchInspect.ToString().ToLower()),
			(Flags.CrawlerSearchDays, crawlSettings.SearchDays.ToString(CultureInfo.InvariantCulture)),
			(Flags.CrawlerAnalyticsType, crawlSettings.AnalyticsType.ToString().ToLower()),
			(Flags.CrawlerAnalyticsProperty, crawlSettings.AnalyticsProperty),
			(Flags.CrawlerAnalyticsUrl, crawlSettings.AnalyticsUrl),
			(Flags.CrawlerAnalyticsDays, crawlSettings.AnalyticsDays.ToString(CultureInfo.InvariantCulture)),
		];

		JsonObject json = new();

		foreach ((Flag flag, string? value) in values)
		{
			// Keys are the labels the caller gives, so the output names each setting by the option
			// that sets it.
			json[label(flag)] = value;
		}

		return json;

		// Reads CrawlHeaders case-insensitively and gives an empty string when no header has that
		// name.
		string CrawlHeaderValue(string headerName)
			=> crawlSettings.CrawlHeaders.FirstOrDefault(header => string.Equals(header.Name, headerName, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
	}

	/// <summary>
	/// A key that passed its check, with the service it was checked against, waiting for the save
	/// to succeed before it is kept.
	/// </summary>
	private sealed record KeyToKeep(Flag Flag, AuxiliaryFamily Family, AuxiliaryService Service, string Credential, AuxiliaryCheck Check);
}
