// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for a Matomo instance's
// HTTP API, index.php?module=API&method=...&format=JSON&token_auth=... (GET or POST, at any folder, since
// Matomo takes its address from the user): SitesManager.getSitesWithAtLeastViewAccess and
// Actions.getPageUrls (flat, for a day or a date range, its figures summed per page), answered from the
// data file's "matomo" tokens and sites. A refusal is {"result":"error","message":...} in Matomo's words.

using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Primitives;
using static RemoteServices.GoogleSignIn;

namespace RemoteServices;

/// <summary>
/// Answers Matomo API calls sent to any path ending in /index.php. It merges query and form
/// arguments, checks the token against the data file, and builds site lists and flat page-URL
/// reports from the data file's per-day page figures, filtered by the requested dates and sorted by
/// visits.
/// </summary>
public static class Matomo
{
    public static void Map(WebApplication app, DataFile file)
    {
        // Whatever folder the instance is said to live in, its API is its index.php.
        app.Map("/{**path}", async (HttpContext context) =>
            context.Request.Path.Value?.EndsWith("/index.php", StringComparison.Ordinal) == true
                ? await Answer(context.Request, file.Current)
                : Results.NotFound());
    }

    private static IResult Error(string message, int status = 200) =>
        Json(new JsonObject { ["result"] = "error", ["message"] = message }, status);

    private static async Task<IResult> Answer(HttpRequest request, Data data)
    {
        // A POST's form values win over the query string's.
        Dictionary<string, string> arguments = request.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        if (request.HasFormContentType)
        {
            foreach ((string key, StringValues value) in await request.ReadFormAsync())
            {
                arguments[key] = value.ToString();
            }
        }
        string Argument(string name) => arguments.GetValueOrDefault(name) ?? string.Empty;

        // Real Matomo serves its web interface for other modules; this stub only returns a short
        // HTML note.
        if (Argument("module") != "API")
        {
            return Results.Text("<!DOCTYPE html><title>Matomo</title><p>This stand-in answers the API only (module=API).</p>", "text/html", System.Text.Encoding.UTF8);
        }
        // Matomo also answers other formats such as XML, CSV and TSV, and uses XML when format is
        // absent; this stub refuses all but JSON.
        if (!Argument("format").Equals("JSON", StringComparison.OrdinalIgnoreCase))
        {
            return Error("This stand-in answers format=JSON only.");
        }

        string token = Argument("token_auth");
        if (token != string.Empty && !data.MatomoTokens.Contains(token))
        {
            return Error("Unable to authenticate with the provided token. It is either invalid, expired or is required to be sent as a POST parameter.", 401);
        }
        // Without a token the caller is anonymous, and sees no site.
        List<MatomoSite> visible = token == string.Empty ? [] : [.. data.MatomoSites.Where(site => Data.Allows(site.Access, token))];

        return Argument("method") switch
        {
            "SitesManager.getSitesWithAtLeastViewAccess" => Json(new JsonArray([.. visible.Select(site => (JsonNode)new JsonObject
            {
                ["idsite"] = site.IdSite,
                ["name"] = site.Name,
                ["main_url"] = site.MainUrl,
                ["ecommerce"] = 0,
                ["sitesearch"] = 1,
                ["timezone"] = "UTC",
                ["currency"] = "USD",
                ["type"] = "website",
            })])),
            "Actions.getPageUrls" => PageUrls(data, visible, Argument),
            string method => Error($"The method '{method}' does not exist or is not available in this stand-in (SitesManager.getSitesWithAtLeastViewAccess, Actions.getPageUrls)."),
        };
    }

    private static IResult PageUrls(Data data, List<MatomoSite> visible, Func<string, string> argument)
    {
        if (!int.TryParse(argument("idSite"), NumberStyles.None, CultureInfo.InvariantCulture, out int idSite))
        {
            return Error("Please specify a value for 'idSite'.");
        }
        if (!data.MatomoSites.Any(site => site.IdSite == idSite))
        {
            return Error($"An unexpected website was found in the request: website id was set to '{idSite}' .");
        }
        if (visible.FirstOrDefault(site => site.IdSite == idSite) is not { } found)
        {
            return Error($"You can't access this resource as it requires 'view' access for the website id = {idSite}.");
        }
        if (argument("flat") != "1")
        {
            return Error("This stand-in answers Actions.getPageUrls with flat=1 only.");
        }

        DateOnly today = DataFile.Today;
        string period = argument("period");
        string[] dates = argument("date").Split(',');
        DateOnly start, end;
        // Matomo also takes week, month and year periods and dates such as last7; only day and
        // range are read here.
        try
        {
            (start, end) = (period, dates.Length) switch
            {
                ("day", 1) => (Date(dates[0], today), Date(dates[0], today)),
                ("range", 2) => (Date(dates[0], today), Date(dates[1], today)),
                _ => throw new FormatException(),
            };
        }
        catch (FormatException)
        {
            return Error($"The date '{argument("date")}' for period '{period}' is not one this stand-in reads: period=day with one date, period=range with two, as YYYY-MM-DD, today or yesterday.");
        }

        List<JsonObject> rows = [];
        foreach (Page page in found.Pages)
        {
            List<Day> days = [.. page.Days.Where(day => day.Date >= start && day.Date <= end)];
            if (days.Count == 0)
            {
                continue;
            }
            Uri url = new(page.Url);
            double hits = days.Sum(day => day.Views);
            double visits = days.Sum(day => day.Sessions);
            double bounces = days.Sum(day => day.Bounces);
            double spent = days.Sum(day => day.EngagementSeconds);
            JsonObject row = new()
            {
                ["label"] = url.PathAndQuery,
                ["nb_visits"] = (long)visits,
            };
            // Unique visitors only where the data file holds them.
            if (days.Any(day => day.HasUsers))
            {
                row["nb_uniq_visitors"] = (long)days.Sum(day => day.Users);
            }
            row["nb_hits"] = (long)hits;
            row["sum_time_spent"] = (long)spent;
            row["entry_nb_visits"] = (long)visits;
            row["entry_bounce_count"] = (long)bounces;
            row["avg_time_on_page"] = hits > 0 ? (long)Math.Round(spent / hits) : 0;
            row["bounce_rate"] = (visits > 0 ? Math.Round(100 * bounces / visits) : 0).ToString(CultureInfo.InvariantCulture) + "%";
            row["url"] = url.AbsoluteUri;
            rows.Add(row);
        }

        int offset = int.TryParse(argument("filter_offset"), out int skip) ? Math.Max(skip, 0) : 0;
        int limit = int.TryParse(argument("filter_limit"), out int take) ? take : 100;
        IEnumerable<JsonObject> ordered = rows.OrderByDescending(row => row["nb_visits"]!.GetValue<long>()).Skip(offset);
        return Json(new JsonArray([.. (limit < 0 ? ordered : ordered.Take(limit))]));
    }

    private static DateOnly Date(string text, DateOnly today) => text switch
    {
        "today" => today,
        "yesterday" => today.AddDays(-1),
        _ => DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture),
    };
}
