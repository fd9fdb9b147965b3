/*
 * Declares every command-line option once, as static read-only Flag instances built with object
 * initializers and never changed afterwards. Closed choice lists are not repeated here: each such
 * Vals is an InputChoices array passed through ChoiceFormatting.Join with ", ". CrawlerBoolean,
 * for example, becomes "true, false", and a value added to an array reaches help and the MCP
 * schema with no edit here. Number lists are written out as literals instead. The #region blocks
 * only group the declarations for reading and carry no meaning in C#.
 */
namespace Welbetor.Cli;

/// <summary>
/// Every command-line option, one instance each. <see cref="VerbsSchema"/> says which verb takes
/// which. Choice lists come from <see cref="InputChoices"/>; the number lists are those of
/// <c>ProjectCrawlSettings.Get…Options</c>, which checks the value again when it is applied.
/// </summary>
internal static class Flags
{
    #region Projects

    /// <summary>
    /// Free text with no Vals, so help and the schema show no choices. Being one instance, the same
    /// -p alias applies on every verb that takes it.
    /// </summary>
    public static readonly Flag Project = new()
    {
        Name = "--project",
        Short = "-p",
        Desc = "The project, by id or name.",
    };

    public static readonly Flag ProjectName = new()
    {
        Name = "--name",
        Short = "-n",
        Desc = "The project name: required to create, a new name to update.",
    };

    public static readonly Flag Urls = new()
    {
        Name = "--urls",
        Short = "-u",
        Desc = "The url to crawl, or several, one per line, for a CrawledList project; @file reads " +
            "them from a file, one per line. update: a CrawledList project's urls, replacing them all.",
    };

    /// <summary>
    /// Vals comes out as "CrawledUrl, CrawledList", the only joined list here kept in mixed case,
    /// matching InputChoices.ProjectType.
    /// </summary>
    public static readonly Flag ProjectType = new()
    {
        Name = "--type",
        Short = "-t",
        Vals = ChoiceFormatting.Join(InputChoices.ProjectType, ", "),
        Desc = "CrawledUrl crawls one site from its url, CrawledList fetches exactly the urls listed. " +
            "Default CrawledUrl; several urls make a CrawledList.",
    };

    /// <summary>
    /// Shares --format and -f with ApiFormat below, but the two are separate instances with
    /// different Vals: "text, json" here, "json, csv, warc" there. A name alone therefore does not
    /// tell which of the two is meant.
    /// </summary>
    public static readonly Flag Format = new()
    {
        Name = "--format",
        Short = "-f",
        Vals = ChoiceFormatting.Join(InputChoices.Format, ", "),
        Desc = "Output format. Default text.",
    };

    #endregion

    #region crawl

