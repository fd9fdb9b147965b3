// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for the Google Search
// Console API: https://www.googleapis.com/webmasters/v3/sites (the sites a grant sees),
// .../sites/{siteUrl}/searchAnalytics/query (clicks, impressions, CTR and position by page and date,
// summed over the dates asked for) and https://searchconsole.googleapis.com/v1/urlInspection/index:inspect
// (a page's index status), answered from the data file's "searchConsole" sites.

using System.Globalization;
using System.Text.Json.Nodes;
using static RemoteServices.GoogleSignIn;

namespace RemoteServices;

/// <summary>
/// Serves three Search Console routes from whatever the data file holds when each request arrives,
/// and each route first checks the caller's grant against the two webmasters scopes. Site lists and
/// site lookups are filtered by the grant's subject. searchAnalytics queries sum each matching
/// page's days into groups keyed by the requested dimensions, then rank and page those groups. URL
/// inspections count against a per-site, per-day allowance kept in one static dictionary under a
/// lock.
/// </summary>
public static class SearchConsole
{
    private static readonly string[] Scopes = ["https://www.googleapis.com/auth/webmasters.readonly", "https://www.googleapis.com/auth/webmasters"];
    private static readonly string[] Dimensions = ["page", "date"];

    // URL inspections made per property and day, against the property's daily allowance.
    private static readonly Dictionary<(string Site, DateOnly Day), int> Inspected = [];

    public static void Map(WebApplication app, DataFile file)
    {
        app.MapGet("/webmasters/v3/sites", (HttpRequest request) => Sites(request, file.Current));
        app.MapPost("/webmasters/v3/sites/{site}/searchAnalytics/query", async (HttpRequest request, string site) =>
            Query(request, file.Current, Uri.UnescapeDataString(site), await Body(request)));
        app.MapPost("/v1/urlInspection/index:inspect", async (HttpRequest request) => Inspect(request, file.Current, await Body(request)));
    }

    public static async Task<JsonObject?> Body(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static IResult Sites(HttpRequest request, Data data)
    {
        var (grant, refusal) = Check(request, Scopes);
        if (grant is null)
        {
            return refusal!;
        }
        JsonArray entries = [];
        foreach (SearchSite site in data.SearchConsole.Where(site => Data.Allows(site.Access, grant.Subject)))
        {
            entries.Add(new JsonObject { ["siteUrl"] = site.SiteUrl, ["permissionLevel"] = site.PermissionLevel });
        }
        // A grant that sees no site gets an empty object, without the list.
        return Json(entries.Count == 0 ? new JsonObject() : new JsonObject { ["siteEntry"] = entries });
    }

    private static SearchSite? Find(Data data, string siteUrl, Grant grant) =>
        data.SearchConsole.FirstOrDefault(site => site.SiteUrl == siteUrl && Data.Allows(site.Access, grant.Subject) && site.PermissionLevel != "siteUnverifiedUser");

    private static IResult NoPermission(string siteUrl) => GoogleError(403, "PERMISSION_DENIED",
        $"User does not have sufficient permission for site '{siteUrl}'. See also: https://support.google.com/webmasters/answer/2451999.", "forbidden");

    private static IResult Invalid(string message) => GoogleError(400, "INVALID_ARGUMENT", message, "badRequest");

    private static IResult Query(HttpRequest request, Data data, string siteUrl, JsonObject? body)
    {
        var (grant, refusal) = Check(request, Scopes);
        if (grant is null)
        {
            return refusal!;
        }
        if (Find(data, siteUrl, grant) is not { } site)
        {
            return NoPermission(siteUrl);
        }
        if (body is null)
        {
            return Invalid("Invalid JSON payload received.");
        }

        // Only the dates, dimensions, rowLimit and startRow are read in this stub. The Search
        // Console API also applies fields such as type, dimensionFilterGroups and aggregationType,
        // which are ignored here.
        if (!TryDate(body["startDate"], out DateOnly start) || !TryDate(body["endDate"], out DateOnly end))
        {
            return Invalid("startDate and endDate are required, as YYYY-MM-DD.");
        }
        List<string> dimensions = [.. (body["dimensions"] as JsonArray ?? []).Select(node => node?.GetValue<string>() ?? string.Empty)];
        // The API also groups by query, country, device and searchAppearance; this stub refuses
        // every dimension except page and date with a 400.
        if (dimensions.FirstOrDefault(dimension => !Dimensions.Contains(dimension)) is { } unknown)
        {
            return Invalid($"The dimension '{unknown}' is not one this stand-in holds figures for (page, date).");
        }
        int rowLimit = body["rowLimit"]?.GetValue<int>() ?? 1000;
        int startRow = body["startRow"]?.GetValue<int>() ?? 0;
        if (rowLimit is < 1 or > 25000 || startRow < 0)
        {
            return Invalid("rowLimit must be from 1 to 25000 and startRow not negative.");
        }

        // Each day in range falls into the group its dimension values name; the groups are summed.
        Dictionary<string, (string[] Keys, double Clicks, double Impressions, double Weighted)> groups = [];
        foreach (Page page in site.Pages)
        {
            foreach (Day day in page.Days.Where(day => day.Date >= start && day.Date <= end))
            {
                string[] keys = [.. dimensions.Select(dimension => dimension == "page" ? page.Url : day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))];
                string id = string.Join('\n', keys);
                var sum = groups.GetValueOrDefault(id, (keys, 0, 0, 0));
                groups[id] = (keys, sum.Clicks + day.Clicks, sum.Impressions + day.Impressions, sum.Weighted + day.Position * day.Impressions);
            }
        }

        JsonArray rows = [];
        foreach (var group in groups.Values
            .OrderByDescending(group => group.Clicks)
            .ThenByDescending(group => group.Impressions)
            .ThenBy(group => string.Join('\n', group.Keys), StringComparer.Ordinal)
            .Skip(startRow)
            .Take(rowLimit))
        {
            JsonObject row = [];
            if (dimensions.Count > 0)
            {
                row["keys"] = new JsonArray([.. group.Keys.Select(key => (JsonNode)key)]);
            }
            row["clicks"] = group.Clicks;
            row["impressions"] = group.Impressions;
            row["ctr"] = group.Impressions > 0 ? group.Clicks / group.Impressions : 0;
            row["position"] = group.Impressions > 0 ? group.Weighted / group.Impressions : 0;
            rows.Add(row);
        }

        JsonObject answer = [];
        if (rows.Count > 0)
        {
            answer["rows"] = rows;
        }
        answer["responseAggregationType"] = dimensions.Contains("page") ? "byPage" : "byProperty";
        return Json(answer);
    }

