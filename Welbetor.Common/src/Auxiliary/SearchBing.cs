using System.Text.Json;
using System.Text.Json.Nodes;
using Welbetor.Models;

namespace Welbetor.Auxiliary;

/// <summary>
/// bing webmaster tools, through its json api: https://ssl.bing.com/webmaster/api.svc/json/.
/// login is an api key - the project's own, from the account's api key page - passed as the apikey argument.
/// https://learn.microsoft.com/en-us/bingwebmaster/json-odata-api-reference-link-key
/// </summary>
public class SearchBing : Search
{
	public const string KeySecret = "bingApiKey";
	private const string ApiUrl = "https://ssl.bing.com/webmaster/api.svc/json/";

	private readonly HttpClient client;
	// returns the key at send time - a blank key is the settings page's way of deleting one, so reading it once as the watch starts would keep a deleted key until the next restart
	private readonly Func<string> getKey;

	public SearchBing (Project project) : this(() => Secrets.Get(project.Id, AuxiliaryFamily.Search, KeySecret)) { }
	public SearchBing (Func<string> getKey, HttpClient client = null)
	{
		this.getKey = getKey;
		this.client = client ?? Http.SharedClient;
	}

	public override SearchType Service => SearchType.Bing;
	public override string Label => "bing webmaster";
	public override bool Available => true;

	/// <summary>bing has no per-url inspection at all.</summary>
	public override int InspectDailyLimit => 0;

	public override async System.Threading.Tasks.Task<List<AuxiliaryProperty>> GetProperties (System.Threading.CancellationToken cancellationToken)
	{
		var result = await Request("GetUserSites", [], cancellationToken);
		var properties = new List<AuxiliaryProperty>();
		if (result is JsonArray sites)
			foreach (var site in sites)
			{
				var url = Http.GetText(site?["Url"]);
				// only a verified site carries - the rest report nothing but zeros
				if (url != string.Empty && site?["IsVerified"]?.GetValueKind() == JsonValueKind.True)
					// the url is its own identity
					properties.Add(new(url, url, url));
			}
		return properties;
	}

	public override async System.Threading.Tasks.Task<List<ResourceAuxiliarySearch>> GetPages (string property, DateOnly start, DateOnly end, System.Threading.CancellationToken cancellationToken)
	{
		// date and device rows fold down to page totals - position is the rank's weight by impressions
		var result = await Request("GetPageStats", new() { ["siteUrl"] = property }, cancellationToken);
		if (result is not JsonArray rows) return [];
		var byUrl = new Dictionary<string, ResourceAuxiliarySearch>();
		var weight = new Dictionary<string, (double Sum, long Impressions)>();
		foreach (var node in rows)
		{
			var url = Http.GetText(node?["Query"]);
			var date = GetDate(node?["Date"]);
			// Rows outside the range are dropped here, as the call itself takes no dates. A row
			// with no url or an unreadable date is skipped too.
			if (url == string.Empty || date is null || date < start || date > end) continue;
			var clicks = (long)Http.GetNumber(node["Clicks"]);
			var impressions = (long)Http.GetNumber(node["Impressions"]);
			var position = Http.GetNumber(node["AvgImpressionPosition"]);
			if (!byUrl.TryGetValue(url, value: out var row))
			{
				row = new(url) { Clicks = 0, Impressions = 0 };
				byUrl[url] = row;
				weight[url] = (0, 0);
			}
			row.Clicks += clicks;
			row.Impressions += impressions;
			// A row with no position or no impressions adds clicks and impressions but nothing to
			// the weighted average, so it cannot pull the position toward 0.
			if (position > 0 && impressions > 0)
			{
				var (sum, total) = weight[url];
				// Two rows at rank 2 with 100 impressions and rank 4 with 300 give (200 + 1200) /
				// 400 = 3.5.
				weight[url] = (sum + position * impressions, total + impressions);
			}
		}
		// both are ratios - they are worked out from the totals, as daily figures do not add up
		foreach (var row in byUrl.Values)
		{
			row.Ctr = row.Impressions > 0 ? (double)row.Clicks / row.Impressions : 0;
			// Null rather than 0 when no row carried a position, since 0 would read as a real
			// rank.
			row.Position = weight[row.Url].Impressions > 0 ? weight[row.Url].Sum / weight[row.Url].Impressions : null;
		}
		return [.. byUrl.Values];
	}

	public override System.Threading.Tasks.Task<ResourceAuxiliarySearch> Inspect (string property, Uri url, System.Threading.CancellationToken cancellationToken)
		=> throw new AuxiliaryException(AuxiliaryFailure.NotConfigured, "Bing Webmaster has no index status by url.");

	public override AuxiliaryProperty MatchProperty (Uri projectUri, List<AuxiliaryProperty> properties)
	{
		// longest prefix wins: example.com vs www.example.com
		var target = WithoutScheme(projectUri);
		AuxiliaryProperty match = null;
		var longest = -1;
		foreach (var property in properties)
			if (Uri.TryCreate(property.Id, UriKind.Absolute, out var uri))
			{
				var prefix = WithoutScheme(uri);
				// Compared without the scheme, so an http site still matches an https project.
				// Ties keep the first property found.
				if (target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && prefix.Length > longest)
				{
					match = property;
					longest = prefix.Length;
				}
			}
		return match;
	}

