// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for the Bing Webmaster
// Tools JSON API at https://ssl.bing.com/webmaster/api.svc/json/{method}?apikey=...: GetUserSites (the
// sites a key sees) and GetPageStats (clicks, impressions and average position per page and day, for
// every day held; the API takes no dates), answered from the data file's "bing" keys and sites. Success
// is wrapped as {"d": ...}; a refusal is {"ErrorCode": n, "Message": "ERROR!!! Name"} with the codes of
// the API's ApiErrorCode table.

using System.Text.Json.Nodes;
using static RemoteServices.GoogleSignIn;

namespace RemoteServices;

public static class BingWebmaster
{
    private const int InvalidApiKey = 3;
    private const int InvalidParameter = 8;
    private const int NotAuthorized = 14;

    public static void Map(WebApplication app, DataFile file)
    {
        app.MapGet("/webmaster/api.svc/json/{method}", (HttpRequest request, string method) => Answer(request, file.Current, method));
    }

    private static IResult Error(int code, string name) =>
        Json(new JsonObject { ["ErrorCode"] = code, ["Message"] = "ERROR!!! " + name }, 400);

    private static IResult Answer(HttpRequest request, Data data, string method)
    {
        string key = request.Query["apikey"].ToString();
        if (!data.BingKeys.Contains(key))
        {
            return Error(InvalidApiKey, "InvalidApiKey");
        }
        IEnumerable<SearchSite> sites = data.BingSites.Where(site => Data.Allows(site.Access, key));

        switch (method)
        {
            case "GetUserSites":
                JsonArray listed = [];
                foreach (SearchSite site in sites)
                {
                    listed.Add(new JsonObject
                    {
                        ["__type"] = "Site:#Microsoft.Bing.Webmaster.Api",
                        ["AuthenticationCode"] = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(site.SiteUrl))),
                        ["DnsVerificationCode"] = string.Empty,
                        ["IsVerified"] = site.Verified,
                        ["Url"] = site.SiteUrl,
                    });
                }
                return Json(new JsonObject { ["d"] = listed });

            case "GetPageStats":
                string siteUrl = request.Query["siteUrl"].ToString();
                if (siteUrl == string.Empty)
                {
                    return Error(InvalidParameter, "InvalidParameter: siteUrl");
                }
                // Only a verified site of the key's own reports.
                if (sites.FirstOrDefault(site => site.SiteUrl.Equals(siteUrl, StringComparison.OrdinalIgnoreCase) && site.Verified) is not { } found)
                {
                    return Error(NotAuthorized, "NotAuthorized");
                }
                JsonArray rows = [];
                foreach (Page page in found.Pages)
                {
                    foreach (Day day in page.Days.Where(day => day.Date <= DataFile.Today).OrderBy(day => day.Date))
                    {
                        long milliseconds = new DateTimeOffset(day.Date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeMilliseconds();
                        rows.Add(new JsonObject
                        {
                            ["__type"] = "QueryStats:#Microsoft.Bing.Webmaster.Api",
                            ["AvgClickPosition"] = day.Clicks > 0 ? day.Position : -1,
                            ["AvgImpressionPosition"] = day.Impressions > 0 ? day.Position : -1,
                            ["Clicks"] = (long)day.Clicks,
                            ["Date"] = $"/Date({milliseconds})/",
                            ["Impressions"] = (long)day.Impressions,
                            ["Query"] = page.Url,
                        });
                    }
                }
                return Json(new JsonObject { ["d"] = rows });

            default:
                return Results.Text("Endpoint not found.", "text/plain", System.Text.Encoding.UTF8, 404);
        }
    }
}
