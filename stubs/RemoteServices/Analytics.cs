// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for two Google
// Analytics 4 APIs: the Admin API at https://analyticsadmin.googleapis.com/v1beta (accountSummaries,
// properties/{id}/dataStreams) and the Data API at https://analyticsdata.googleapis.com/v1beta
// (properties/{id}/metadata, properties/{id}:runReport, its rows grouped by the dimensions asked for and
// summed over the date range), answered from the data file's "analytics" properties. Both live under
// /v1beta here, as their paths don't collide.

using System.Globalization;
using System.Text.Json.Nodes;
using static RemoteServices.GoogleSignIn;

namespace RemoteServices;

public static class Analytics
{
    private static readonly string[] Scopes = ["https://www.googleapis.com/auth/analytics.readonly", "https://www.googleapis.com/auth/analytics"];

    // The dimensions and metrics a report can ask for, with the type GA gives each metric.
    private static readonly string[] DimensionNames = ["hostName", "pagePath", "pageLocation", "date"];
    private static readonly Dictionary<string, string> MetricTypes = new()
    {
        ["screenPageViews"] = "TYPE_INTEGER",
        ["sessions"] = "TYPE_INTEGER",
        ["totalUsers"] = "TYPE_INTEGER",
        ["bounceRate"] = "TYPE_FLOAT",
        ["userEngagementDuration"] = "TYPE_SECONDS",
    };

    public static void Map(WebApplication app, DataFile file)
    {
        app.MapGet("/v1beta/accountSummaries", (HttpRequest request) => AccountSummaries(request, file.Current));
        app.MapGet("/v1beta/properties/{property}/dataStreams", (HttpRequest request, string property) => DataStreams(request, file.Current, property));
        app.MapGet("/v1beta/properties/{property}/metadata", (HttpRequest request, string property) => Metadata(request, file.Current, property));
        app.MapPost("/v1beta/properties/{property}:runReport", async (HttpRequest request, string property) =>
            RunReport(request, file.Current, property, await SearchConsole.Body(request)));
    }

    private static IResult Invalid(string message) => GoogleError(400, "INVALID_ARGUMENT", message, "badRequest");

    private static AnalyticsProperty? Find(Data data, string property, Grant grant) =>
        data.Analytics.FirstOrDefault(entry => entry.Property == property && Data.Allows(entry.Access, grant.Subject));

    private static IResult AccountSummaries(HttpRequest request, Data data)
    {
        var (grant, refusal) = Check(request, Scopes);
        if (grant is null)
        {
            return refusal!;
        }
        int pageSize = int.TryParse(request.Query["pageSize"], out int size) && size > 0 ? Math.Min(size, 200) : 50;
        int offset = 0;
        string pageToken = request.Query["pageToken"].ToString();
        if (pageToken != string.Empty && !int.TryParse(pageToken, NumberStyles.None, CultureInfo.InvariantCulture, out offset))
        {
            return Invalid("Invalid page token.");
        }

        // One summary per account, listing the properties of it the grant sees.
        var accounts = data.Analytics
            .Where(property => Data.Allows(property.Access, grant.Subject))
            .GroupBy(property => property.Account)
            .ToList();
        JsonArray summaries = [];
        foreach (var account in accounts.Skip(offset).Take(pageSize))
        {
            JsonArray properties = [];
            foreach (AnalyticsProperty property in account)
            {
                properties.Add(new JsonObject
                {
                    ["property"] = $"properties/{property.Property}",
                    ["displayName"] = property.DisplayName,
                    ["propertyType"] = "PROPERTY_TYPE_ORDINARY",
                    ["parent"] = $"accounts/{account.Key}",
                });
            }
            summaries.Add(new JsonObject
            {
                ["name"] = $"accountSummaries/{account.Key}",
                ["account"] = $"accounts/{account.Key}",
                ["displayName"] = account.First().AccountName,
                ["propertySummaries"] = properties,
            });
        }

        JsonObject answer = [];
        if (summaries.Count > 0)
        {
            answer["accountSummaries"] = summaries;
        }
        if (offset + pageSize < accounts.Count)
        {
            answer["nextPageToken"] = (offset + pageSize).ToString(CultureInfo.InvariantCulture);
        }
        return Json(answer);
    }

