using System.Globalization;
using System.Text.Json.Nodes;
using Welbetor.Models;

namespace Welbetor.Auxiliary;

/// <summary>
/// Fetches analytics data from the Google Analytics Data API, and lists properties through the
/// Analytics Admin API. Authentication to Google is handled by the project's Google credentials.
/// </summary>
public class AnalyticsGa(Http http) : Analytics
{
	const string AdminUrl = "https://analyticsadmin.googleapis.com/v1beta";
	const string AccountSummariesUrl = $"{AdminUrl}/accountSummaries?pageSize=200";
	const string DataUrl = "https://analyticsdata.googleapis.com/v1beta";
	const int RowLimit = 100_000; //Rows requested per Data API report page.
	const int MaxRows = 1_000_000; //The most rows analyzed for any one property and query.

	public AnalyticsGa(Project project)
		: this(new Http(AuthGoogle.For(project.Id, AuxiliaryFamily.Analytics).GetAccessToken, null)) { }

	public override AnalyticsType Service { get; } = AnalyticsType.Ga;
	public override string Label { get; } = "google analytics";
	public override bool Available { get; } = true;

	public override Task Authorize(CancellationToken cancellationToken) => http.Authorize(cancellationToken);

	/// <summary>
	/// Runs a request against the Data API to verify the analytics connection.
	/// </summary>
	public async Task CheckDataApi(CancellationToken cancellationToken) =>
		await http.Get(Welbetor.Utils.Settings.AtRemoteServices($"{DataUrl}/properties/0/metadata"), cancellationToken);

	public override async Task<List<AuxiliaryProperty>> GetProperties(CancellationToken cancellationToken)
	{
		List<AuxiliaryProperty> properties = [];
		string pageToken = string.Empty;

		do
		{
			// The first request carries no pageToken. Each later request repeats the page size
			// with the token from the previous response.
			string url = Welbetor.Utils.Settings.AtRemoteServices(pageToken == string.Empty
				? AccountSummariesUrl
				: $"{AccountSummariesUrl}&pageToken={Uri.EscapeDataString(pageToken)}");
			JsonNode summaries = await http.Get(url, cancellationToken);

			//The label is the display name followed by the property ID.
			if (summaries["accountSummaries"] is JsonArray accounts)
				foreach (JsonNode? account in accounts)
					if (account?["propertySummaries"] is JsonArray propertySummaries)
						foreach (JsonNode? property in propertySummaries)
						{
							string name = property?["property"]?.GetValue<string>() ?? string.Empty;
							string displayName = property?["displayName"]?.GetValue<string>() ?? string.Empty;

							//Property names have the form `properties/<id>`; the value is the ID.
							string id = name.StartsWith("properties/") ? name["properties/".Length..] : name;

							// Summaries without a property name are skipped. Without a display
							// name, the label falls back to the bare ID.
							if (id != string.Empty)
								properties.Add(new AuxiliaryProperty(
									id,
									displayName == string.Empty ? id : $"{displayName} ({id})",
									string.Empty));
						}

			// An absent or empty nextPageToken ends the loop.
			pageToken = summaries["nextPageToken"]?.GetValue<string>() ?? string.Empty;
		}
		while (pageToken != string.Empty);

		return properties;
	}

