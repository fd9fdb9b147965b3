/*
 * Exposes a search over one crawled project's stored resources as an MCP tool. GetSchema builds
 * the argument schema: it fills the description placeholders and narrows the field and sort
 * choices to the search and analytics data that any project has. CallAsync resolves the project,
 * parses the query only to catch problems, reads and normalizes the other arguments, and gathers
 * each survivable problem into a warnings list. It then hands the raw query and the arguments to
 * Api.GetResources and returns that result with the warnings. Only an unresolved project or an
 * unreadable query ends the call with an error instead.
 */
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using Welbetor.Auxiliary;
using Welbetor.Cli;
using Welbetor.Models;
using Welbetor.ViewModels;
using static Welbetor.ViewModels.SearchQueryParser;

namespace Welbetor.Mcp;

internal sealed class ToolSearch : ToolBase
{
    /// <summary>
    /// Name returns this string, so it is the name the tool is called by.
    /// </summary>
    public const string ToolName = "welbetor_search";

    /// <summary>
    /// GetDescription returns this unchanged; unlike the argument descriptions below, it holds no
    /// placeholders.
    /// </summary>
    private const string toolDescription =
        "Searches one WelbeTor project's crawled resources: every page and asset " +
        "the crawl stored (HTML, images, CSS, JS, fonts, PDFs), with HTTP status, " +
        "headers, content and the link graph between them. This is the user's own " +
        "crawl as of its last run, nothing is fetched live. Results come in crawl " +
        "order, so the first type: html result is the page the crawl started from: " +
        "the homepage, or for a CrawledList project the list's first URL. Work in " +
        "two passes. Search wide with the default fields, which are light, perpage " +
        "up to 100. Then read the few resources that matter by id (id: 12 OR id: 15) " +
        "with the markdown extra, or the content field for raw HTML; content and " +
        "headers are heavy, keep perpage to a handful with them. Start broad, a " +
        "keyword that seems certain may not be in the crawl. Out of the box a " +
        "search sees the project's own resources that were fetched: external true " +
        "adds the other sites it links to, norobots true adds what was blocked or " +
        "never got a response, and a broken-link or outbound-link question usually " +
        "wants both. __meta__.results.total is the count, so perpage 1 answers " +
        "\"how many\". For a site-wide question (what's broken, what needs fixing) " +
        "welbetor_report answers in one call, and its scraper report checks an " +
        "element or pattern on every page. What a crawl fetches unasked: " +
        "robots.txt, and, with crawler-sitemap-enabled on (off by default), the " +
        "sitemap at the project's configured path (/sitemap.xml by default) with its child sitemaps. " +
        "With it on, no type: sitemap result means nothing was there, not that " +
        "the site has no sitemap elsewhere; with it off, the crawl never asked, and " +
        "__meta__.messages says so on a search for one. " +
        "A favicon is stored only when a page declares one.";