    private static IResult DataStreams(HttpRequest request, Data data, string id)
    {
        var (grant, refusal) = Check(request, Scopes);
        if (grant is null)
        {
            return refusal!;
        }
        if (Find(data, id, grant) is not { } property)
        {
            return GoogleError(403, "PERMISSION_DENIED", "The caller does not have permission", "forbidden");
        }
        JsonObject answer = [];
        if (property.DefaultUri != string.Empty)
        {
            // The stream name and measurement id are built from the property id here, not assigned
            // as GA assigns them.
            answer["dataStreams"] = new JsonArray(new JsonObject
            {
                ["name"] = $"properties/{property.Property}/dataStreams/{property.Property}1",
                ["type"] = "WEB_DATA_STREAM",
                ["displayName"] = property.DisplayName,
                ["webStreamData"] = new JsonObject
                {
                    ["measurementId"] = $"G-{property.Property}",
                    ["defaultUri"] = property.DefaultUri,
                },
            });
        }
        return Json(answer);
    }

    // Property 0 is the one every caller may ask, for the dimensions and metrics common to all.
    private static IResult Metadata(HttpRequest request, Data data, string id)
    {
        var (grant, refusal) = Check(request, Scopes);
        if (grant is null)
        {
            return refusal!;
        }
        if (id != "0" && Find(data, id, grant) is null)
        {
            return NoPropertyAccess();
        }
        return Json(new JsonObject
        {
            ["name"] = $"properties/{id}/metadata",
            ["dimensions"] = new JsonArray([.. DimensionNames.Select(name => (JsonNode)new JsonObject { ["apiName"] = name })]),
            ["metrics"] = new JsonArray([.. MetricTypes.Select(metric => (JsonNode)new JsonObject { ["apiName"] = metric.Key, ["type"] = metric.Value })]),
        });
    }

    private static IResult NoPropertyAccess() => GoogleError(403, "PERMISSION_DENIED",
        "User does not have sufficient permissions for this property. To learn more about Property ID, see https://developers.google.com/analytics/devguides/reporting/data/v1/property-id.", "forbidden");