	public override async Task<List<ResourceAuxiliaryAnalytics>> GetPages(string property,
		Uri projectUri, DateOnly start, DateOnly end, CancellationToken cancellationToken)
	{
		//GA reports paths per hostname; resources are addressed by full URL, so combine them.
		string reportUrl = Welbetor.Utils.Settings.AtRemoteServices($"{DataUrl}/properties/{Uri.EscapeDataString(property)}:runReport");
		Dictionary<string, ResourceAuxiliaryAnalytics> pagesByUrl = [];
		int offset = 0;

		// Paging stops at MaxRows, so at most ten requests of RowLimit rows are made per call.
		// Rows past the first million are never read.
		while (offset < MaxRows)
		{
			JsonObject request = new()
			{
				["dateRanges"] = new JsonArray(new JsonObject
				{
					["startDate"] = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
					["endDate"] = end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
				}),
				["dimensions"] = new JsonArray(
					new JsonObject { ["name"] = "hostName" },
					new JsonObject { ["name"] = "pagePath" }),
				["metrics"] = new JsonArray(
					new JsonObject { ["name"] = "screenPageViews" },
					new JsonObject { ["name"] = "sessions" },
					new JsonObject { ["name"] = "totalUsers" },
					new JsonObject { ["name"] = "bounceRate" },
					new JsonObject { ["name"] = "userEngagementDuration" }),
				["limit"] = RowLimit,
				["offset"] = offset
			};

			JsonNode report = await http.Post(reportUrl, request, cancellationToken);

			if (report["rows"] is not JsonArray rows || rows.Count == 0)
				break;

			foreach (JsonNode? row in rows)
			{
				string hostName = row?["dimensionValues"]?[0]?["value"]?.GetValue<string>() ?? string.Empty;
				string pagePath = row?["dimensionValues"]?[1]?["value"]?.GetValue<string>() ?? string.Empty;
				// Several GA rows can resolve to one URL, for example hosts that OnProjectHost
				// maps to the project host. Their metrics are therefore accumulated by URL rather
				// than stored per row.
				string? url = GetPageUrl(projectUri, hostName, pagePath);

				if (url == null)
					continue;

				//Bounce rates are weighted by sessions when rows for one URL are merged.
				long views = (long)GetMetric(row, 0);
				long visits = (long)GetMetric(row, 1);
				long users = (long)GetMetric(row, 2);
				double bounce = GetMetric(row, 3);
				double duration = GetMetric(row, 4);

				if (!pagesByUrl.TryGetValue(url, out ResourceAuxiliaryAnalytics? page))
				{
					page = new(url);
					pagesByUrl[url] = page;
				}

				long totalVisits = page.Visits + visits;
				// Session-weighted merge: 0.5 over 10 sessions and 0.2 over 30 sessions give
				// (0.5*10 + 0.2*30) / 40 = 0.275. With no sessions on either side the rate is set
				// to 0 so the division never hits zero.
				page.Bounce = totalVisits == 0 ? 0 : (page.Bounce.GetValueOrDefault() * page.Visits + bounce * visits) / totalVisits;
				page.Duration = page.Duration.GetValueOrDefault() + duration;
				page.Views += views;
				page.Visits = totalVisits;
				page.Users = page.Users.GetValueOrDefault() + users;
			}

			// A page shorter than RowLimit is the last one, so no further request is sent.
			if (rows.Count < RowLimit)
				break;

			offset += RowLimit;
		}

		//Duration is the summed engagement time; divide by sessions for the average.
		foreach (ResourceAuxiliaryAnalytics page in pagesByUrl.Values)
			page.Duration = page.Visits == 0 ? 0 : page.Duration.GetValueOrDefault() / page.Visits;

		return [.. pagesByUrl.Values];
	}

	//Entries with an empty or placeholder host such as (not set), or a path that isn't rooted,
	//have no full URL to report on.
	public static string? GetPageUrl(Uri projectUri, string hostName, string pagePath)
	{
		// Parenthesised values such as (not set) are GA placeholders, not hosts. Requiring a
		// leading '/' keeps the path from fusing onto the host name.
		if (hostName == string.Empty || hostName.StartsWith('(') || !pagePath.StartsWith('/'))
			return null;

		// The scheme comes from the project URI because GA reports only host and path.
		return Uri.TryCreate($"{projectUri.Scheme}://{hostName}{pagePath}",
			UriKind.Absolute, out Uri? url) ? OnProjectHost(projectUri, url).AbsoluteUri : null;
	}

	/// <summary>
	/// Invariant culture matches the API's '.'-decimal strings on any machine locale.
	/// </summary>
	static double GetMetric(JsonNode? row, int index) =>
		double.TryParse(row?["metricValues"]?[index]?["value"]?.GetValue<string>(),
			NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
			? value
			: 0;

	/// <summary>
	/// Looks for a GA property whose web data stream points at the same host as the project.
	/// Each property's data streams are checked; the scan stops at 25 properties.
	/// </summary>
	public override async Task<AuxiliaryProperty?> MatchProperty(Uri projectUri,
		List<AuxiliaryProperty> properties, CancellationToken cancellationToken)
	{
		// Each property costs one Admin API request, so the scan is capped at 25. A matching
		// property beyond the first 25 is never found.
		foreach (AuxiliaryProperty property in properties.Take(25))
		{
			JsonNode response = await http.Get(
				Welbetor.Utils.Settings.AtRemoteServices($"{AdminUrl}/properties/{Uri.EscapeDataString(property.Id)}/dataStreams"), cancellationToken);

			if (response["dataStreams"] is not JsonArray dataStreams)
				continue;

			foreach (JsonNode? dataStream in dataStreams)
			{
				string url = dataStream?["webStreamData"]?["defaultUri"]?.GetValue<string>() ?? string.Empty;

				if (HostsMatch(projectUri, url))
					return property with { Url = url };
			}
		}

		return null;
	}
}
