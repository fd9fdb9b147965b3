namespace Welbetor.Cli;

/// <summary>
/// The closed value lists of the command line and the MCP tools: what an option or argument
/// accepts, in the order help and the schemas list them. Each list is the lower-case spelling of
/// the enum or setting it is parsed into, so checking a value is a plain Contains.
/// </summary>
public static class InputChoices
{
    #region Projects and crawls

    /// <summary>
    /// Project types (<c>Models.ProjectType</c> less Unknown), as create takes them.
    /// </summary>
    public static readonly string[] ProjectType = ["CrawledUrl", "CrawledList"];

    /// <summary>
    /// Crawl modes, in the order <c>CrawlMode.Resolve</c> reads them: auto, the default, picks new
    /// or continue by the project's state; search, analytics and inspect run a linked service over
    /// the last crawl.
    /// </summary>
    public static readonly string[] CrawlerMode = ["auto", "new", "continue", "search", "analytics", "inspect"];

    /// <summary>
    /// The values of a crawler option that is on or off.
    /// </summary>
    public static readonly string[] CrawlerBoolean = ["true", "false"];

    /// <summary>
    /// <c>ProjectCrawlThreadModel</c> less Unknown, fewest threads first.
    /// </summary>
    public static readonly string[] CrawlerThreadModel = ["single", "gentle", "standard", "turbo"];

    /// <summary>
    /// <c>ProjectExternalPageHandling</c> less Unknown.
    /// </summary>
    public static readonly string[] CrawlerExternalPages = ["ignore", "norobots", "get"];

    /// <summary>
    /// <c>ProjectAssetHandling</c> less Unknown. GetPlus is spelled "get+", which the parser turns
    /// back into "getplus".
    /// </summary>
    public static readonly string[] CrawlerPageAssets = ["ignore", "norobots", "get", "get+"];

    /// <summary>
    /// <c>Auxiliary.SearchType</c>: none, Google Search Console, Bing Webmaster Tools.
    /// </summary>
    public static readonly string[] CrawlerSearchType = ["none", "gsc", "bing"];

    /// <summary>
    /// <c>Auxiliary.AnalyticsType</c>: none, Google Analytics, Matomo.
    /// </summary>
    public static readonly string[] CrawlerAnalyticsType = ["none", "ga", "matomo"];

    #endregion

    #region api

    /// <summary>
    /// The methods of the api verb, each with its own help page.
    /// </summary>
    public static readonly string[] ApiMethod =
    [
        "GetProjects",
        "GetCrawls",
        "GetResources",
        "GetLinkCheckReport",
        "GetExporterReport",
        "GetScraperReport",
        "GetSpellCheckReport",
        "GetCannibalizationReport",
        "GetIssuesReport",
    ];

    /// <summary>
    /// Output formats of list, create, crawl, update and delete. Text is the default.
    /// </summary>
    public static readonly string[] Format = ["text", "json"];

    /// <summary>
    /// Output formats of the api verb. JSON is the default; warc is the exporter's archive.
    /// </summary>
    public static readonly string[] ApiFormat = ["json", "csv", "warc"];

    /// <summary>
    /// The body of each WARC record: the stored HTML, or the page as markdown.
    /// </summary>
    public static readonly string[] ApiWarcType = ["html", "markdown"];

    /// <summary>
    /// GetProjects fields beyond id, name and type, in the order <c>Api.GetProjects</c> writes them.
    /// </summary>
    public static readonly string[] ApiProjectsFields = ["created", "modified", "image", "urls"];

    /// <summary>
    /// GetCrawls fields beyond result, id, project and complete.
    /// </summary>
    public static readonly string[] ApiCrawlsFields = ["created", "modified", "report", "time"];

    /// <summary>
    /// <c>Models.CrawlCompleteStatus</c>; any is the default.
    /// </summary>
    public static readonly string[] ApiCrawlsComplete = ["any", "complete", "incomplete"];

    /// <summary>
    /// <c>Models.CrawlSortField</c>, each ascending then descending; -created is the default.
    /// </summary>
    public static readonly string[] ApiCrawlsSort =
    [
        "id", "-id",
        "created", "-created",
        "modified", "-modified",
        "complete", "-complete",
        "timer", "-timer",
    ];

    /// <summary>
    /// What <c>Api.GetCollectionFromInput</c> reads; any is the default.
    /// </summary>
    public static readonly string[] ApiResourcesCollection = ["any", "page", "asset"];