    private static IResult Inspect(HttpRequest request, Data data, JsonObject? body)
    {
        var (grant, refusal) = Check(request, Scopes);
        if (grant is null)
        {
            return refusal!;
        }
        string inspectionUrl = body?["inspectionUrl"]?.GetValue<string>() ?? string.Empty;
        string siteUrl = body?["siteUrl"]?.GetValue<string>() ?? string.Empty;
        if (inspectionUrl == string.Empty || siteUrl == string.Empty)
        {
            return Invalid("inspectionUrl and siteUrl are required.");
        }
        if (Find(data, siteUrl, grant) is not { } site || !Covers(siteUrl, inspectionUrl))
        {
            return GoogleError(403, "PERMISSION_DENIED", "You do not own this site, or the inspected URL is not part of this property.", "forbidden");
        }

        lock (Inspected)
        {
            var day = (site.SiteUrl, DataFile.Today);
            int used = Inspected.GetValueOrDefault(day);
            if (used >= site.InspectionDailyLimit)
            {
                return GoogleError(429, "RESOURCE_EXHAUSTED",
                    "Quota exceeded for quota metric 'URL inspections' and limit 'URL inspections per day per property' of service 'searchconsole.googleapis.com'.", "rateLimitExceeded");
            }
            Inspected[day] = used + 1;
        }

        // A page the data file says nothing about is one Google does not know.
        JsonObject status = site.Inspections.TryGetValue(inspectionUrl, out JsonObject? known)
            ? (JsonObject)known.DeepClone()
            : new JsonObject { ["verdict"] = "NEUTRAL", ["coverageState"] = "URL is unknown to Google" };
        return Json(new JsonObject
        {
            ["inspectionResult"] = new JsonObject
            {
                ["inspectionResultLink"] = $"https://search.google.com/search-console/inspect?resource_id={Uri.EscapeDataString(siteUrl)}&id={Uri.EscapeDataString(inspectionUrl)}",
                ["indexStatusResult"] = status,
            },
        });
    }

    // A domain property covers its host and every subdomain; a URL-prefix property what starts with it.
    private static bool Covers(string siteUrl, string url)
    {
        if (siteUrl.StartsWith("sc-domain:", StringComparison.Ordinal))
        {
            string domain = siteUrl["sc-domain:".Length..];
            return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
                (uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
        }
        return url.StartsWith(siteUrl, StringComparison.Ordinal);
    }

    private static bool TryDate(JsonNode? node, out DateOnly date)
    {
        date = default;
        return node is JsonValue value && value.TryGetValue(out string? text) &&
            DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }
}
