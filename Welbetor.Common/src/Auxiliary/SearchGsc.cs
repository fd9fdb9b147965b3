namespace Welbetor.Auxiliary;

using System.Text.Json.Nodes;
using Welbetor.Models;

/// <summary>
/// Google Search Console: the sites the grant can see, search analytics, and the
/// URL Inspection verdict, the only source of what Google itself holds about an address.
/// </summary>
public class SearchGsc : Search
{
    /// <summary>The sites the grant can see.</summary>
    private const string SitesUrl = "https://www.googleapis.com/webmasters/v3/sites";

    /// <summary>URL Inspection, which reports the index status of one address.</summary>
    private const string InspectUrl = "https://searchconsole.googleapis.com/v1/urlInspection/index:inspect";

    /// <summary>How many pages one search analytics query returns at most.</summary>
    private const int RowLimit = 25000;

    /// <summary>Where search analytics stops paging, whatever the date range returned.</summary>
    private const int MaxRows = 1000000;

    private readonly Http http;

    /// <summary>
    /// Create one with a project's own stored grant and token cache.
    /// </summary>
    /// <param name="project">Project.</param>
    public SearchGsc(Project project)
        : this(
            new Http(
                AuthGoogle
                    .For(project.Id, AuxiliaryFamily.Search)
                    .GetAccessToken,
                null
            )
        )
    {
    }

    /// <summary>
    /// Create one using a HTTP client.
    /// </summary>
    /// <param name="http">Http.</param>
    public SearchGsc(Http http) => this.http = http;

    /// <summary>
    /// The service being connected.
    /// </summary>
    public override SearchType Service => SearchType.Gsc;

    /// <summary>
    /// The wording used when reporting this service.
    /// </summary>
    public override string Label => "search console";

    /// <summary>
    /// It is always available.
    /// </summary>
    public override bool Available => true;

    /// <summary>
    /// URL Inspection's own daily quota.
    /// </summary>
    public override int InspectDailyLimit => 2000;

    /// <summary>Request the consent window and wait for it to finish.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task.</returns>
    public override Task Authorize(CancellationToken cancellationToken) => this.http.Authorize(cancellationToken);

    /// <summary>
    /// Request the list of sites the grant can see.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task.</returns>
    public override async Task<List<AuxiliaryProperty>> GetProperties(CancellationToken cancellationToken)
    {
        // The site list is one unpaged response, so a single request returns every site the grant
        // can see.
        JsonNode response = await this.http
            .Get(Welbetor.Utils.Settings.AtRemoteServices(SitesUrl), cancellationToken)

        ;

        // Empty when the grant sees no sites or the answer has no siteEntry array, rather than an
        // error.
        List<AuxiliaryProperty> properties = [];

        if (response["siteEntry"] is JsonArray entries)
        {
            foreach (JsonNode? entry in entries)
            {
                // An entry missing its address becomes empty and is skipped just below.
                string siteUrl = entry?["siteUrl"]?.GetValue<string>() ?? string.Empty;

                string permission = entry?["permissionLevel"]?.GetValue<string>() ?? string.Empty;

                // An unverified site can report nothing, so it's no use for checking a site.
                if (siteUrl == string.Empty || permission == "siteUnverifiedUser")
                {
                    continue;
                }

                // The site address serves as identifier, name and resource alike, so it is what
                // later search analytics and inspection requests are sent with.
                properties.Add(
                    new AuxiliaryProperty(siteUrl, siteUrl, siteUrl)
                );
            }
        }

        return properties;
    }

