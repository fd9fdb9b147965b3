using System.Globalization;
using System.Text.Json.Nodes;
using Welbetor.Models;

namespace Welbetor.Auxiliary;

/// Analytics from a Matomo instance through its HTTP API. Pages are grouped per path on the project's host. The token is
///  read anew for every request
public class AnalyticsMatomo : Analytics
{
	/// The name under which the person's token is stored in Secrets.json
	public const string TokenSecret = "matomoToken";

	private readonly HttpClient client;

	private readonly string instanceUrl;

	private readonly Func<string?> getToken;

	/// The instance address from the project's settings, with the token kept in Secrets.json
	public AnalyticsMatomo (Project project)
		: this (
			project.SettingsObject.AnalyticsUrl,
			() => Secrets.Get (project.Id, AuxiliaryFamily.Analytics, TokenSecret))
	{
	}

	/// An instance address, a token source and optionally a client; without a client the shared one is used
	public AnalyticsMatomo (string? instanceUrl, Func<string?> getToken, HttpClient? client = null)
	{
		this.instanceUrl = instanceUrl;
		this.getToken = getToken;
		this.client = client ?? Http.SharedClient;
	}

	public override AnalyticsType Service => AnalyticsType.Matomo;

	public override string Label => "matomo";

	public override bool Available => true;

	/// The instance's base folder with a trailing slash, or null for input that is no usable address. An address without a
	///  scheme gets https; only https, or http to the local machine, is accepted. A trailing .php file is cut off
	public static string? NormalizeInstanceUrl (string? input)
	{
		var candidate = input?.Trim () ?? string.Empty;

		if (candidate == string.Empty) {
			return null;
		}

		if (!candidate.Contains ("://")) {
			candidate = "https://" + candidate;
		}

		if (!Uri.TryCreate (candidate, UriKind.Absolute, out var url)) {
			return null;
		}

		// Plain http is allowed only for loopback hosts, so the token is never sent unencrypted
		// elsewhere.
		if (url.Scheme != Uri.UriSchemeHttps && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)) {
			return null;
		}

		var path = url.AbsolutePath;

		if (path.EndsWith (".php", StringComparison.OrdinalIgnoreCase)) {
			// Keeps everything up to and including the last slash, so "/stats/index.php" becomes
			// "/stats/".
			path = path [..(path.LastIndexOf ('/') + 1)];
		}

		if (!path.EndsWith ('/')) {
			path += "/";
		}

