// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for the accounts and
// the recorded figures those services hold: the data file the user gives the stand-in, read again
// whenever it changes. Its shape is shown by example-data.json and described in the README.

using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace RemoteServices;

/// <summary>
/// One page's figures for one day. A figure the file leaves out is zero. Position is that day's
/// average position; summed over days it is weighted by impressions.
/// </summary>
public sealed record Day(
    DateOnly Date,
    double Clicks,
    double Impressions,
    double Position,
    double Views,
    double Sessions,
    double Users,
    double Bounces,
    double EngagementSeconds,
    bool HasUsers);

/// <summary>A page by its full address, with its figures by day.</summary>
public sealed record Page(string Url, List<Day> Days);

/// <summary>A Search Console property or a Bing Webmaster site.</summary>
public sealed record SearchSite(
    string SiteUrl,
    string PermissionLevel,
    bool Verified,
    HashSet<string>? Access,
    List<Page> Pages,
    Dictionary<string, JsonObject> Inspections,
    int InspectionDailyLimit);

/// <summary>A Google Analytics 4 property with its account and its one web data stream.</summary>
public sealed record AnalyticsProperty(
    string Account,
    string AccountName,
    string Property,
    string DisplayName,
    string DefaultUri,
    HashSet<string>? Access,
    List<Page> Pages);

/// <summary>A Matomo site.</summary>
public sealed record MatomoSite(int IdSite, string Name, string MainUrl, HashSet<string>? Access, List<Page> Pages);

/// <summary>What the data file holds, with its dates resolved.</summary>
public sealed class Data
{
    /// <summary>Service accounts by email, each with the public half of its key.</summary>
    public Dictionary<string, RSA> ServiceAccounts { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>OAuth clients, id to secret, that the browser sign-in may be started for.</summary>
    public Dictionary<string, string> OAuthClients { get; } = [];

    /// <summary>The people who can sign in through the browser, the first one by default.</summary>
    public List<string> Users { get; } = [];

    public List<SearchSite> SearchConsole { get; } = [];
    public List<AnalyticsProperty> Analytics { get; } = [];
    public HashSet<string> BingKeys { get; } = [];
    public List<SearchSite> BingSites { get; } = [];
    public HashSet<string> MatomoTokens { get; } = [];
    public List<MatomoSite> MatomoSites { get; } = [];

    /// <summary>No access list means every credential of that service sees the entry.</summary>
    public static bool Allows(HashSet<string>? access, string who) => access is null || access.Contains(who);
}

/// <summary>
/// The data file, parsed again whenever its text or the day changes, so figures can be edited while
/// the stand-in runs and dates written relative to today stay relative.
/// </summary>
public sealed class DataFile(string path)
{
    private readonly Lock gate = new();
    private string loadedText = string.Empty;
    private DateOnly loadedToday;
    private Data? data;

    public string Path { get; } = System.IO.Path.GetFullPath(path);

    /// <summary>Today, by UTC, the day the stand-in's relative dates count from.</summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

    public Data Current
    {
        get
        {
            string text = File.ReadAllText(Path);
            DateOnly today = Today;
            using (gate.EnterScope())
            {
                if (data is null || text != loadedText || today != loadedToday)
                {
                    data = Parse(text, System.IO.Path.GetDirectoryName(Path)!, today);
                    loadedText = text;
                    loadedToday = today;
                }
                return data;
            }
        }
    }

