namespace Welbetor.Cli;

/// <summary>
/// The options each verb takes, in the order help lists them. Each verb's options bind to the
/// properties of its class in Verb.cs by name (--perpage to PerPage, --ignore-numbers to
/// IgnoreNumbers), except update's --name, --urls and --crawler-* options, which go into
/// <c>UpdateVerb.Given</c> under their long names. -h is every verb's, see <see cref="Flags.Help"/>.
/// </summary>
internal static class VerbsSchema
{
    public static readonly Flag[] List = [Flags.Format];

    public static readonly Flag[] Create = [Flags.ProjectName, Flags.Urls, Flags.ProjectType, Flags.Format];

    public static readonly Flag[] Crawl = [Flags.Project, Flags.Mode, Flags.Log, Flags.Format];

    public static readonly Flag[] Api =
    [
        Flags.Method,
        Flags.Project,
        Flags.Fields,
        Flags.Ids,
        Flags.Query,
        Flags.Collection,
        Flags.External,
        Flags.NoRobots,
        Flags.Extras,
        Flags.Complete,
        Flags.Sort,
        Flags.Offset,
        Flags.PerPage,
        Flags.Distinct,
        Flags.Categories,
        Flags.Levels,
        Flags.Selectors,
        Flags.Keywords,
        Flags.Language,
        Flags.IgnoreNumbers,
        Flags.IgnorePunctuation,
        Flags.AffFile,
        Flags.DicFile,
        Flags.WarcType,
        Flags.ApiFormat,
        Flags.Output,
    ];

    /// <summary>
    /// The crawler options follow in the order of the settings table update prints.
    /// </summary>
    public static readonly Flag[] Update =
    [
        Flags.Project,
        Flags.ProjectName,
        Flags.Urls,
        Flags.CrawlerThreadModel,
        Flags.CrawlerExternalPages,
        Flags.CrawlerPageAssets,
        Flags.CrawlerCrawlDelay,
        Flags.CrawlerNetworkTimeout,
        Flags.CrawlerSitemapEnabled,
        Flags.CrawlerSitemapUrl,
        Flags.CrawlerJavascriptEnabled,
        Flags.CrawlerJavascriptTimeout,
        Flags.CrawlerHeadersAuthorization,
        Flags.CrawlerHeadersXAuthToken,
        Flags.CrawlerHeadersUserAgent,
        Flags.CrawlerFollowAll,
        Flags.CrawlerIndexMetaNoRobots,
        Flags.CrawlerRewrites,
        Flags.CrawlerPathExclusions,
        Flags.CrawlerSearchType,
        Flags.CrawlerSearchProperty,
        Flags.CrawlerSearchInspect,
        Flags.CrawlerSearchDays,
        Flags.CrawlerSearchKey,
        Flags.CrawlerAnalyticsType,
        Flags.CrawlerAnalyticsProperty,
        Flags.CrawlerAnalyticsUrl,
        Flags.CrawlerAnalyticsDays,
        Flags.CrawlerAnalyticsKey,
        Flags.Format,
    ];

    public static readonly Flag[] Delete = [Flags.Project, Flags.Search, Flags.Analytics, Flags.Format];

    public static readonly Flag[] Manage = [Flags.InstallChromium, Flags.UninstallChromium];

    public static readonly Flag[] Mcp = [];

    public static readonly Flag[] Validate = [Flags.Email, Flags.Message];

    /// <summary>
    /// The verbs by their command-line name, in the order help lists them.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Flag[]> ByVerb = new Dictionary<string, Flag[]>
    {
        ["list"] = List,
        ["create"] = Create,
        ["crawl"] = Crawl,
        ["api"] = Api,
        ["update"] = Update,
        ["delete"] = Delete,
        ["manage"] = Manage,
        ["mcp"] = Mcp,
        ["validate"] = Validate,
    };
}