    /// <summary>
    /// Joined from CrawlerMode, Vals reads "auto, new, continue, search, analytics, inspect", with
    /// auto first as the default the Desc names.
    /// </summary>
    public static readonly Flag Mode = new()
    {
        Name = "--mode",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerMode, ", "),
        Desc = "What to crawl. new starts over, continue resumes a paused crawl, auto (default) " +
            "continues a paused crawl and otherwise starts new. search or analytics refreshes a " +
            "linked service's data over the last crawl, inspect continues Search Console's URL inspection.",
    };

    public static readonly Flag Log = new()
    {
        Name = "--log",
        Short = "-l",
        Desc = "Write the crawl's log to this file.",
    };

    #endregion

    #region update: crawler settings

    /// <summary>
    /// Vals runs "single, gentle, standard, turbo", fewest threads first. The option is not marked
    /// Licensed, so help and the schema show no license note for it as a whole. Only the Desc tells
    /// of turbo's license and its fallback to standard.
    /// </summary>
    public static readonly Flag CrawlerThreadModel = new()
    {
        Name = "--crawler-thread-model",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerThreadModel, ", "),
        Desc = "How many requests run at once: single 1, gentle 4, standard 8, turbo 10 (turbo needs a " +
            "paid license, else standard). A crawl delay slows standard to gentle, and standard can't " +
            "run with JavaScript rendering. Default standard.",
    };

    public static readonly Flag CrawlerExternalPages = new()
    {
        Name = "--crawler-external-pages",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerExternalPages, ", "),
        Desc = "Pages on other sites the project links to: ignore, norobots (listed without being " +
            "fetched) or get. Default get for a CrawledUrl project, ignore for a CrawledList.",
    };

    /// <summary>
    /// "get+" stays in Vals with its plus sign, as typed. Per InputChoices, the parser turns it
    /// back into getplus before reading the enum.
    /// </summary>
    public static readonly Flag CrawlerPageAssets = new()
    {
        Name = "--crawler-page-assets",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerPageAssets, ", "),
        Desc = "Images, CSS, scripts and other files pages load: ignore, norobots (listed without " +
            "being fetched), get, or get+, which also downloads media sent without a Content-Length " +
            "to measure it. Default get for a CrawledUrl project, ignore for a CrawledList.",
    };

    /// <summary>
    /// UDouble with an all-number Vals, so the MCP schema types it as a number. Kind governs
    /// command-line parsing, and Vals gives the allowed steps, written out here rather than joined.
    /// </summary>
    public static readonly Flag CrawlerCrawlDelay = new()
    {
        Name = "--crawler-crawl-delay",
        Kind = FlagKind.UDouble,
        Vals = "0, 0.25, 0.5, 1, 2, 3, 4, 5, 10",
        Desc = "Seconds to wait after each page. Higher is gentler on the server, lower is faster. Default 0.",
    };

    public static readonly Flag CrawlerNetworkTimeout = new()
    {
        Name = "--crawler-network-timeout",
        Kind = FlagKind.UDouble,
        Vals = "5, 10, 15, 30, 45, 60, 90",
        Desc = "Seconds to wait for a response before giving up on a request. Default 15.",
    };

    /// <summary>
    /// Str kind with Vals "true, false": the word is typed after the option, not given as a switch.
    /// Because every value is true or false, the MCP schema offers a boolean. The other crawler
    /// on/off options follow the same pattern.
    /// </summary>
    public static readonly Flag CrawlerSitemapEnabled = new()
    {
        Name = "--crawler-sitemap-enabled",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerBoolean, ", "),
        Desc = "Fetch the sitemap at the sitemap url, with its child sitemaps, for the issues list's " +
            "sitemap checks. CrawledUrl projects only. Default false.",
    };

    public static readonly Flag CrawlerSitemapUrl = new()
    {
        Name = "--crawler-sitemap-url",
        Desc = "Where the sitemap is, a path on the project's host. Default /sitemap.xml.",
    };

    /// <summary>
    /// One of six options in this class with Licensed set, alongside the JavaScript timeout, the
    /// three header options and the path exclusions. The flag only marks help and the schema.
    /// </summary>
    public static readonly Flag CrawlerJavascriptEnabled = new()
    {
        Name = "--crawler-javascript-enabled",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerBoolean, ", "),
        Desc = "Render the project's pages with JavaScript in Chromium, for sites that build their " +
            "content in the browser. Slower. Default false.",
        Licensed = true,
    };

    /// <summary>
    /// Its list repeats the crawl delay's steps up to 10, then adds 15 to 60. With a network
    /// timeout of 15, for instance, the steps 30 to 60 lie above the bound the Desc states, which
    /// Vals alone does not express.
    /// </summary>
    public static readonly Flag CrawlerJavascriptTimeout = new()
    {
        Name = "--crawler-javascript-timeout",
        Kind = FlagKind.UDouble,
        Vals = "0, 0.25, 0.5, 1, 2, 3, 4, 5, 10, 15, 30, 45, 60",
        Desc = "Seconds a rendered page may wait for the network to go idle, at most the network " +
            "timeout. Default 10.",
        Licensed = true,
    };

    /// <summary>
    /// An empty value here removes the header, so it is meaningful rather than absent. Code reading
    /// the option has to tell an empty value from a missing option.
    /// </summary>
    public static readonly Flag CrawlerHeadersAuthorization = new()
    {
        Name = "--crawler-headers-authorization",
        Desc = "Authorization header sent to the project's own hosts. Empty removes it.",
        Licensed = true,
    };

    public static readonly Flag CrawlerHeadersXAuthToken = new()
    {
        Name = "--crawler-headers-x-auth-token",
        Desc = "X-Auth-Token header sent to the project's own hosts. Empty removes it.",
        Licensed = true,
    };

    public static readonly Flag CrawlerHeadersUserAgent = new()
    {
        Name = "--crawler-headers-user-agent",
        Desc = "User-Agent header in place of WelbeTor's. robots.txt is still read as WelbeTor's. " +
            "Empty removes it.",
        Licensed = true,
    };

    public static readonly Flag CrawlerFollowAll = new()
    {
        Name = "--crawler-follow-all",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerBoolean, ", "),
        Desc = "Follow links marked rel=nofollow too. Default false.",
    };

    public static readonly Flag CrawlerIndexMetaNoRobots = new()
    {
        Name = "--crawler-index-meta-norobots",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerBoolean, ", "),
        Desc = "Index pages whose robots meta tag says noindex or nofollow. Default false.",
    };

    /// <summary>
    /// Free text with no Vals: the comma-separated list and the trailing * patterns are interpreted
    /// where the value is applied.
    /// </summary>
    public static readonly Flag CrawlerRewrites = new()
    {
        Name = "--crawler-rewrites",
        Desc = "Query arguments to drop from every url, comma-separated, a trailing * for all that start " +
            "alike (sessionid, utm_*), so the variants crawl as one page. Empty clears.",
    };

    public static readonly Flag CrawlerPathExclusions = new()
    {
        Name = "--crawler-path-exclusions",
        Desc = "Paths the crawl skips, one per line, replacing the list. A plain entry matches within " +
            "the url, regex: before a pattern matches the path. Empty clears.",
        Licensed = true,
    };

    public static readonly Flag CrawlerSearchType = new()
    {
        Name = "--crawler-search-type",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerSearchType, ", "),
        Desc = "The linked search service: Google Search Console (gsc) or Bing Webmaster Tools. Default none.",
    };

    public static readonly Flag CrawlerSearchProperty = new()
    {
        Name = "--crawler-search-property",
        Desc = "The search service's property (sc-domain:example.com). Linking a key sets the one " +
            "matching the project's url.",
    };

    public static readonly Flag CrawlerSearchInspect = new()
    {
        Name = "--crawler-search-inspect",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerBoolean, ", "),
        Desc = "Ask Search Console for each page's index status, up to 2,000 pages a day. Default false.",
    };

    /// <summary>
    /// UInt with Vals "7, 28, 30, 90, 180, 365", all numbers, so the MCP schema offers a number.
    /// CrawlerAnalyticsDays carries the same list as its own literal, so changing one list leaves
    /// the other as it was.
    /// </summary>
    public static readonly Flag CrawlerSearchDays = new()
    {
        Name = "--crawler-search-days",
        Kind = FlagKind.UInt,
        Vals = "7, 28, 30, 90, 180, 365",
        Desc = "Days of search data to load. Default 30.",
    };

    public static readonly Flag CrawlerSearchKey = new()
    {
        Name = "--crawler-search-key",
        Desc = "The search service's credential: a Google service account key's JSON or a Bing API " +
            "key; @file reads it from a file. Checked with the service before anything is saved. " +
            "Empty logs out.",
    };

    public static readonly Flag CrawlerAnalyticsType = new()
    {
        Name = "--crawler-analytics-type",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerAnalyticsType, ", "),
        Desc = "The linked analytics service: Google Analytics (ga) or Matomo, which also needs the " +
            "analytics url. Default none.",
    };

    public static readonly Flag CrawlerAnalyticsProperty = new()
    {
        Name = "--crawler-analytics-property",
        Desc = "The analytics service's property or site. Linking a key sets the one matching the " +
            "project's url.",
    };

    public static readonly Flag CrawlerAnalyticsUrl = new()
    {
        Name = "--crawler-analytics-url",
        Desc = "The Matomo address, https.",
    };

    public static readonly Flag CrawlerAnalyticsDays = new()
    {
        Name = "--crawler-analytics-days",
        Kind = FlagKind.UInt,
        Vals = "7, 28, 30, 90, 180, 365",
        Desc = "Days of analytics data to load. Default 30.",
    };

    public static readonly Flag CrawlerAnalyticsKey = new()
    {
        Name = "--crawler-analytics-key",
        Desc = "The analytics service's credential: a Google service account key's JSON or a Matomo " +
            "auth token; @file reads it from a file. Checked with the service before anything is " +
            "saved. Empty logs out.",
    };

    #endregion

    #region api

    /// <summary>
    /// Vals lists the nine methods of InputChoices.ApiMethod in their declared order, which is the
    /// order help shows them.
    /// </summary>
    public static readonly Flag Method = new()
    {
        Name = "--method",
        Short = "-m",
        Vals = ChoiceFormatting.Join(InputChoices.ApiMethod, ", "),
        Desc = "The API method. -m <method> -h shows its options and examples.",
    };

    public static readonly Flag ApiFormat = new()
    {
        Name = "--format",
        Short = "-f",
        Vals = ChoiceFormatting.Join(InputChoices.ApiFormat, ", "),
        Desc = "Output format. Default json; warc is GetExporterReport's and needs --output.",
    };

    public static readonly Flag Output = new()
    {
        Name = "--output",
        Short = "-o",
        Desc = "Write the output to this file.",
    };

    public static readonly Flag Fields = new()
    {
        Name = "--fields",
        Desc = "Fields to include beyond the method's defaults, pipe-separated: \"urls|created\".",
    };

    public static readonly Flag Ids = new()
    {
        Name = "--ids",
        Desc = "GetProjects: project ids, pipe-separated. Default all projects.",
    };

    /// <summary>
    /// UInt with empty Vals: as far as this descriptor goes, any unsigned number is accepted.
    /// Together with PerPage, an offset of 100 and a page size of 100 give the second page.
    /// </summary>
    public static readonly Flag Offset = new()
    {
        Name = "--offset",
        Kind = FlagKind.UInt,
        Desc = "Results to skip, for the next page.",
    };

    /// <summary>
    /// Empty Vals, so no list bounds the value here; the limit of 100 appears only in Desc.
    /// </summary>
    public static readonly Flag PerPage = new()
    {
        Name = "--perpage",
        Kind = FlagKind.UInt,
        Desc = "Results per page, at most 100.",
    };

    public static readonly Flag Sort = new()
    {
        Name = "--sort",
        Desc = "A field for ascending, -field for descending.",
    };

    /// <summary>
    /// Str with "true, false" rather than a Bool switch, because three states are needed. Absent
    /// gives both kinds of crawl, true gives only finished ones and false only unfinished ones; a
    /// switch could not say false.
    /// </summary>
    public static readonly Flag Complete = new()
    {
        Name = "--complete",
        Vals = ChoiceFormatting.Join(InputChoices.CrawlerBoolean, ", "),
        Desc = "GetCrawls: only finished crawls (true) or only unfinished ones (false). Default both.",
    };

    public static readonly Flag Query = new()
    {
        Name = "--query",
        Desc = "Fulltext boolean search with field: value terms, as in the app's search.",
    };

    public static readonly Flag Collection = new()
    {
        Name = "--collection",
        Vals = ChoiceFormatting.Join(InputChoices.ApiResourcesCollection, ", "),
        Desc = "HTML pages, the files they load (assets), or any.",
    };

    /// <summary>
    /// A Bool switch: its presence alone turns it on, and no value follows it.
    /// </summary>
    public static readonly Flag External = new()
    {
        Name = "--external",
        Kind = FlagKind.Bool,
        Desc = "Include resources on other sites the project links to.",
    };

    public static readonly Flag NoRobots = new()
    {
        Name = "--norobots",
        Kind = FlagKind.Bool,
        Desc = "Include resources excluded by robots rules and the urls the crawl couldn't fetch.",
    };

    /// <summary>
    /// Vals names single extras, while the typed value may join several with |, as
    /// "snippets|matches". A check against Vals has to split the value first, and the same holds
    /// for Categories and Levels.
    /// </summary>
    public static readonly Flag Extras = new()
    {
        Name = "--extras",
        Vals = ChoiceFormatting.Join(InputChoices.ApiResourcesExtras, ", "),
        Desc = "GetResources: extras per result, pipe-separated. matches runs --selectors.",
    };

    public static readonly Flag Selectors = new()
    {
        Name = "--selectors",
        Desc = "Selectors as type:result:selector or type:selector, one per line.",
    };

    public static readonly Flag Distinct = new()
    {
        Name = "--distinct",
        Kind = FlagKind.Bool,
        Desc = "One row per issue, broken url or scraped value instead of one per page.",
    };

    public static readonly Flag Categories = new()
    {
        Name = "--categories",
        Vals = ChoiceFormatting.Join(InputChoices.PluginIssuesListCategory, ", "),
        Desc = "GetIssuesReport: the categories to include, pipe-separated. Default all.",
    };

    public static readonly Flag Levels = new()
    {
        Name = "--levels",
        Vals = ChoiceFormatting.Join(InputChoices.PluginIssuesListLevel, ", "),
        Desc = "GetIssuesReport: the levels to include, pipe-separated. Default all.",
    };

    /// <summary>
    /// Vals is left empty because the option serves two reports with different values. The
    /// spell-check dictionaries are spliced into Desc instead, so it reads "...the dictionary,
    /// en_US, en_GB, en_AU, default en_US...".
    /// </summary>
    public static readonly Flag Language = new()
    {
        Name = "--language",
        Desc = "GetSpellCheckReport: the dictionary, " + ChoiceFormatting.Join(InputChoices.PluginSpellCheckLanguage, ", ") +
            ", default en_US. GetCannibalizationReport: the stemming language as a two-letter code, default en.",
    };

    public static readonly Flag IgnoreNumbers = new()
    {
        Name = "--ignore-numbers",
        Kind = FlagKind.Bool,
        Desc = "GetSpellCheckReport: skip tokens that are numbers.",
    };

    public static readonly Flag IgnorePunctuation = new()
    {
        Name = "--ignore-punctuation",
        Kind = FlagKind.Bool,
        Desc = "GetSpellCheckReport: skip tokens that are punctuation.",
    };

    /// <summary>
    /// A free-text path. The Desc pairs it with --dic-file, but nothing in this descriptor links
    /// the two.
    /// </summary>
    public static readonly Flag AffFile = new()
    {
        Name = "--aff-file",
        Desc = "GetSpellCheckReport: a Hunspell .aff file, with --dic-file, for a dictionary of your own.",
    };

    public static readonly Flag DicFile = new()
    {
        Name = "--dic-file",
        Desc = "GetSpellCheckReport: a Hunspell .dic file, with --aff-file.",
    };

    public static readonly Flag Keywords = new()
    {
        Name = "--keywords",
        Desc = "GetCannibalizationReport: the keyword phrases, one per line, each checked on its own.",
    };

    /// <summary>
    /// Vals is "html, markdown". The Desc ties it to -f warc, a value only ApiFormat offers, not
    /// Format.
    /// </summary>
    public static readonly Flag WarcType = new()
    {
        Name = "--warc-type",
        Vals = ChoiceFormatting.Join(InputChoices.ApiWarcType, ", "),
        Desc = "-f warc: each record's body, the stored HTML or the page as markdown.",
    };

    #endregion

    #region delete, manage, validate, help

    /// <summary>
    /// A Bool switch whose name is the bare --search, a separate option from the --crawler-search-*
    /// settings.
    /// </summary>
    public static readonly Flag Search = new()
    {
        Name = "--search",
        Kind = FlagKind.Bool,
        Desc = "Clear only the linked search service's loaded data; the project and its link stay.",
    };

    public static readonly Flag Analytics = new()
    {
        Name = "--analytics",
        Kind = FlagKind.Bool,
        Desc = "Clear only the linked analytics service's loaded data; the project and its link stay.",
    };

    public static readonly Flag InstallChromium = new()
    {
        Name = "--install-chromium",
        Kind = FlagKind.Bool,
        Desc = "Install Chromium for JavaScript rendering.",
    };

    public static readonly Flag UninstallChromium = new()
    {
        Name = "--uninstall-chromium",
        Kind = FlagKind.Bool,
        Desc = "Remove the Chromium that JavaScript rendering installed.",
    };

    public static readonly Flag Email = new()
    {
        Name = "--email",
        Desc = "The email the license was issued to.",
    };

    public static readonly Flag Message = new()
    {
        Name = "--message",
        Desc = "The license message, as received.",
    };

    /// <summary>
    /// A Bool switch with -h. Combining it with -m to show a method's help, as the Desc says,
    /// happens outside this descriptor.
    /// </summary>
    public static readonly Flag Help = new()
    {
        Name = "--help",
        Short = "-h",
        Kind = FlagKind.Bool,
        Desc = "Show help: of the program, of a verb, or of an api method with -m.",
    };

    #endregion
}