    private static Data Parse(string text, string folder, DateOnly today)
    {
        JsonObject root = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("the data file must hold a JSON object");
        Data result = new();

        JsonObject? google = root["google"] as JsonObject;
        foreach (JsonNode? account in Array(google?["serviceAccounts"]))
        {
            string email = Text(account?["clientEmail"]);
            RSA key = RSA.Create();
            string keyFile = Text(account?["keyFile"]);
            // Either the public key itself, or the downloaded key file whose private key holds it.
            string pem = keyFile != string.Empty
                ? Text(JsonNode.Parse(File.ReadAllText(System.IO.Path.Combine(folder, keyFile)))?["private_key"])
                : Text(account?["publicKey"]);
            key.ImportFromPem(pem);
            result.ServiceAccounts[email] = key;
        }
        foreach (JsonNode? client in Array(google?["oauthClients"]))
        {
            result.OAuthClients[Text(client?["clientId"])] = Text(client?["clientSecret"]);
        }
        result.Users.AddRange(Array(google?["users"]).Select(Text));

        foreach (JsonNode? site in Array(root["searchConsole"]))
        {
            result.SearchConsole.Add(new SearchSite(
                Text(site?["siteUrl"]),
                Text(site?["permissionLevel"]) is { Length: > 0 } level ? level : "siteOwner",
                true,
                Access(site?["access"], StringComparer.OrdinalIgnoreCase),
                Pages(site?["pages"], today),
                (site?["inspections"] as JsonObject ?? []).ToDictionary(entry => entry.Key, entry => (JsonObject)entry.Value!.DeepClone()),
                site?["inspectionDailyLimit"]?.GetValue<int>() ?? 2000));
        }

        foreach (JsonNode? property in Array(root["analytics"]))
        {
            result.Analytics.Add(new AnalyticsProperty(
                Text(property?["account"]),
                Text(property?["accountName"]),
                Text(property?["property"]),
                Text(property?["displayName"]),
                Text(property?["defaultUri"]),
                Access(property?["access"], StringComparer.OrdinalIgnoreCase),
                Pages(property?["pages"], today)));
        }

        JsonObject? bing = root["bing"] as JsonObject;
        result.BingKeys.UnionWith(Array(bing?["apiKeys"]).Select(Text));
        foreach (JsonNode? site in Array(bing?["sites"]))
        {
            result.BingSites.Add(new SearchSite(
                Text(site?["url"]),
                string.Empty,
                site?["verified"]?.GetValue<bool>() ?? true,
                Access(site?["access"], StringComparer.Ordinal),
                Pages(site?["pages"], today),
                [],
                0));
        }

        JsonObject? matomo = root["matomo"] as JsonObject;
        result.MatomoTokens.UnionWith(Array(matomo?["tokens"]).Select(Text));
        foreach (JsonNode? site in Array(matomo?["sites"]))
        {
            result.MatomoSites.Add(new MatomoSite(
                site?["idsite"]?.GetValue<int>() ?? 0,
                Text(site?["name"]),
                Text(site?["mainUrl"]),
                Access(site?["access"], StringComparer.Ordinal),
                Pages(site?["pages"], today)));
        }

        return result;
    }

    /// <summary>"YYYY-MM-DD", "today" or "today-N".</summary>
    public static DateOnly ParseDate(string text, DateOnly today)
    {
        if (text == "today")
        {
            return today;
        }
        if (text.StartsWith("today-", StringComparison.Ordinal))
        {
            return today.AddDays(-int.Parse(text["today-".Length..], CultureInfo.InvariantCulture));
        }
        return DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static List<Page> Pages(JsonNode? node, DateOnly today)
    {
        List<Page> pages = [];
        foreach ((string url, JsonNode? days) in node as JsonObject ?? [])
        {
            List<Day> parsed = [];
            foreach ((string date, JsonNode? figures) in days as JsonObject ?? [])
            {
                parsed.Add(new Day(
                    ParseDate(date, today),
                    Number(figures?["clicks"]),
                    Number(figures?["impressions"]),
                    Number(figures?["position"]),
                    Number(figures?["views"]),
                    Number(figures?["sessions"]),
                    Number(figures?["users"]),
                    Number(figures?["bounces"]),
                    Number(figures?["engagementSeconds"]),
                    figures?["users"] is not null));
            }
            pages.Add(new Page(url, parsed));
        }
        return pages;
    }

    private static HashSet<string>? Access(JsonNode? node, StringComparer comparer) =>
        node is JsonArray list ? new HashSet<string>(list.Select(Text), comparer) : null;

    private static JsonArray Array(JsonNode? node) => node as JsonArray ?? [];

    private static string Text(JsonNode? node) => node?.GetValue<string>() ?? string.Empty;

    private static double Number(JsonNode? node) => node?.GetValue<double>() ?? 0;
}