    /// <summary>
    /// GetSchema replaces {types} with the resource type labels and {auxiliary} with
    /// queryAuxiliary, which is empty when no numeric auxiliary field is offered and no project has
    /// search data.
    /// </summary>
    private const string queryDescription =
        "Fulltext boolean search with field: value terms. Bare words and quoted " +
        "phrases match a resource's title, URL, headers, content and outbound link " +
        "URLs, case ignored. content is the raw HTML, so a word also matches markup " +
        "(link URLs, attributes, scripts), not only visible text: name matches " +
        "every <meta name>. Headers count as well, and a header the server sends " +
        "with every response (a CSP naming its hosts) makes every resource match; " +
        "content: keeps a word to the body, name: to titles, and the snippets " +
        "extra shows where each hit landed. Adjacent bare words are one phrase " +
        "(a b is \"a b\"). Quote anything with punctuation in it. A bare word may " +
        "hold letters, digits and . _ - + / and stops at anything else, so an " +
        "unquoted name@example.com searches name alone; write \"name@example.com\". " +
        "The same goes for a URL with a query string, a price, a time, a phrase " +
        "with an apostrophe. Inside quotes the index sees words: letters, digits, - " +
        "and _ stay in a word, every other character separates, so " +
        "\"name@example.com\" matches name, example, com in a row and \"v2.1\" " +
        "matches v2 then 1. For an exact character pattern use a regex selector " +
        "instead. Combine terms with AND, OR, NOT and parentheses, nested as deep " +
        "as the question: content: pricing AND (url: blog OR url: news) AND NOT " +
        "status: 404. The operators are those three words and nothing else: no + or " +
        "- prefixes, no &&, || or !, so exclude with NOT url: blog, never -url: " +
        "blog. They are read in any case, which makes and, or, not operators too; " +
        "quote a phrase that holds one (\"terms and conditions\"). AND binds before " +
        "OR, and two terms side by side are ANDed (content: pricing url: blog). A " +
        "field covers the one value after it: url: blog OR url: news, not url: " +
        "blog OR news and not url: (blog OR news). Fields: " +
        "id: (a result's id; id: 12 OR id: 15 returns to known resources), " +
        "name: (title, punctuation ignored), url: (words anywhere in the URL, " +
        "punctuation and slashes ignored: url: blog, url: utm_source, url: pdf all " +
        "work, and url: _ or url: - finds every URL holding an underscore or a " +
        "hyphen. Letter case is folded, so uppercase URLs can't be singled out, " +
        "nor can a trailing slash or a ?; sort url and read them), " +
        "content:, headers:, status:, size: (bytes), time: " +
        "(response ms), type: ({types}), norobots: and redirect: (true or false; " +
        "redirect: true is every resource reached through a redirect), links: and " +
        "assets: (ok or broken, whether a page has broken outbound links or " +
        "assets), to: (resources that link to a URL; give the full URL as the " +
        "crawl resolved it, scheme included. A link is filed under where it ended " +
        "up, so a link written http:// that redirects to https:// is found with " +
        "the https:// URL, the url of a result; the URL as written matches too when " +
        "the crawl followed it through a redirect), from: (resources linked from the " +
        "page at a URL; give that page's exact URL, scheme included: from: " +
        "https://example.com/about/). to: and from: take one URL each; who links to a page is " +
        "to:, what a page links to is from:. Click depth, how many links a page is " +
        "from the start, isn't stored. status:, size:, time: " +
        "and id: take comparators: status: >=400, size: >1000000, time: >2000, " +
        "status: !=200. status is the final response, after any redirects, so no " +
        "result has a 301 or 302; redirect: true finds those. Broken links: " +
        "status: >=400, with the norobots argument true to include timeouts. URLs " +
        "that never got an HTTP response (connection errors) or were skipped have a " +
        "null status; with the norobots argument true, status: <100 lists them. A " +
        "norobots: true term only narrows what the search already sees, so it needs " +
        "the norobots argument true as well, and matches nothing without it. Words " +
        "take a wildcard suffix: crawl*. There is no stemming, so OR the forms " +
        "that matter or use the wildcard. An empty query returns everything." +
        "{auxiliary}";

    /// <summary>
    /// Its {fields} becomes the comma-joined numeric auxiliary keys; this text is used only when at
    /// least one such key exists.
    /// </summary>
    private const string queryAuxiliaryDescription =
        " Linked services data: {fields}, numeric, with comparators (search.clicks: >10).";

    private const string queryCanonicalDescription =
        " search.canonical: other finds inspected pages the search engine " +
        "canonicalized elsewhere, self the ones it kept.";