	// authority + directory
	private static string WithoutScheme (Uri uri)
	{
		// A path not ending in '/' is cut back to its directory, so /blog/page gives /blog/ and a
		// prefix stops at a directory.
		var path = uri.AbsolutePath.EndsWith('/') ? uri.AbsolutePath : uri.AbsolutePath[..(uri.AbsolutePath.LastIndexOf('/') + 1)];
		return uri.Authority + path;
	}

	/// <summary>calls one api method - success always answers with { "d": ... }.</summary>
	/// <exception cref="AuxiliaryException">bing's openly worded problems, per their ErrorCode.</exception>
	private async System.Threading.Tasks.Task<JsonNode> Request (string method, Dictionary<string, string> arguments, System.Threading.CancellationToken cancellationToken)
	{
		var key = getKey();
		if (key == string.Empty) throw new AuxiliaryException(AuxiliaryFailure.Unauthorized, "no Bing API key set");
		// Every value is escaped, so a site url passed as siteUrl keeps its own ':' and '/' inside
		// the query.
		var query = string.Join("&", arguments.Append(new("apikey", key)).Select(argument => $"{argument.Key}={Uri.EscapeDataString(argument.Value)}"));
		for (var attempt = 1; ; attempt++)
		{
			// The url is built once outside the loop, so the retry sends the same request.
			var (status, body) = await Http.SendOnce(client, new HttpRequestMessage(HttpMethod.Get, Welbetor.Utils.Settings.AtRemoteServices($"{ApiUrl}{method}?{query}")), cancellationToken, "network error", "request timed out");
			var code = (int)status;
			JsonNode parsed = null;
			// An empty body parses to null, so a success with no body returns null rather than
			// throwing.
			try { parsed = body == string.Empty ? null : JsonNode.Parse(body); }
			catch (JsonException exception)
			{
				// Only the first attempt waits and retries, and only on a 5xx; so a server fault
				// costs at most two requests, and a bad body on a 2xx fails at once.
				if (code >= 500 && attempt == 1) await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
				else throw new AuxiliaryException(AuxiliaryFailure.Unavailable, $"not a Bing answer (http {code})", exception);
				continue;
			}
			// An error object is checked before the status code, so the service's own ErrorCode
			// decides the failure kind even on a 4xx answer.
			if (parsed is JsonObject failure && failure["ErrorCode"] is not null)
			{
				var exception = GetFailure((int)Http.GetNumber(failure["ErrorCode"]), Http.GetText(failure["Message"]));
				// Only an Unavailable error on a 5xx gets the single retry; auth, quota and
				// permission errors throw at once.
				if (exception.Failure == AuxiliaryFailure.Unavailable && code >= 500 && attempt == 1)
					await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
				else throw exception;
				continue;
			}
			// http failures the body did not answer - 401/403/429 pass through as themselves, with one retry for 5xx
			if (code >= 400)
			{
				if (code >= 500 && attempt == 1)
				{
					await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
					continue;
				}
				throw new AuxiliaryException(code switch
				{
					401 => AuxiliaryFailure.Unauthorized,
					403 => AuxiliaryFailure.Forbidden,
					429 => AuxiliaryFailure.Quota,
					_ => AuxiliaryFailure.Unavailable,
				}, $"http {code}");
			}
			// Any answer without "d" returns null, which the callers treat as no rows.
			return parsed?["d"];
		}
	}

	/// <summary>the reference's own table of error codes (https://learn.microsoft.com/en-us/bingwebmaster/json-errors-codes-ref).</summary>
	public static AuxiliaryException GetFailure (int errorCode, string message)
	{
		// The marker is stripped and, if nothing is left, the code number stands in, so the
		// message is never blank.
		var reason = message.Replace("ERROR!!!", string.Empty).Trim();
		if (reason == string.Empty) reason = $"Bing error {errorCode}";
		return new(errorCode switch
		{
			3 or 10 => AuxiliaryFailure.Unauthorized,
			4 or 5 => AuxiliaryFailure.Quota,
			6 or 13 or 14 => AuxiliaryFailure.Forbidden,
			_ => AuxiliaryFailure.Unavailable,
		}, reason);
	}

	/// <summary>/Date(1745965200000)/ or /Date(1745965200000-0500)/, as bing serializes its dates.</summary>
	public static DateOnly? GetDate (JsonNode node)
	{
		var text = Http.GetText(node);
		var open = text.IndexOf('(');
		if (open < 0) return null;
		var end = open + 1;
		// One leading minus is taken for dates before 1970; a '-' after the digits is a zone
		// offset and is left out, so the date is read in UTC.
		if (end < text.Length && text[end] == '-') end++;
		while (end < text.Length && char.IsAsciiDigit(text[end])) end++;
		if (!long.TryParse(text[(open + 1)..end], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var milliseconds)) return null;
		// Out-of-range values would make FromUnixTimeMilliseconds throw, so they give null
		// instead.
		if (milliseconds < DateTimeOffset.MinValue.ToUnixTimeMilliseconds() || milliseconds > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()) return null;
		var date = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
		// Year 1 means the minimum value, which is read as no date.
		return date.Year > 1 ? DateOnly.FromDateTime(date.UtcDateTime) : null;
	}
}
