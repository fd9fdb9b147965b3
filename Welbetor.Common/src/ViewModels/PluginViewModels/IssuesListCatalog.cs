/*
 * Holds fixed audit data with no methods: numeric thresholds, word lists and lookup tables for
 * judging crawled pages, robots.txt files and failed requests, plus one IssueDefinition per
 * reportable issue. Constants are fixed at compile time, and static readonly fields are set once
 * by the type initializer. Each IssueDefinition pairs a dotted id, a category, a severity level, a
 * short title, a description and a remedy. The All array gathers them for callers that walk the
 * whole set. The textual order of the static fields matters because All reads the definitions
 * declared above it.
 */
using System;
using System.Collections.Generic;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// Static, so it is never instantiated. Const values are copied into every calling assembly at
/// compile time, so changing one needs those callers rebuilt. Static readonly fields are read at
/// run time instead.
/// </summary>
public static class IssuesListCatalog
{
    /// <summary>
    /// Two hops is the smallest chain the name marks as long, so by this value a single redirect
    /// stays below it. It is typed int so it compares directly with hop counts.
    /// </summary>
    public const int RedirectChainMinimum = 2;
    /// <summary>
    /// 3,000 ms is 3 seconds, the budget SlowResponse's description refers to. It is typed uint, so
    /// comparing it with a signed int elapsed time promotes both sides to long rather than failing
    /// to compile.
    /// </summary>
    public const uint SlowResponseMilliseconds = 3_000;
    /// <summary>
    /// 1,000,000 bytes in decimal units, a little under 1 MiB (1,048,576). An image of exactly 1
    /// MiB is therefore already past this budget.
    /// </summary>
    public const uint LargeImageBytes = 1_000_000;
    /// <summary>
    /// 512,000 bytes is 500 × 1,024, so this is 500 KiB rather than half a decimal megabyte.
    /// </summary>
    public const uint LargeDocumentBytes = 512_000;
    /// <summary>
    /// The same decimal 1,000,000-byte budget as images. LargeJavaScript's description measures all
    /// scripts a page loads against it, so the value reads as a per-page total rather than a
    /// per-file limit.
    /// </summary>
    public const uint LargeJavaScriptBytes = 1_000_000;
    /// <summary>
    /// By its name, this is the 1,400-byte floor for expecting compression. A 1,000-byte
    /// uncompressed stylesheet sits under it, and a 2,000-byte one is over it.
    /// </summary>
    public const uint CompressionMinimumBytes = 1_400;
    /// <summary>
    /// A viewport maximum-scale floor of 2. It is a double so fractional values such as 1.5 compare
    /// directly, and by this value 1.5 counts as restrictive while 2 does not, matching the
    /// restrictive maximum-scale in ZoomDisabled's remedy.
    /// </summary>
    public const double MinimumMaximumScale = 2;
    /// <summary>
    /// 50,000 entries, the same figure SitemapOverLimit's description states. Keep the two in step
    /// if either changes.
    /// </summary>
    public const int SitemapMaximumLocs = 50_000;
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes, reading the 50 MB in SitemapOverLimit's text as binary
    /// megabytes. The L suffix makes the arithmetic 64-bit. The result would fit in an int, but the
    /// long type matches byte counts held as long.
    /// </summary>
    public const long SitemapMaximumBytes = 50L * 1024 * 1024;
    /// <summary>
    /// The same number as LargeDocumentBytes, but typed int and declared separately, so changing
    /// one budget leaves the other untouched.
    /// </summary>
    public const int RobotsMaximumBytes = 512_000;
    /// <summary>
    /// Three examples per detail. A list capped at this count shows three of ten affected URLs.
    /// </summary>
    public const int DetailExamples = 3;
    /// <summary>
    /// By its name, 200 letters is the least text worth judging for language. A page with 150
    /// letters would fall short of it.
    /// </summary>
    public const int LanguageMinimumLetters = 200;
    /// <summary>
    /// 0.1 is a 10% share. Of 1,000 letters, 100 in the declared language's script reach it exactly
    /// and 99 fall short. This ties to the script test in LangContentMismatch's description.
    /// </summary>
    public const double DeclaredScriptMinimumShare = 0.1;
    /// <summary>
    /// 50 words is the minimum text size before translation comparisons; by the name, a 30-word
    /// main text is below it.
    /// </summary>
    public const int TranslationMinimumWords = 50;
    /// <summary>
    /// 0.4 is 40%. If overlap is taken as a share of words, two 500-word main texts sharing 200
    /// words reach it exactly.
    /// </summary>
    public const double UntranslatedMinimumOverlap = 0.4;
    /// <summary>
    /// The crawler's own agent name for robots.txt rules. It is kept lowercase like the values in
    /// RobotsSearchAgents.
    /// </summary>
    public const string RobotsCrawlerAgent = "welbetor";