    /// <summary>
    /// {auxiliary} becomes fieldsAuxiliaryDescription with its {fields} filled, or nothing when no
    /// auxiliary key is offered, plus the analytics sentence when any project has analytics data.
    /// </summary>
    private const string fieldsDescription =
        "Fields beyond result, id, project and url, which every result has. name " +
        "(the title), status and type are always included. content and headers " +
        "are the raw stored HTTP body and headers, heavy: use a small perpage, or " +
        "the markdown or snippets extras instead. url is where the request ended " +
        "up and status its final response; origin is the URL as linked when the " +
        "request redirected, redirects the URLs of the hops between (the URLs " +
        "only, not each hop's status code). origin beside url shows what a " +
        "redirect changed, a missing trailing slash or an http:// link. time is " +
        "response time in ms, size the body in bytes, transferred the bytes over " +
        "the wire (0 when unknown). links and assets are the URLs a page links to " +
        "and loads. norobots is whether robots rules excluded the resource. " +
        "Unknown fields are ignored with a warning." +
        "{auxiliary}";

    private const string fieldsAuxiliaryDescription =
        " {fields} are linked services data, null where a resource has none.";

    private const string fieldsMatomoUsersDescription =
        " analytics.users is null on every page of a Matomo project, Matomo has " +
        "no unique users over a date range.";

    /// <summary>
    /// {auxiliary} takes sortAuxiliaryDescription once its {sorts} is filled, or stays empty.
    /// </summary>
    private const string sortDescription =
        "A field for ascending, -field for descending. id is crawl order, the " +
        "default. -time puts the slowest responses first, -status the highest " +
        "codes. url sorts ordinally, a URL before its children, which puts " +
        "query-string variants of a page side by side. ? is random order, for " +
        "sampling. These are all the sorts: size filters (size: >1000000) and " +
        "doesn't sort." +
        "{auxiliary}";

    /// <summary>
    /// With both families present, {sorts} reads -search.clicks and -analytics.views; with only one
    /// family, it holds just that key.
    /// </summary>
    private const string sortAuxiliaryDescription =
        " {sorts} put the most visited pages first.";

    /// <summary>
    /// States the values of defaultPerPage and maxPerPage as literal text, so changing either
    /// constant leaves this text out of step.
    /// </summary>
    private const string perPageDescription =
        "Results per page. Default 20, max 100. Raise it for light fields, lower it for " +
        "content and headers.";

    private const string offsetDescription =
        "Results to skip. __meta__.results.pagination.nextOffset gives the next page, null " +
        "on the last.";

    private const string collectionDescription =
        "page: HTML pages reached by following links, plus links that failed to load. " +
        "asset: everything else, the files pages load or link to (images, CSS, JS, fonts, " +
        "PDFs, documents, embedded iframes). any, the default: both.";

    private const string externalDescription =
        "Include resources on other sites the project linked to. Default false. Set it " +
        "true for anything about outbound links: social profiles, third-party embeds, broken " +
        "external links. There are only any when the project's crawl settings store " +
        "external pages; welbetor_crawls' report counts (pageExternal, assetExternal) say " +
        "whether they do.";

    private const string noRobotsDescription =
        "Include resources excluded by robots rules, and the placeholders WelbeTor " +
        "records for URLs it didn't fetch: timeouts, connection errors, invalid URLs, " +
        "nofollow and robots-blocked links. A placeholder has a null status and its " +
        "reason for a name, in brackets: [timeout], [forbidden by robots.txt], " +
        "[forbidden by meta=noindex]. The name alone tells a noindex page from a " +
        "robots.txt block. Default false. Set it true when auditing failures or " +
        "indexability. This argument widens the search; the norobots: term in query " +
        "narrows it, and has nothing to narrow to unless this is true.";

    /// <summary>
    /// The matches extra is switched on by selectors in CallAsync, which adds matches to extras
    /// whenever selectors are given.
    /// </summary>
    private const string extrasDescription =
        "Extras added to each result under extras:\n" +
        "- snippets: keyword-in-context matches for the fulltext terms in query, " +
        "hit words in **bold**, null when the query has no fulltext or content: " +
        "terms. Without the content field, a cheap way to refine a search before " +
        "pulling whole pages. Works on any text resource. A snippet that reads as " +
        "tag and attribute names (meta **name** content link rel) is a hit in " +
        "markup, not in the page's words.\n" +
        "- markdown: the HTML content as concise markdown, far fewer tokens than " +
        "raw HTML. HTML resources only.\n" +
        "- matches: runs selectors against each result, see selectors. Passing " +
        "selectors turns it on.";