		return url.GetLeftPart (UriPartial.Authority) + path;
	}

	public override async Task<List<AuxiliaryProperty>> GetProperties (CancellationToken cancellationToken)
	{
		var body = await Request ("SitesManager.getSitesWithAtLeastViewAccess", new (), cancellationToken);

		var properties = new List<AuxiliaryProperty> ();

		if (body is JsonArray sites) {
			foreach (var site in sites) {
				var siteId = Http.GetText (site? ["idsite"]);
				var name = Http.GetText (site? ["name"]);
				var siteUrl = Http.GetText (site? ["main_url"]);

				if (siteId != string.Empty) {
					// A site named "Shop" with id 3 is labelled "Shop (3)". Rows without an id are
					// skipped.
					properties.Add (new AuxiliaryProperty (siteId, name == string.Empty ? siteId : $"{name} ({siteId})", siteUrl));
				}
			}
		}

		return properties;
	}

	public override async Task<List<ResourceAuxiliaryAnalytics>> GetPages (
		string property, Uri projectUri, DateOnly start, DateOnly end,
		CancellationToken cancellationToken)
	{
		var body = await Request (
			"Actions.getPageUrls",
			new () {
				["idSite"] = property,
				["period"] = "range",
				["date"] = $"{start.ToString ("yyyy-MM-dd", CultureInfo.InvariantCulture)},{end.ToString ("yyyy-MM-dd", CultureInfo.InvariantCulture)}",
				["flat"] = "1",
				["filter_limit"] = "-1",
			},
			cancellationToken);

		var grouped = new Dictionary<string, ResourceAuxiliaryAnalytics> ();
		// Resources with at least one page lacking a unique visitor count; their user total stays unknown
		var usersMissing = new HashSet<string> ();

		// An answer that is not an array gives an empty list rather than an error.
		if (body is not JsonArray pages) {
			return new ();
		}

		foreach (var page in pages) {
			if (!Uri.TryCreate (Http.GetText (page? ["url"]), UriKind.Absolute, out var pageUrl)) {
				continue;
			}

			// The casts cut off any fraction.
			var views = (long) Http.GetNumber (page! ["nb_hits"]);

			var visits = (long) Http.GetNumber (page ["nb_visits"]);

			var users = page ["nb_uniq_visitors"] is { } reached ? (long?) (long) Http.GetNumber (reached) : null;

			// Matomo gives the bounce rate as a percentage, kept here as a fraction
			var bounce = page ["bounce_rate"] is { } bounces ? (double?) Http.GetNumber (bounces) / 100 : null;

			var duration = page ["avg_time_on_page"] is { } time ? (double?) Http.GetNumber (time) : null;

			// Query and fragment are dropped here, so addresses that differ only in them are
			// summed as one resource.
			var resource = OnProjectHost (projectUri, pageUrl).GetLeftPart (UriPartial.Path);

			if (!grouped.TryGetValue (resource, out var analytics)) {
				analytics = new (resource);
				grouped [resource] = analytics;
			}

			// The rates are averaged weighted by visits, using the visit count from before this row is added
			var totalVisits = analytics.Visits + visits;

			// These must run before Visits is updated, because MergeRate weights by the count from
			// earlier rows.
			analytics.Bounce = MergeRate (analytics.Bounce, analytics.Visits, bounce, visits);
			analytics.Duration = MergeRate (analytics.Duration, analytics.Visits, duration, visits);
			analytics.Views += views;
			analytics.Visits = totalVisits;

			// Once any row of a resource lacks visitors, its total stays null even if later rows
			// have counts, whatever the row order.
			if (users == null) {
				usersMissing.Add (resource);
				analytics.Users = null;
			} else if (!usersMissing.Contains (resource)) {
				analytics.Users = (analytics.Users ?? 0) + users;
			}
		}

		return grouped.Values.ToList ();
	}

	/// The first property whose address matches the project's host
	public override Task<AuxiliaryProperty?> MatchProperty (
		Uri projectUri, List<AuxiliaryProperty> properties, CancellationToken cancellationToken) =>
		Task.FromResult (properties.FirstOrDefault (property => HostsMatch (projectUri, property.Url)));

	/// One call to the instance's API with the token added. A missing address or token, an answer that is not JSON, an error
	///  answer from Matomo or an HTTP error status each end in an AuxiliaryException
	private async Task<JsonNode?> Request (string method, Dictionary<string, string> arguments, CancellationToken cancellationToken)
	{
		var url = NormalizeInstanceUrl (instanceUrl) ??
			throw new AuxiliaryException (AuxiliaryFailure.NotConfigured, "no Matomo address set");

		var token = getToken ();

		if (token == string.Empty) {
			throw new AuxiliaryException (AuxiliaryFailure.Unauthorized, "no Matomo token set");
		}

		// The caller's arguments are copied, and the four keys below override any of the same name
		// passed in.
		var body = new Dictionary<string, string> (arguments) {
			["module"] = "API",
			["method"] = method,
			["format"] = "JSON",
			["token_auth"] = token,
		};

		var (status, answer) = await Http.SendOnce (
			client,
			new HttpRequestMessage (HttpMethod.Post, url + "index.php")
			{
				Content = new FormUrlEncodedContent (body),
			},
			cancellationToken,
			"network error",
			"request timed out");

		var code = (int) status;

		JsonNode? parsed;

		try {
			// The body is parsed before the status is checked, so a Matomo error object that
			// arrives with an error status still gives its own message.
			parsed = JsonNode.Parse (answer);
		} catch (System.Text.Json.JsonException cause) {
			throw new AuxiliaryException (AuxiliaryFailure.Unavailable, $"not a Matomo answer (http {code})", cause);
		}

		// Matomo reports errors as a JSON object with result "error" and a message; the message decides the kind of failure
		if (parsed is JsonObject result && Http.GetText (result ["result"]) == "error") {
			var reason = Http.GetText (result ["message"]);

			// The token and authentication words are tested first, so a message that also mentions
			// access counts as Unauthorized.
			var unauthorized = reason.Contains ("token", StringComparison.OrdinalIgnoreCase)
				|| reason.Contains ("authenticat", StringComparison.OrdinalIgnoreCase);

			var lacks = reason.Contains ("access", StringComparison.OrdinalIgnoreCase)
				|| reason.Contains ("privilege", StringComparison.OrdinalIgnoreCase);

			throw new AuxiliaryException (
				unauthorized ? AuxiliaryFailure.Unauthorized : lacks ? AuxiliaryFailure.Forbidden : AuxiliaryFailure.Unavailable,
				reason == string.Empty ? "Matomo refused the request" : reason);
		}

		// Otherwise only the HTTP status tells a failure
		if (code >= 400 || parsed == null) {
			var failure = code is 401 or 403 ? AuxiliaryFailure.Unauthorized : AuxiliaryFailure.Unavailable;
			throw new AuxiliaryException (failure, $"http {code}");
		}

		return parsed;
	}

	/// The average of the known rate and `rate`, weighted by their visits. When either rate is missing the other one is
	///  returned as is
	private static double? MergeRate (double? knownRate, long knownVisits, double? rate, long visits)
	{
		if (rate == null || knownRate == null) {
			return rate ?? knownRate;
		}

		var totalVisits = knownVisits + visits;

		// With no visits on either side the newest rate is returned. For example, 0.5 over 10
		// visits and 0.2 over 30 visits merge to (5 + 6) / 40 = 0.275.
		return totalVisits == 0
			? rate
			: ((knownRate * knownVisits) + (rate * visits)) / totalVisits;
	}
}