    /// <summary>
    /// Lookup is on the whole string with OrdinalIgnoreCase, so "Home" and "HOME" hit, but "Home
    /// page" or "Home " with a trailing space do not. Any trimming must happen before lookup. A
    /// repeated entry would be dropped by HashSet.Add without an error.
    /// </summary>
    public static readonly HashSet<string> VagueTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "untitled","untitled document","untitled page","new page","new page 1","document",
        "home","index","page","welcome","default","title","no title","test"
    };

    /// <summary>
    /// Uses the same whole-string, case-insensitive lookup as VagueTitles: "Read More" matches but
    /// "read more »" does not. The readonly modifier fixes only the reference; the set itself stays
    /// mutable and is shared by every caller.
    /// </summary>
    public static readonly HashSet<string> GenericLinkTexts = new(StringComparer.OrdinalIgnoreCase)
    {
        "click here","click this","go","here","information","learn more","more","more info",
        "more information","right here","read more","see more","start","this"
    };

    /// <summary>
    /// A plain array with no comparer, so the caller decides case handling and whether a phrase
    /// must equal the text or appear inside it. All entries are lowercase. Entries overlap: "not
    /// found" lies inside "page not found", so a containment check hits on the shorter one. The
    /// apostrophes are ASCII, so under ordinal comparison a title with a typographic apostrophe
    /// would not equal "page doesn't exist".
    /// </summary>
    public static readonly string[] NotFoundPhrases =
    [
        "page not found","not found","404 error","error 404","page does not exist",
        "page doesn't exist","page cannot be found","page can't be found","no longer available"
    ];

    /// <summary>
    /// Pairs each robots.txt user-agent value with a display label; "*" is the wildcard group
    /// covering all crawlers. Values are lowercase and Labels carry the display casing, so value
    /// "googlebot" shows as "Googlebot". Array order is kept, so "*" comes first when walked. These
    /// are the crawler and major engines named in RobotsOverbroadBlock's description.
    /// </summary>
    public static readonly (string Value, string Label)[] RobotsSearchAgents =
        [("*", "all crawlers"), ("googlebot", "Googlebot"), ("bingbot", "Bingbot")];

    /// <summary>
    /// Maps a bracketed failure token to two wordings. Sentence stands alone, while Phrase
    /// continues a subject such as a URL, as in "&lt;url&gt; times out". The Ordinal comparer is
    /// case-sensitive, so "[Timeout]" misses. The indexer throws KeyNotFoundException on an unknown
    /// token, while TryGetValue returns false. Two timeout tokens share one wording.
    /// Index-initializer syntax uses the setter, so a repeated key would overwrite the earlier
    /// entry rather than throw.
    /// </summary>
    public static readonly Dictionary<string, (string Sentence, string Phrase)> RequestFailures =
        new(StringComparer.Ordinal)
        {
            ["[timeout]"] = ("The request timed out", "times out"),
            ["[timeout request failure]"] = ("The request timed out", "times out"),
            ["[origin unreachable failure]"] = ("The host could not be reached", "can't be reached"),
            ["[ssl certificate failure]"] = ("The SSL certificate failed validation", "fails SSL certificate validation"),
            ["[cleartext http request prohibited]"] = ("The platform blocked a cleartext HTTP request", "is blocked as cleartext HTTP"),
            ["[indeterminate request failure]"] = ("The request failed without a usable response", "fails without a usable response"),
            ["[invalid url]"] = ("The URL is malformed", "is a malformed URL"),
        };

    /// <summary>
    /// Robots.txt field names outside the core directives, stored lowercase under an Ordinal
    /// comparer. A field written as "Crawl-delay" in a file matches only if it is lowercased before
    /// lookup.
    /// </summary>
    public static readonly HashSet<string> RobotsExtensionFields = new(StringComparer.Ordinal)
        { "crawl-delay", "host", "clean-param", "request-rate", "visit-time", "content-signal", "content-usage" };

    /// <summary>
    /// Maps misspelled robots.txt field names to the correct lowercase name, for example
    /// "dissallow" to "disallow" and "site-map" to "sitemap". It is Ordinal and lowercase like
    /// RobotsExtensionFields. The "user agent" key keeps its inner space, so it matches only input
    /// whose space survives normalization. A repeated key here would overwrite silently.
    /// </summary>
    public static readonly Dictionary<string, string> RobotsMisspellings = new(StringComparer.Ordinal)
    {
        ["useragent"] = "user-agent", ["user agent"] = "user-agent", ["dissallow"] = "disallow",
        ["dissalow"] = "disallow", ["disalow"] = "disallow", ["diasllow"] = "disallow",
        ["disallaw"] = "disallow", ["site-map"] = "sitemap",
    };

    /// <summary>
    /// A single declaration statement creates every definition, each with a dotted id, category,
    /// severity level, title, description and remedy. The id's first segment tracks the category:
    /// crawl, index for Indexing, page for Content, structured, i18n for Language, performance and
    /// accessibility. Ids do not always echo the field name; RequestFailed carries
    /// crawl.fetch.connection_reset, so match definitions by id. Several texts restate values held
    /// above, such as the 50,000-entry and 50 MB sitemap limits, and must be edited alongside them.
    /// </summary>
    public static readonly IssueDefinition
        DnsFailure = new("crawl.fetch.dns_failure", IssueCategory.Crawl, IssueLevel.High, "DNS failure", "Host did not resolve during crawl.", "Correct DNS or remove stale URLs, retry from another network."),
        Timeout = new("crawl.fetch.timeout", IssueCategory.Crawl, IssueLevel.Medium, "Request timeout", "The URL exceeded the configured connection or response deadline.", "Reduce server latency or fix blocked resources, retry after backoff."),
        RequestFailed = new("crawl.fetch.connection_reset", IssueCategory.Crawl, IssueLevel.Medium, "Request failed", "The request failed without a response the crawler could classify.", "Inspect origin or CDN logs and stabilize connection handling."),
        ServerError = new("crawl.http.server_error", IssueCategory.Crawl, IssueLevel.High, "HTTP 5xx", "A URL returned an HTTP error.", "Fix server fault, return 503 only for temporary outages and retry later."),
        AuthRequired = new("crawl.http.auth_required", IssueCategory.Crawl, IssueLevel.Medium, "Unexpected authentication gate", "An internal URL returns 401 or 403.", "Restore public access or mark the URL as intentionally private."),
        NotFound = new("crawl.http.not_found", IssueCategory.Crawl, IssueLevel.Medium, "Broken internal link", "An internal URL returns 404, or other client error.", "Restore the page, update the link, or redirect to a true replacement."),
        Soft404 = new("crawl.http.soft_404", IssueCategory.Crawl, IssueLevel.Low, "Possible soft 404", "A 200 page's title or main heading says the content is missing.", "Return 404 or 410 for absent content, fix rendering if content should exist."),
        EmptySuccess = new("crawl.http.empty_success", IssueCategory.Crawl, IssueLevel.Medium, "Empty response", "A 2xx HTML response has no visible text or media.", "Return meaningful content or correct HTTP status, fix render failure."),
        WrongContentType = new("crawl.http.wrong_content_type", IssueCategory.Crawl, IssueLevel.Low, "Unexpected content type", "A stylesheet, script, or other asset URL serves HTML.", "Set correct media type or repair endpoint."),
        RedirectLoop = new("crawl.redirect.loop", IssueCategory.Crawl, IssueLevel.High, "Redirect loop", "Redirect chain repeats or never reaches the final destination.", "Remove circular redirect, point to one final URL."),
        RedirectChain = new("crawl.redirect.chain", IssueCategory.Crawl, IssueLevel.Low, "Long redirect chain", "A URL takes multiple avoidable redirects before content.", "Link directly to final URL and collapse redirection rules."),
        RedirectBroken = new("crawl.redirect.broken_target", IssueCategory.Crawl, IssueLevel.Medium, "Redirect ends in error", "Redirect target returns 4xx, 5xx, or HTTP failure.", "Change redirect to a working destination."),
        MetaRefresh = new("crawl.redirect.meta_refresh", IssueCategory.Crawl, IssueLevel.Low, "Client-side refresh redirect", "An HTML refresh moves users and depends on the page processing.", "Prefer a server redirect where possible."),
        RobotsUnreachable = new("crawl.robots.unreachable", IssueCategory.Crawl, IssueLevel.High, "Robots file unreachable", "robots.txt returned a server error, so crawlers treat the whole site as disallowed.", "Restore robots.txt: serve it with 200, or 404 when there are no rules."),
        RobotsParseError = new("crawl.robots.parse_error", IssueCategory.Crawl, IssueLevel.Low, "Robots rules malformed", "One or more robots.txt lines cannot be parsed reliably.", "Correct syntax while preserving valid rules."),
        RobotsNoindexInFile = new("crawl.robots.noindex_in_file", IssueCategory.Crawl, IssueLevel.Low, "Noindex in robots.txt", "robots.txt contains a noindex or nofollow rule, which search engines ignore.", "Use robots meta or X-Robots-Tag on crawlable URLs."),
        RobotsOverbroadBlock = new("crawl.robots.overbroad_block", IssueCategory.Crawl, IssueLevel.Medium, "Broad robots exclusion", "A robots.txt rule disallows the whole site, for every crawler or a major search engine.", "Narrow the disallow and verify intended URL samples."),
        RobotsBlockedResource = new("crawl.robots.blocked_resource", IssueCategory.Crawl, IssueLevel.Medium, "Render resource blocked", "A stylesheet or script needed to render the page is disallowed by robots.txt.", "Allow the resource in robots.txt, or make the page meaningful without it."),
        RobotsNoindexConflict = new("crawl.robots.noindex_conflict", IssueCategory.Crawl, IssueLevel.Medium, "Disallow hides noindex", "A noindex page is disallowed for a search engine, which can't fetch it to see the noindex.", "Allow crawling until noindex is seen, or use authentication/removal as appropriate."),
        UncrawlableLink = new("crawl.links.uncrawlable_navigation", IssueCategory.Crawl, IssueLevel.Low, "Navigation is not crawlable", "A link-like href cannot be followed.", "Use real <a href> URLs for navigation, and buttons for in-page actions."),
        Orphan = new("crawl.links.orphan", IssueCategory.Crawl, IssueLevel.Low, "Sitemap URL has no internal inlinks", "A valid sitemap page is not reachable through discovered internal links.", "Add relevant internal links or remove obsolete sitemap entry."),
        FragmentMissing = new("crawl.links.fragment_missing", IssueCategory.Crawl, IssueLevel.Low, "Broken anchor link", "A link fragment has no matching target ID on destination page.", "Fix fragment or add target ID."),
        MalformedUrl = new("crawl.links.malformed_url", IssueCategory.Crawl, IssueLevel.Low, "Malformed URL", "An href cannot be resolved to a valid supported URL.", "Correct URL encoding or href syntax."),
        ExternalBroken = new("crawl.links.external_broken", IssueCategory.Crawl, IssueLevel.Low, "Broken external link", "Outbound destination fails or returns 4xx/5xx.", "Update, replace, or remove link after verifying externally."),
        InternalRedirect = new("crawl.links.internal_redirect", IssueCategory.Crawl, IssueLevel.Low, "Internal redirect", "Internal links point to a redirecting URL.", "Link directly to the final destination."),
        CanonicalMultiple = new("index.canonical.multiple", IssueCategory.Indexing, IssueLevel.Medium, "Multiple canonical elements", "Page declares more than one canonical target.", "Keep one unambiguous canonical target."),
        CanonicalInvalid = new("index.canonical.invalid_url", IssueCategory.Indexing, IssueLevel.Medium, "Canonical URL malformed", "Canonical href is empty, unsupported, or cannot resolve.", "Use one absolute, resolvable HTTP(S) URL."),
        CanonicalNonIndexable = new("index.canonical.non_indexable_target", IssueCategory.Indexing, IssueLevel.Medium, "Canonical points to non-indexable URL", "Target is noindex, disallowed, erroring, or unreachable.", "Point to a live, indexable representative or fix target."),
        CanonicalRedirect = new("index.canonical.redirect_target", IssueCategory.Indexing, IssueLevel.Low, "Canonical points to redirect", "Declared target redirects rather than serving final content.", "Use the final representative URL directly."),
        CanonicalChain = new("index.canonical.chain", IssueCategory.Indexing, IssueLevel.Low, "Canonical chain", "A canonical target itself declares another canonical.", "Point each duplicate directly to the final representative."),
        CanonicalCycle = new("index.canonical.cycle", IssueCategory.Indexing, IssueLevel.Medium, "Canonical cycle", "Canonical declarations form a cycle.", "Choose one representative and point variants to it."),
        CanonicalCrossHost = new("index.canonical.cross_host_unexpected", IssueCategory.Indexing, IssueLevel.Low, "Unexpected cross-host canonical", "Page canonicals to a host outside the project.", "Verify ownership and choose intended canonical."),
        SitemapOverLimit = new("index.sitemap.over_limit", IssueCategory.Indexing, IssueLevel.Medium, "Sitemap exceeds limits", "One sitemap exceeds 50,000 entries or 50 MB uncompressed.", "Split into sitemap files and use an index."),
        SitemapInvalidLoc = new("index.sitemap.invalid_loc", IssueCategory.Indexing, IssueLevel.Low, "Sitemap location invalid", "A loc URL is malformed, non-absolute, or outside the sitemap's host.", "Emit absolute, escaped URLs within allowed scope or verify cross-site submission."),
        SitemapRedirect = new("index.sitemap.redirect_url", IssueCategory.Indexing, IssueLevel.Low, "Sitemap lists redirected URL", "A sitemap loc redirects before reaching content.", "List the final intended canonical URL."),
        SitemapError = new("index.sitemap.error_url", IssueCategory.Indexing, IssueLevel.Medium, "Sitemap lists error URL", "A sitemap loc resolves to 4xx, 5xx, or HTTP failure.", "Remove stale entry or restore page."),
        SitemapNoindex = new("index.sitemap.noindex_url", IssueCategory.Indexing, IssueLevel.Low, "Sitemap lists noindex URL", "Sitemap suggests a page excluded by noindex.", "Remove it from sitemap or remove unintended noindex."),
        SitemapBlocked = new("index.sitemap.blocked_url", IssueCategory.Indexing, IssueLevel.Low, "Sitemap lists robots-blocked URL", "Sitemap loc is disallowed by robots.txt.", "Allow intended-search page or remove sitemap entry."),
        SitemapNoncanonical = new("index.sitemap.noncanonical_url", IssueCategory.Indexing, IssueLevel.Low, "Sitemap lists noncanonical URL", "Listed URL canonicals to another URL.", "List the representative URL instead."),
        SitemapLastmod = new("index.sitemap.lastmod_invalid", IssueCategory.Indexing, IssueLevel.Notice, "Invalid sitemap lastmod", "lastmod is invalid or marked future.", "Emit accurate W3C date or datetime."),
        SearchErrorUrl = new("index.search.error_url", IssueCategory.Indexing, IssueLevel.Medium, "Error URL in search results", "A URL that fails or returns an error still gets search impressions.", "Restore the page or redirect it to a true replacement."),
        SearchNonIndexable = new("index.search.non_indexable_url", IssueCategory.Indexing, IssueLevel.Medium, "Non-indexable URL in search results", "A noindex or robots.txt blocked URL still gets search impressions.", "Remove the exclusion if the page should rank, or wait for the search engine to drop it."),
        SearchNotIndexed = new("index.search.not_indexed", IssueCategory.Indexing, IssueLevel.Medium, "Indexable page not indexed", "URL inspection reports a crawlable, indexable page is not in the search index. Only pages inspected under Linked Search are checked.", "Improve the page or its internal links, then request indexing."),
        SearchCanonicalOverruled = new("index.search.canonical_overruled", IssueCategory.Indexing, IssueLevel.Low, "Declared canonical not selected", "The search engine selected a different canonical URL than the page declares. Only pages inspected under Linked Search are checked.", "Align canonicals, internal links, redirects and the sitemap on one URL."),
        AuxiliaryOrphan = new("index.auxiliary.orphan_url", IssueCategory.Indexing, IssueLevel.Low, "URL not found by crawl", "A linked service reports impressions or traffic for a URL the crawl never reached.", "Link to it if it should be found, otherwise redirect or retire it."),
        TitleMissing = new("page.title.missing", IssueCategory.Content, IssueLevel.Medium, "Title element is missing", "Indexable HTML page has no title element.", "Write a descriptive, page-specific title."),
        TitleMultiple = new("page.title.multiple", IssueCategory.Content, IssueLevel.Low, "Multiple title elements", "Document contains more than one title.", "Keep title in the document head."),
        TitleDuplicate = new("page.title.duplicate", IssueCategory.Content, IssueLevel.Low, "Duplicate title across distinct pages", "Different indexed pages share the same normalized title.", "Make titles unique, per-page, and review legitimate variants."),
        TitleVague = new("page.title.vague", IssueCategory.Content, IssueLevel.Notice, "Vague title", "Title such as Home or Untitled does not identify the page.", "Write a unique, descriptive title."),
        DescriptionMissing = new("page.description.missing", IssueCategory.Content, IssueLevel.Notice, "Meta description missing", "Indexable HTML page lacks a meta description.", "Write a page-specific summary for important pages."),
        DescriptionMultiple = new("page.description.multiple", IssueCategory.Content, IssueLevel.Low, "Multiple meta descriptions", "More than one description declaration creates ambiguity.", "Maintain one accurate description."),
        DescriptionDuplicate = new("page.description.duplicate", IssueCategory.Content, IssueLevel.Notice, "Duplicate descriptions", "Distinct pages share the same summary text.", "Generate page-specific summaries where useful."),
        DescriptionEmpty = new("page.description.empty", IssueCategory.Content, IssueLevel.Notice, "Empty meta description", "Description element exists, but has no meaningful text.", "Provide a useful summary or remove the empty tag."),
        H1Missing = new("page.heading.h1_missing", IssueCategory.Content, IssueLevel.Notice, "H1 heading missing", "Page has no H1 heading.", "Add a descriptive main heading appropriate to page structure."),
        HeadingEmpty = new("page.heading.empty", IssueCategory.Content, IssueLevel.Low, "Empty heading", "A heading has no accessible text.", "Add meaningful text or remove empty heading."),
        DuplicateContent = new("page.content.duplicate_exact", IssueCategory.Content, IssueLevel.Low, "Exact duplicate content", "Multiple indexable URLs have the same visible text and don't consolidate with a canonical.", "Consolidate when pages serve the same intent, retain useful variants."),
        Placeholder = new("page.content.placeholder", IssueCategory.Content, IssueLevel.Low, "Placeholder or unfinished content", "Page includes obvious placeholder text.", "Replace placeholder with finished content."),
        GenericLinkText = new("page.link.generic_anchor", IssueCategory.Content, IssueLevel.Notice, "Unclear link text", "Link text such as click here gives little destination context.", "Use descriptive link text in context."),
        ImageBroken = new("page.image.broken", IssueCategory.Content, IssueLevel.Low, "Image fails to load", "Referenced image returns an error.", "Repair image URL or replace asset."),
        ImageAltMissing = new("page.image.missing_alt", IssueCategory.Content, IssueLevel.Medium, "Image lacks alt attribute", "Image has no text alternative declaration.", "Add contextual alt, use empty alt for decorative image."),
        ImageAltSuspicious = new("page.image.suspicious_alt", IssueCategory.Content, IssueLevel.Notice, "Alt text is unhelpful", "Alt text is a file name.", "Write a contextual alternative text."),
        ViewportMissing = new("page.mobile.viewport_missing", IssueCategory.Content, IssueLevel.Low, "Viewport declaration missing", "Mobile browser may use desktop viewport.", "Add appropriate viewport meta tag."),
        JsonLdParseError = new("structured.jsonld.parse_error", IssueCategory.Structured, IssueLevel.Medium, "JSON-LD parse error", "A JSON-LD script is not valid JSON.", "Fix syntax and validate the complete block."),
        JsonLdContextMissing = new("structured.jsonld.context_missing", IssueCategory.Structured, IssueLevel.Low, "JSON-LD context missing", "Schema entity lacks a usable schema.org context.", "Set supported @context in the graph or root object."),
        JsonLdTypeMissing = new("structured.jsonld.type_missing", IssueCategory.Structured, IssueLevel.Low, "Structured entity type missing", "A top-level graph node has no @type.", "Add the appropriate schema.org type."),
        HreflangNoReturn = new("i18n.hreflang.missing_return", IssueCategory.Language, IssueLevel.Medium, "Hreflang return link missing", "A referenced alternate does not reference the source back.", "Make alternate sets reciprocal on all variants."),
        HreflangNoSelf = new("i18n.hreflang.missing_self", IssueCategory.Language, IssueLevel.Low, "Hreflang cluster omits itself", "A page's alternate set does not contain its own URL.", "Include self-reference in each variant's set."),
        HreflangDuplicate = new("i18n.hreflang.duplicate_locale", IssueCategory.Language, IssueLevel.Medium, "Duplicate URL for one locale", "A page declares multiple distinct URLs for the same hreflang code.", "Choose one URL per locale in a cluster."),
        HreflangTargetError = new("i18n.hreflang.target_error", IssueCategory.Language, IssueLevel.Medium, "Hreflang target unavailable", "An alternate returns error or cannot be fetched.", "Repair alternate URL or remove stale mapping."),
        HreflangTargetNoindex = new("i18n.hreflang.target_noindex", IssueCategory.Language, IssueLevel.Medium, "Hreflang target not indexable", "Alternate is noindex or blocked by robots.txt.", "Make intended alternate indexable or remove it from set."),
        HreflangTargetRedirect = new("i18n.hreflang.target_redirect", IssueCategory.Language, IssueLevel.Low, "Hreflang target redirects", "Alternate URL does not directly serve its locale page.", "Point to final locale URL."),
        HreflangCanonicalConflict = new("i18n.hreflang.canonical_conflict", IssueCategory.Language, IssueLevel.Medium, "Hreflang and canonical conflict", "Alternate canonicals to a different page.", "Use canonical URL for each language variant and align cluster."),
        LangMissing = new("i18n.language.html_lang_missing", IssueCategory.Language, IssueLevel.Low, "Document language missing", "HTML root has no lang attribute.", "Set accurate primary page language."),
        LangInvalid = new("i18n.language.html_lang_invalid", IssueCategory.Language, IssueLevel.Low, "Document language invalid", "HTML lang value is not a valid language tag.", "Use a valid language tag."),
        LangContentMismatch = new("i18n.language.content_mismatch", IssueCategory.Language, IssueLevel.Low, "Declared language differs from content", "HTML lang disagrees with Content-Language or hreflang, or the text is not in the declared language's script.", "Set tags accurately or translate page content."),
        LangPartialTranslation = new("i18n.language.partial_translation", IssueCategory.Language, IssueLevel.Low, "Localized page has untranslated main content", "Hreflang alternates in different languages share most of their main text.", "Translate main content or consolidate to appropriate locale."),
        SlowResponse = new("performance.lab.slow_document", IssueCategory.Performance, IssueLevel.Low, "Slow document response", "The HTML response took longer than the budget, as measured during the crawl.", "Reduce backend time, redirects, connection setup, or cache miss."),
        LargeImage = new("performance.lab.large_image", IssueCategory.Performance, IssueLevel.Low, "Oversized image transfer", "Image file is larger than the budget.", "Resize, compress, and serve responsive variants."),
        NoCompression = new("performance.transfer.no_compression", IssueCategory.Performance, IssueLevel.Low, "Text response uncompressed", "Compressible HTML, CSS, or JS is served without compression.", "Enable Brotli or gzip where appropriate."),
        LargeDocument = new("performance.transfer.large_document", IssueCategory.Performance, IssueLevel.Notice, "HTML document unusually large", "HTML size exceeds the budget.", "Reduce embedded data, markup, or inline assets."),
        LargeJavaScript = new("performance.transfer.large_javascript", IssueCategory.Performance, IssueLevel.Low, "JavaScript transfer unusually large", "Scripts loaded by the page transfer more bytes than the budget.", "Code split, remove unused code, or defer bundles the page doesn't need up front."),
        ImageInputNameMissing = new("accessibility.image.input_alt_missing", IssueCategory.Accessibility, IssueLevel.Medium, "Image input name missing", "Image submit control has no accessible name.", "Add meaningful alt or accessible label."),
        SvgNameMissing = new("accessibility.image.svg_name_missing", IssueCategory.Accessibility, IssueLevel.Medium, "Informative SVG lacks name", "SVG with image role lacks accessible text alternative.", "Add title and accessible naming relation."),
        LabelMissing = new("accessibility.form.label_missing", IssueCategory.Accessibility, IssueLevel.Medium, "Form control lacks label", "Input, select, or textarea lacks accessible name.", "Associate visible label or appropriate accessible name."),
        ButtonNameMissing = new("accessibility.button.name_missing", IssueCategory.Accessibility, IssueLevel.Medium, "Button lacks accessible name", "Button or ARIA button has no discernible name.", "Add visible text or accessible label."),
        LinkNameMissing = new("accessibility.link.name_missing", IssueCategory.Accessibility, IssueLevel.Medium, "Link lacks accessible name", "Link is exposed to assistive tech without discernible text.", "Add meaningful text or image alt."),
        AriaInvalidRole = new("accessibility.aria.invalid_role", IssueCategory.Accessibility, IssueLevel.Low, "Invalid ARIA role", "Element declares a role not recognized by ARIA.", "Use valid native semantics or valid role."),
        AriaInvalidAttribute = new("accessibility.aria.invalid_attribute", IssueCategory.Accessibility, IssueLevel.Low, "Invalid ARIA attribute", "Element uses unknown aria-* attribute.", "Correct attribute name or remove it."),
        AriaInvalidValue = new("accessibility.aria.invalid_value", IssueCategory.Accessibility, IssueLevel.Low, "Invalid ARIA value", "ARIA property has value outside allowed syntax or tokens.", "Set permitted value appropriate to state."),
        AriaRequiredMissing = new("accessibility.aria.required_attribute_missing", IssueCategory.Accessibility, IssueLevel.Medium, "ARIA required state missing", "Custom widget role lacks required ARIA attributes.", "Add required states or use native control."),
        AriaHiddenFocusable = new("accessibility.aria.hidden_focusable", IssueCategory.Accessibility, IssueLevel.Medium, "Focusable content hidden from accessibility tree", "Interactive element lies within aria-hidden=true content.", "Remove hidden state or make descendants unfocusable."),
        AriaReferenceBroken = new("accessibility.aria.reference_broken", IssueCategory.Accessibility, IssueLevel.Medium, "ARIA ID reference unresolved", "aria-labelledby or aria-describedby points to missing ID.", "Fix ID target or remove invalid reference."),
        DuplicateId = new("accessibility.aria.duplicate_id", IssueCategory.Accessibility, IssueLevel.Low, "Duplicate element IDs", "An ID that a label, ARIA attribute, or link points at is used more than once.", "Make IDs unique per document."),
        NestedInteractive = new("accessibility.aria.nested_interactive", IssueCategory.Accessibility, IssueLevel.Medium, "Nested interactive controls", "Interactive element contains another focusable control.", "Separate controls and clarify actions."),
        MainMissing = new("accessibility.landmark.main_missing", IssueCategory.Accessibility, IssueLevel.Low, "Main landmark missing", "Page lacks programmatic main content region.", "Use main element or role=main."),
        MainMultiple = new("accessibility.landmark.main_multiple", IssueCategory.Accessibility, IssueLevel.Low, "Multiple main landmarks", "Several main regions make page structure ambiguous.", "Keep one main landmark or clarify structure."),
        IframeTitleMissing = new("accessibility.iframe.title_missing", IssueCategory.Accessibility, IssueLevel.Low, "Frame lacks accessible name", "Iframe has no useful title or other accessible name.", "Give frame a descriptive accessible name."),
        ZoomDisabled = new("accessibility.visual.zoom_disabled", IssueCategory.Accessibility, IssueLevel.Low, "Viewport restricts zoom", "Viewport meta prevents user scaling.", "Remove user-scalable=no or restrictive maximum-scale.");

    /// <summary>
    /// Lists each of the 98 definitions above exactly once, in declaration order, for callers that
    /// walk the whole catalog. Static field initializers run in textual order, so this array must
    /// stay below the definitions; placed above them it would capture null entries. A new
    /// definition is missing from this array until it is added here by hand.
    /// </summary>
    public static readonly IssueDefinition[] All =
    [
        DnsFailure, Timeout, RequestFailed, ServerError, AuthRequired, NotFound, Soft404,
        EmptySuccess, WrongContentType, RedirectLoop, RedirectChain, RedirectBroken,
        MetaRefresh, RobotsUnreachable, RobotsParseError, RobotsNoindexInFile,
        RobotsOverbroadBlock, RobotsBlockedResource, RobotsNoindexConflict,
        UncrawlableLink, Orphan, FragmentMissing, MalformedUrl, ExternalBroken, InternalRedirect,
        CanonicalMultiple, CanonicalInvalid, CanonicalNonIndexable, CanonicalRedirect,
        CanonicalChain, CanonicalCycle, CanonicalCrossHost, SitemapOverLimit,
        SitemapInvalidLoc, SitemapRedirect, SitemapError, SitemapNoindex, SitemapBlocked,
        SitemapNoncanonical, SitemapLastmod,
        SearchErrorUrl, SearchNonIndexable, SearchNotIndexed, SearchCanonicalOverruled, AuxiliaryOrphan,
        TitleMissing, TitleMultiple, TitleDuplicate, TitleVague, DescriptionMissing,
        DescriptionMultiple, DescriptionDuplicate, DescriptionEmpty, H1Missing, HeadingEmpty,
        DuplicateContent, Placeholder, GenericLinkText, ImageBroken, ImageAltMissing,
        ImageAltSuspicious, ViewportMissing, JsonLdParseError, JsonLdContextMissing,
        JsonLdTypeMissing, HreflangNoReturn, HreflangNoSelf, HreflangDuplicate,
        HreflangTargetError, HreflangTargetNoindex, HreflangTargetRedirect,
        HreflangCanonicalConflict, LangMissing, LangInvalid, LangContentMismatch,
        LangPartialTranslation, SlowResponse, LargeImage, NoCompression, LargeDocument,
        LargeJavaScript, ImageInputNameMissing, SvgNameMissing, LabelMissing, ButtonNameMissing,
        LinkNameMissing, AriaInvalidRole, AriaInvalidAttribute, AriaInvalidValue,
        AriaRequiredMissing, AriaHiddenFocusable, AriaReferenceBroken, DuplicateId,
        NestedInteractive, MainMissing, MainMultiple, IframeTitleMissing, ZoomDisabled
    ];
}