    private const string selectorsDescription =
        "Expressions for the matches extra, run on each result of this search, " +
        "which makes the query the way to scope them (type: html AND url: blog). " +
        "To run them on every page at once use welbetor_report's scraper. " +
        "One per entry, as type[:capture]:expression. Types: xpath (HTML only), css (HTML only; " +
        ":not(), [attr^=value], [attr~=value] and the rest of CSS3 work), regex (any " +
        "text; returns group 1 when the pattern has one, the whole match otherwise; flags as " +
        "regex:/todo|fixme/i). Capture is " +
        "text or html, default html; regex is always text. text is an element's visible text, " +
        "or an attribute's value when the xpath ends in one: xpath:text://link[@rel='canonical']/@href, " +
        "xpath:text://meta[@name='description']/@content. html is the element's markup, the " +
        "way to keep related values together (a link's text and its href). An xpath can be " +
        "any XPath 1.0 expression. One that returns a number gives one row per page, 0 included, " +
        "so it finds what's missing as well as what's there: xpath:count(//h1), " +
        "xpath:count(//meta[@name='viewport']), xpath:string-length(//title). One that returns " +
        "true or false gives True or False per page: xpath:count(//h1) > 1, " +
        "xpath:not(//link[@rel='canonical']). XPath 1.0 has no sum over nodes, so measure " +
        "each node in a predicate and count the ones that qualify: " +
        "xpath:count(//script[not(@src)][string-length(.) > 2000]) is a page's inline scripts over " +
        "2000 characters, the same with //style for inline CSS. regex reads the raw HTML: entities are still entities (©|&copy;) and a match can sit in markup or a script, " +
        "which suits ids, emails and phone numbers: regex:GTM-[A-Z0-9]+, " +
        "regex:[\\w.+-]+@example\\.com, regex:\\d{3}-\\d{3}-\\d{4}. More examples: " +
        "xpath:text://h1, css:img:not([alt]), css:a[target=_blank]:not([rel~=noopener]), " +
        "css:a[href^=\"http://\"]. Results come as { selector, value } in document order; a " +
        "selector that matches nothing adds nothing, and one that can't run is named in " +
        "__meta__.messages with the reason. Here they land in extras.matches.";

    /// <summary>
    /// Returned as the error itself. {query} is the raw query after an empty pair or an asterisk
    /// has been cleared, and {types} is the resource type labels.
    /// </summary>
    private const string unreadableQueryMessage =
        "The query could not be read, so it would match nothing: {query}\n" +
        "Comparators (>, >=, <, <=, !=) work on status:, size:, time:, id: and the numeric " +
        "linked services fields only; negate anything else with NOT. id: takes a number. type: " +
        "takes one of {types}.";

    /// <summary>
    /// {read} and {unread} come from the parser's Reading, split where it stopped.
    /// </summary>
    private const string unreadQueryMessage =
        "The query was read as far as {read} and searched as that; the rest was not read: " +
        "{unread}. A bare word stops at punctuation, quote a term that holds any " +
        "(\"name@example.com\"). The operators are AND, OR, NOT and parentheses.";

    /// <summary>
    /// {terms} lists each signed term once, in the order the parser recorded them.
    /// </summary>
    private const string signedTermsMessage =
        "+ and - are not operators, these were searched as words with the sign: {terms}. " +
        "Exclude with NOT (NOT url: blog), require with AND.";

    /// <summary>
    /// Appended to whatever fields were asked for, so these three come back even when fields is
    /// omitted or names others.
    /// </summary>
    private static readonly string[] defaultFields = ["name", "status", "type"];

    /// <summary>
    /// Lets an extras entry of xpath, regex or css, in any letter case, stand for matches.
    /// </summary>
    private static readonly HashSet<string> matchesAliases =
        new(StringComparer.OrdinalIgnoreCase) { "xpath", "regex", "css" };