    /// <summary>
    /// GetResources fields beyond result, id, project and url: the ones <c>Api.GetResources</c>
    /// writes, then the public linked-service fields (<c>Auxiliary.Fields.Public</c>) and the two
    /// family wildcards that <c>Fields.ExpandWildcards</c> opens.
    /// </summary>
    public static readonly string[] ApiResourcesFields =
    [
        "name",
        "type",
        "status",
        "href",
        "origin",
        "redirects",
        "time",
        "size",
        "transferred",
        "created",
        "modified",
        "norobots",
        "links",
        "assets",
        "headers",
        "content",
        "search.*",
        "search.clicks",
        "search.impressions",
        "search.ctr",
        "search.position",
        "analytics.*",
        "analytics.views",
        "analytics.visits",
        "analytics.users",
    ];

    /// <summary>
    /// <c>Models.ResourceSortField</c>, each ascending then descending; ? is random order and id,
    /// crawl order, the default. The linked-service sorts carry their field keys.
    /// </summary>
    public static readonly string[] ApiResourcesSort =
    [
        "id", "-id",
        "time", "-time",
        "status", "-status",
        "url", "-url",
        "?",
        "search.clicks", "-search.clicks",
        "search.impressions", "-search.impressions",
        "search.ctr", "-search.ctr",
        "search.position", "-search.position",
        "analytics.views", "-analytics.views",
        "analytics.visits", "-analytics.visits",
        "analytics.users", "-analytics.users",
    ];

    /// <summary>
    /// The extras <c>Api.GetResources</c> adds under each result's extras.
    /// </summary>
    public static readonly string[] ApiResourcesExtras = ["snippets", "markdown", "matches"];

    #endregion

    #region Reports

    /// <summary>
    /// <c>IssueCategory</c>, lower case.
    /// </summary>
    public static readonly string[] PluginIssuesListCategory =
        ["crawl", "indexing", "content", "structured", "language", "performance", "accessibility"];

    /// <summary>
    /// <c>IssueLevel</c>, lower case, highest first: the order of the default -level sort.
    /// </summary>
    public static readonly string[] PluginIssuesListLevel = ["high", "medium", "low", "notice"];

    /// <summary>
    /// The issues list's columns, each ascending then descending; -level is the default.
    /// </summary>
    public static readonly string[] PluginIssuesListSort =
    [
        "id", "-id",
        "level", "-level",
        "issue", "-issue",
        "cnt", "-cnt",
        "detail", "-detail",
        "url", "-url",
        "key", "-key",
        "category", "-category",
    ];

    /// <summary>
    /// The link check's columns; id is the default.
    /// </summary>
    public static readonly string[] PluginLinkCheckSort =
    [
        "id", "-id",
        "status", "-status",
        "url", "-url",
        "reference", "-reference",
    ];

    /// <summary>
    /// The spell check's columns (<c>SpellCheckPlugin</c> headings); term is the default.
    /// </summary>
    public static readonly string[] PluginSpellCheckSort =
    [
        "id", "-id",
        "term", "-term",
        "cnt", "-cnt",
        "tot", "-tot",
        "context", "-context",
        "url", "-url",
    ];

    /// <summary>
    /// The cannibalization columns (<c>CannibalizationPlugin</c> headings); -rank is the default.
    /// </summary>
    public static readonly string[] PluginCannibalizationSort =
    [
        "id", "-id",
        "tf", "-tf",
        "tf-idf", "-tf-idf",
        "rank", "-rank",
        "keywords", "-keywords",
        "url", "-url",
    ];

    /// <summary>
    /// The scraper's columns; id is the default.
    /// </summary>
    public static readonly string[] PluginScraperSort =
    [
        "id", "-id",
        "url", "-url",
        "selector", "-selector",
        "value", "-value",
    ];

    /// <summary>
    /// The dictionaries the command line and MCP offer, en_US the default. The app has more.
    /// </summary>
    public static readonly string[] PluginSpellCheckLanguage = ["en_US", "en_GB", "en_AU"];

    /// <summary>
    /// <c>Utils.SelectorType</c>, the first part of a selector.
    /// </summary>
    public static readonly string[] PluginScraperSelectorType = ["xpath", "css", "regex"];

    /// <summary>
    /// <c>Utils.SelectorCaptureType</c>, the optional middle part of a selector; html is the
    /// default, and regex always gives text.
    /// </summary>
    public static readonly string[] PluginScraperResultType = ["text", "html"];

    #endregion
}