    /// <summary>
    /// Request the pages one property reports on over a span of days, each with its figures.
    /// </summary>
    /// <param name="property">Property identifier.</param>
    /// <param name="start">First day.</param>
    /// <param name="end">Last day.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Pages found.</returns>
    public override async Task<List<ResourceAuxiliarySearch>> GetPages(
        string property,
        DateOnly start,
        DateOnly end,
        CancellationToken cancellationToken
    )
    {
        // The property is escaped whole, since domain properties hold a colon and prefix
        // properties hold slashes that would otherwise split the path.
        string queryUrl = $"{Welbetor.Utils.Settings.AtRemoteServices(SitesUrl)}/{Uri.EscapeDataString(property)}/searchAnalytics/query";

        List<ResourceAuxiliarySearch> pages = [];

        // Rows are requested in windows of RowLimit, so startRow runs 0, 25000, 50000 and so on.
        int startRow = 0;

        // Stops after 40 full windows, MaxRows divided by RowLimit, even if more rows remain.
        while (startRow < MaxRows)
        {
            // Dates are formatted with the invariant culture so the yyyy-MM-dd text never picks up
            // local digits or calendars.
            JsonObject body = new()
            {
                ["startDate"] = start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["endDate"] = end.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["dimensions"] = new JsonArray("page"),
                ["rowLimit"] = RowLimit,
                ["startRow"] = startRow
            };

            JsonNode response = await this.http.Post(queryUrl, body, cancellationToken);

            // No rows at all is a property that reports nothing over this span.
            if (response["rows"] is not JsonArray rows || rows.Count == 0)
            {
                break;
            }

            foreach (JsonNode? row in rows)
            {
                // The first key is the page, the only dimension asked for.
                string url = row?["keys"]?[0]?.GetValue<string>() ?? string.Empty;

                if (url == string.Empty)
                {
                    continue;
                }

                // Clicks and impressions arrive as JSON numbers and are read as doubles, then
                // truncated to whole counts; a missing figure becomes zero rather than null.
                pages.Add(
                    new ResourceAuxiliarySearch(url)
                    {
                        Clicks = (long?)(row?["clicks"]?.GetValue<double>() ?? 0),
                        Impressions = (long?)(row?["impressions"]?.GetValue<double>() ?? 0),
                        Ctr = row?["ctr"]?.GetValue<double>() ?? 0,
                        Position = row?["position"]?.GetValue<double>() ?? 0
                    }
                );
            }

            // A short page is the last one, so there is nothing to ask for after it.
            if (rows.Count < RowLimit)
            {
                break;
            }

            // Only reached after a full window, so the next request starts right after the last
            // row received.
            startRow += RowLimit;
        }

        return pages;
    }

    /// <summary>Request URL Inspection's verdict on one address.</summary>
    /// <param name="property">Property identifier.</param>
    /// <param name="url">Address.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Verdict.</returns>
    public override async Task<ResourceAuxiliarySearch> Inspect(
        string property,
        Uri url,
        CancellationToken cancellationToken
    )
    {
        JsonObject body = new()
        {
            ["inspectionUrl"] = url.AbsoluteUri,
            ["siteUrl"] = property
        };

        JsonNode response = await this.http.Post(Welbetor.Utils.Settings.AtRemoteServices(InspectUrl), body, cancellationToken);

        // Any missing level in the answer leaves status null, and every field below then falls
        // back to empty or null.
        JsonNode? status = response["inspectionResult"]?["indexStatusResult"];

        string verdict = status?["verdict"]?.GetValue<string>() ?? string.Empty;

        // Nothing serving it is the same as not indexed, and a page that wasn't covered yet is unknown rather than not wanted.
        bool? indexed = verdict switch
        {
            "PASS" => true,

            "FAIL" or "NEUTRAL" => false,

            _ => null
        };

        DateTimeOffset? crawled = null;

        // A missing crawl time is empty text, which fails to parse and leaves crawled null.
        string crawlTime = status?["lastCrawlTime"]?.GetValue<string>() ?? string.Empty;

        // AssumeUniversal reads a time with no offset as UTC rather than local time.
        if (DateTimeOffset.TryParse(crawlTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
        {
            crawled = parsed;
        }

        return new ResourceAuxiliarySearch(url.AbsoluteUri)
        {
            Indexed = indexed,
            Coverage = status?["coverageState"]?.GetValue<string>(),
            Canonical = status?["googleCanonical"]?.GetValue<string>(),
            Crawled = crawled
        };
    }

    /// <summary>
    /// The property covering a project's address, by its most specific match.
    /// </summary>
    /// <param name="projectUri">Address.</param>
    /// <param name="properties">Properties accessible.</param>
    /// <returns>Property found or null.</returns>
    public override AuxiliaryProperty? MatchProperty(Uri projectUri, List<AuxiliaryProperty> properties)
    {
        // Null is returned when no property covers the address.
        AuxiliaryProperty? best = null;
        // Starts below zero so the first covering property always wins over nothing.
        int bestLength = -1;

        foreach (AuxiliaryProperty property in properties)
        {
            int length;

            // The prefix is compared without regard to case, and the domain taken is everything
            // after it, for example "sc-domain:example.com" gives "example.com".
            if (property.Id.StartsWith("sc-domain:", StringComparison.OrdinalIgnoreCase))
            {
                string domain = property.Id["sc-domain:".Length..];

                // A domain property covers its host and every subdomain of it.
                if (
                    !projectUri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase)
                    && !projectUri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)
                )
                {
                    continue;
                }

                length = domain.Length;
            }
            else if (
                Uri.TryCreate(property.Id, UriKind.Absolute, out Uri? prefix)
                && projectUri.AbsoluteUri.StartsWith(prefix.AbsoluteUri, StringComparison.OrdinalIgnoreCase)
            )
            {
                length = prefix.AbsoluteUri.Length - prefix.Scheme.Length - "://".Length;
            }
            else
            {
                continue;
            }

            // The longest covering one is the site itself, the rest are what it inherits from.
            if (length > bestLength)
            {
                best = property;
                bestLength = length;
            }
        }

        return best;
    }
}