    private const uint defaultPerPage = 20;

    private const uint maxPerPage = 100;

    /// <summary>
    /// Passed to WarnUnknownArguments as the accepted argument names for this tool.
    /// </summary>
    internal static readonly string[] ArgumentNames =
    [
        "project",
        "query",
        "fields",
        "sort",
        "perpage",
        "offset",
        "collection",
        "external",
        "norobots",
        "extras",
        "selectors",
        "limit"
    ];

    public override string Name => ToolName;

    public override string Title => "Search an WelbeTor crawl";

    /// <summary>
    /// Ignores the token and completes at once.
    /// </summary>
    public override Task<string> GetDescription(CancellationToken cancellationToken)
    {
        return Task.FromResult(toolDescription);
    }

    /// <summary>
    /// Reads every project to decide what to offer, so the schema is the same whichever project a
    /// call later names.
    /// </summary>
    public override async Task<JsonObject> GetSchema(CancellationToken cancellationToken)
    {
        var projects = await new Models.Projects().All();
        // Both flags span all projects, so a single project with search data puts the search.
        // choices into the schema for every project.
        var (search, analytics) = await GetAuxiliaryFamilies(projects);

        var fields = InputChoices.ApiResourcesFields
            .Where(field => IsAuxiliaryOffered(field, search, analytics)).ToList();

        // Sort values carry a leading minus for descending, which is trimmed before the prefix
        // test, so -search.clicks is judged as search.clicks.
        var sorts = InputChoices.ApiResourcesSort
            .Where(sort => IsAuxiliaryOffered(sort.TrimStart('-'), search, analytics)).ToList();

        // These are all public auxiliary keys still offered. The query text lists only the numeric
        // ones, while the fields text lists all of them.
        var auxiliaryKeys = Fields.Public.Select(field => field.Key)
            .Where(key => IsAuxiliaryOffered(key, search, analytics)).ToList();

        // Fields.IsNumeric picks out the keys that the query text lists as taking comparators.
        var numericFields = auxiliaryKeys.Where(Fields.IsNumeric).ToList();

        // If search.clicks were the only numeric key offered, {fields} would become just
        // search.clicks; with none, the text stays empty.
        var queryAuxiliary = numericFields.Count == 0
            ? string.Empty
            : queryAuxiliaryDescription.Replace("{fields}", string.Join(", ", numericFields));

        // Added regardless of numericFields, so the query description can carry only this sentence
        // when search data exists but no numeric key is offered.
        if (search)
        {
            queryAuxiliary += queryCanonicalDescription;
        }

        var fieldsAuxiliary = auxiliaryKeys.Count == 0
            ? string.Empty
            : fieldsAuxiliaryDescription.Replace("{fields}", string.Join(", ", auxiliaryKeys));

        // Appended whenever any project has analytics data; the code does not check which
        // analytics service that project uses.
        if (analytics)
        {
            fieldsAuxiliary += fieldsMatomoUsersDescription;
        }

        // Only these two keys get a descending sort hint; each is prefixed with a minus to match
        // the sort syntax.
        var auxiliarySorts = new[] { "search.clicks", "analytics.views" }
            .Where(key => IsAuxiliaryOffered(key, search, analytics))
            .Select(key => "-" + key)
            .ToList();

        var sortAuxiliary = auxiliarySorts.Count == 0
            ? string.Empty
            : sortAuxiliaryDescription.Replace("{sorts}", string.Join(" and ", auxiliarySorts));

        // required is an empty array, so the schema makes no argument mandatory, and the project
        // is left for ResolveProject to settle at call time.
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["project"] = ProjectProperty(projects),
                ["query"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = queryDescription
                        .Replace("{types}", string.Join(", ", Models.Resource.GetResourceTypeQueryLabels()))
                        .Replace("{auxiliary}", queryAuxiliary)
                },
                ["fields"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["enum"] = ToJsonArray(fields) },
                    ["description"] = fieldsDescription.Replace("{auxiliary}", fieldsAuxiliary)
                },
                ["sort"] = new JsonObject
                {
                    ["enum"] = ToJsonArray(sorts),
                    ["default"] = "id",
                    ["description"] = sortDescription.Replace("{auxiliary}", sortAuxiliary)
                },
                ["perpage"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = perPageDescription
                },
                ["offset"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = offsetDescription
                },
                ["collection"] = new JsonObject
                {
                    ["enum"] = ToJsonArray(InputChoices.ApiResourcesCollection),
                    ["default"] = "any",
                    ["description"] = collectionDescription
                },
                ["external"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = externalDescription
                },
                ["norobots"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = noRobotsDescription
                },
                ["extras"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["enum"] = ToJsonArray(InputChoices.ApiResourcesExtras) },
                    ["description"] = extrasDescription
                },
                ["selectors"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                    ["description"] = selectorsDescription
                }
            },
            ["required"] = new JsonArray()
        };
    }

    /// <summary>
    /// Returns early only when the project can't be resolved or the query is unreadable. Every
    /// other problem becomes a warning, and the search still runs.
    /// </summary>
    public override async Task<CallToolResult> CallAsync(Arguments arguments, CancellationToken cancellationToken)
    {
        // Gathers warnings from every step below; they go out with the result through JsonResult,
        // and the two error returns drop them.
        var warnings = new List<string>();
        WarnUnknownArguments(arguments, ArgumentNames, warnings);
        // A null project ends the call, using the error text that ResolveProject returned with it.
        var (project, error) = await ResolveProject(arguments);
        if (project == null)
        {
            return ErrorResult(error!);
        }

        // A missing query is handled the same as an empty one.
        var rawQuery = arguments.GetText("query") ?? string.Empty;

        // An empty query searches everything, so an empty pair written out ("", '', ``) or
        // an asterisk (LLMs try that one too) clears the pair rather than erroring.
        if (rawQuery is "\"\"" or "''" or "``" or "*")
        {
            rawQuery = string.Empty;
        }

        // Parse fills recognized and reading; both feed only the warnings below, and the search
        // itself never sees them.
        var recognized = new List<string>();
        var reading = new Reading();
        // The parsed structure serves only the unreadable check; GetResources below receives
        // rawQuery, not this structure.
        var structure = new SearchQueryParser().Parse(rawQuery, recognized, reading);
        if (IsUnreadable(structure))
        {
            // Warnings gathered so far, including those about unknown arguments, are not returned
            // with this error.
            return ErrorResult(unreadableQueryMessage
                .Replace("{query}", rawQuery)
                .Replace("{types}", string.Join(", ", Models.Resource.GetResourceTypeQueryLabels())));
        }

        // Each name is reported once, and names starting with + or - are left out here. For
        // example, recognized holding foo, foo and -bar yields a single warning for foo.
        foreach (var field in recognized.Distinct()
                     .Where(field => field[0] is not ('+' or '-')))
        {
            warnings.Add(field + ": is not a search field, its value was searched as fulltext");
        }

        // A non-empty Unread means the parser stopped early; the call still searches, and rawQuery
        // goes to the API whole.
        if (reading.Unread.Length > 0)
        {
            warnings.Add(unreadQueryMessage
                .Replace("{read}", reading.Read)
                .Replace("{unread}", reading.Unread));
        }

        // Distinct drops repeats, so -blog written twice is listed once.
        if (reading.SignedTerms.Count > 0)
        {
            warnings.Add(signedTermsMessage
                .Replace("{terms}", string.Join(", ", reading.SignedTerms.Distinct())));
        }

        // any is the fallback passed to ReadChoice, matching the schema default.
        var collection = ReadChoice(arguments, "collection", InputChoices.ApiResourcesCollection,
            "any", warnings);

        // Requested fields, with wildcards expanded by Fields.ExpandWildcards, come first and the
        // defaults follow. Distinct keeps first positions, so url and status become url, status,
        // name, type.
        var fields = ReadChoices(arguments, "fields", InputChoices.ApiResourcesFields, warnings,
                normalize: Fields.ExpandWildcards)
            .Concat(defaultFields)
            .Distinct()
            .ToList();

        // Splits the chosen sort into field and direction; id is the fallback, matching the schema
        // default.
        var (sortField, sortDirection) = SearchSortHelper.GetSortableSplitProperties(
            ReadChoice(arguments, "sort", InputChoices.ApiResourcesSort, "id", warnings));

        // Aliases are rewritten to matches, so extras XPath and markdown become matches and
        // markdown.
        var extras = ReadChoices(arguments, "extras", InputChoices.ApiResourcesExtras, warnings,
            normalize: requested => requested.Select(extra => matchesAliases.Contains(extra) ? "matches" : extra).ToList());

        var selectors = arguments.GetStringList("selectors", true);
        // matches with no selectors stays in extras and only draws a warning. Selectors without
        // matches switch matches on, so passing selectors alone is enough.
        if (extras.Contains("matches") && selectors.Count == 0)
        {
            warnings.Add("the matches extra needs selectors, none given");
        }
        else if (selectors.Count > 0 && !extras.Contains("matches"))
        {
            extras.Add("matches");
        }

        // Selectors that fail to compile only draw a warning and are still sent to the API.
        WarnUncompilableSelectors(selectors, warnings);

        // Naming sitemaps while the crawl never asked says where they could be, so a miss
        // is not read as the site having none.
        var sitemapCaveat = rawQuery.Contains("sitemap", StringComparison.OrdinalIgnoreCase)
            ? SitemapNotFetched(project) : null;

        if (sitemapCaveat != null)
        {
            warnings.Add(sitemapCaveat + ". No sitemap in these results doesn't mean the site has none");
        }

        var api = new ViewModels.Api();

        // extras and selectors are sent as null when empty. offset defaults to 0, and external and
        // norobots to false, when absent. ReadPerPage receives the default of 20, the maximum of
        // 100 and the warnings list.
        var search = await api.GetResources(
            string.Empty,
            project.Id,
            rawQuery,
            collection,
            arguments.GetBool("external") ?? false,
            arguments.GetBool("norobots") ?? false,
            fields,
            arguments.GetUInt("offset") ?? 0,
            ReadPerPage(arguments, defaultPerPage, maxPerPage, warnings),
            sortField,
            sortDirection,
            extras.Count > 0 ? extras : null,
            selectors.Count > 0 ? selectors : null);

        // The search result and all gathered warnings go back together, so an argument problem
        // shows next to the results instead of failing the call.
        return JsonResult(search, warnings);
    }

    /// <summary>
    /// ORs each family flag across projects and stops as soon as both are found. With no projects,
    /// both flags stay false, and every search. and analytics. choice drops out of the schema.
    /// </summary>
    private static async Task<(bool Search, bool Analytics)> GetAuxiliaryFamilies(List<Project> projects)
    {
        var search = false;
        var analytics = false;
        var resources = new ResourcesAuxiliary();

        foreach (var project in projects)
        {
            // GetFamilies is awaited for one project at a time, so the loop does one call per
            // project until both flags are set.
            var families = await resources.GetFamilies(project.Id);
            search |= families.hasSearchFamily;
            analytics |= families.hasAnalyticsFamily;

            if (search && analytics)
            {
                break;
            }
        }

        return (search, analytics);
    }

    /// <summary>
    /// The prefix test is ordinal and case-sensitive, and a key with neither prefix is always
    /// offered. For example, analytics.views with analytics false gives false, while status gives
    /// true.
    /// </summary>
    private static bool IsAuxiliaryOffered(string key, bool search, bool analytics)
    {
        if (key.StartsWith("search.", StringComparison.Ordinal))
        {
            return search;
        }

        if (key.StartsWith("analytics.", StringComparison.Ordinal))
        {
            return analytics;
        }

        return true;
    }
}