    private static IResult RunReport(HttpRequest request, Data data, string id, JsonObject? body)
    {
        var (grant, refusal) = Check(request, Scopes);
        if (grant is null)
        {
            return refusal!;
        }
        if (Find(data, id, grant) is not { } property)
        {
            return NoPropertyAccess();
        }
        if (body is null)
        {
            return Invalid("Invalid JSON payload received.");
        }

        // Exactly one date range is accepted here, while the Data API takes several in one
        // request.
        if (body["dateRanges"] is not JsonArray { Count: 1 } ranges ||
            !TryDate(ranges[0]?["startDate"], out DateOnly start) || !TryDate(ranges[0]?["endDate"], out DateOnly end))
        {
            return Invalid("One date range is required, its dates as YYYY-MM-DD, today, yesterday or NdaysAgo.");
        }
        List<string> dimensions = [.. (body["dimensions"] as JsonArray ?? []).Select(node => node?["name"]?.GetValue<string>() ?? string.Empty)];
        List<string> metrics = [.. (body["metrics"] as JsonArray ?? []).Select(node => node?["name"]?.GetValue<string>() ?? string.Empty)];
        if (dimensions.FirstOrDefault(name => !DimensionNames.Contains(name)) is { } badDimension)
        {
            return Invalid($"Field {badDimension} is not a valid dimension. For a list of valid dimensions and metrics, see https://developers.google.com/analytics/devguides/reporting/data/v1/api-schema");
        }
        if (metrics.Count == 0)
        {
            return Invalid("At least one metric is required.");
        }
        if (metrics.FirstOrDefault(name => !MetricTypes.ContainsKey(name)) is { } badMetric)
        {
            return Invalid($"Field {badMetric} is not a valid metric. For a list of valid dimensions and metrics, see https://developers.google.com/analytics/devguides/reporting/data/v1/api-schema");
        }
        // Only limit and offset are read from the rest of the body; orderBys, dimensionFilter,
        // metricFilter and the like are ignored here, while the Data API applies them.
        long limit = body["limit"]?.GetValue<long>() is long asked and > 0 ? Math.Min(asked, 250000) : 10000;
        long offset = body["offset"]?.GetValue<long>() ?? 0;

        // Each day in range falls into the group its dimension values name; the groups are summed.
        Dictionary<string, (string[] Keys, Day Sum)> groups = [];
        foreach (Page page in property.Pages)
        {
            Uri url = new(page.Url);
            foreach (Day day in page.Days.Where(day => day.Date >= start && day.Date <= end))
            {
                string[] keys = [.. dimensions.Select(name => name switch
                {
                    // GA reports the host without its port.
                    "hostName" => url.Host,
                    "pagePath" => url.AbsolutePath,
                    "pageLocation" => url.AbsoluteUri,
                    _ => day.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                })];
                string groupId = string.Join('\n', keys);
                Day sum = groups.TryGetValue(groupId, out var group) ? group.Sum : new Day(day.Date, 0, 0, 0, 0, 0, 0, 0, 0, false);
                // Every metric, totalUsers included, is the plain sum of the daily figures here,
                // whereas GA counts each user once across the whole range.
                groups[groupId] = (keys, sum with
                {
                    Views = sum.Views + day.Views,
                    Sessions = sum.Sessions + day.Sessions,
                    Users = sum.Users + day.Users,
                    Bounces = sum.Bounces + day.Bounces,
                    EngagementSeconds = sum.EngagementSeconds + day.EngagementSeconds,
                });
            }
        }

        JsonArray rows = [];
        foreach (var group in groups.Values
            .OrderByDescending(group => Metric(group.Sum, metrics[0]))
            .ThenBy(group => string.Join('\n', group.Keys), StringComparer.Ordinal)
            .Skip((int)Math.Min(offset, int.MaxValue))
            .Take((int)limit))
        {
            rows.Add(new JsonObject
            {
                ["dimensionValues"] = new JsonArray([.. group.Keys.Select(key => (JsonNode)new JsonObject { ["value"] = key })]),
                ["metricValues"] = new JsonArray([.. metrics.Select(name => (JsonNode)new JsonObject { ["value"] = Metric(group.Sum, name).ToString(CultureInfo.InvariantCulture) })]),
            });
        }

        JsonObject answer = new()
        {
            ["dimensionHeaders"] = new JsonArray([.. dimensions.Select(name => (JsonNode)new JsonObject { ["name"] = name })]),
            ["metricHeaders"] = new JsonArray([.. metrics.Select(name => (JsonNode)new JsonObject { ["name"] = name, ["type"] = MetricTypes[name] })]),
        };
        // An empty report leaves out its rows and count.
        if (groups.Count > 0)
        {
            answer["rows"] = rows;
            answer["rowCount"] = groups.Count;
        }
        // The currency and time zone are fixed here, and relative dates count from the UTC day;
        // the Data API reports and uses the property's own settings.
        answer["metadata"] = new JsonObject { ["currencyCode"] = "USD", ["timeZone"] = "Etc/UTC" };
        answer["kind"] = "analyticsData#runReport";
        return Json(answer);
    }

    // Bounce rate is the share of sessions that bounced; the rest are sums.
    private static double Metric(Day sum, string name) => name switch
    {
        "screenPageViews" => sum.Views,
        "sessions" => sum.Sessions,
        "totalUsers" => sum.Users,
        "bounceRate" => sum.Sessions > 0 ? sum.Bounces / sum.Sessions : 0,
        _ => sum.EngagementSeconds,
    };

    private static bool TryDate(JsonNode? node, out DateOnly date)
    {
        date = default;
        if (node is not JsonValue value || !value.TryGetValue(out string? text))
        {
            return false;
        }
        DateOnly today = DataFile.Today;
        if (text == "today" || text == "yesterday")
        {
            date = text == "today" ? today : today.AddDays(-1);
            return true;
        }
        if (text.EndsWith("daysAgo", StringComparison.Ordinal) && int.TryParse(text[..^"daysAgo".Length], NumberStyles.None, CultureInfo.InvariantCulture, out int days))
        {
            date = today.AddDays(-days);
            return true;
        }
        return DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }
}
