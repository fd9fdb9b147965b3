/*
 * Exposes the crawl reports of one stored project as a single tool whose report argument picks
 * which one runs. GetDescription and GetSchema build the caller-facing text and JSON schema from
 * the string templates below, filling their placeholders from PluginReportRunner, InputChoices and
 * IssuesListCatalog so report lists, sort columns, languages and issue keys stay in step with
 * those sources. CallAsync validates the arguments and collects warnings for anything ignored or
 * unknown. It then builds one PluginReportRequest, runs it through PluginReportRunner.RunAsync and
 * wraps the rows together with the warnings. The static tables are read-only and shared by every
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.Cli;
using Welbetor.ViewModels.PluginViewModels;
using ModelContextProtocol.Protocol;

namespace Welbetor.Mcp
{
    /// <summary>
    /// WelbeTor's built-in reports over one project: issueslist, linkcheck,
    /// spellcheck, cannibalization and scraper.
    /// </summary>
    internal sealed class ToolReport : ToolBase
    {
        /// <summary>
        /// Returned by Name, so this string is the identifier callers use to invoke the tool.
        /// </summary>
        public const string ToolName = "welbetor_report";

        /// <summary>
        /// {reports} is filled in GetDescription with one reportLine per report. The threshold
        /// placeholders such as {slowMs} come in with the issueslist hint and are replaced only
        /// after that.
        /// </summary>
        const string toolDescription =
            "Runs one of WelbeTor's built-in reports over a project's stored crawl and returns its " +
            "rows: a whole-site analysis in one call that would take many searches to rebuild, so reach " +
            "for a report before assembling the same thing from welbetor_search. Nothing is fetched. " +
            "Every row has the id and url of the resource it's about; id: in an welbetor_search query " +
            "opens it. A report reads the whole crawl on every call, a second or more on a large site, " +
            "so page with intent: __meta__.results.total says how many rows there are before a second " +
            "page is worth asking for. Each argument says which report it belongs to, and a report " +
            "ignores the arguments of the others. Reports:\n" +
            "{reports}\n" +
            "issueslist and linkcheck need a completed crawl and say so when there isn't one; " +
            "welbetor_crawls shows the crawl's state.";

        /// <summary>
        /// Filled once per report, for example "- linkcheck (title from the runner): linkCheckHint
        /// text", and the lines are joined with newlines into {reports}.
        /// </summary>
        const string reportLine = "- {name} ({title}): {hint}";

        /// <summary>
        /// Holds {slowMs}, {imageMb}, {documentKb} and {scriptMb}. GetDescription fills them only
        /// after this hint has been inserted into toolDescription, so they must stay in this text
        /// for the threshold numbers to appear.
        /// </summary>
        const string issuesListHint =
            "about a hundred named checks across crawl, indexing, content, structured data, language, " +
            "performance and accessibility, search console indexing issues included when the project has " +
            "linked services data. One call audits the site: broken links and images, redirect chains and " +
            "loops, orphan pages, canonical and sitemap conflicts, missing or duplicate titles and " +
            "descriptions, missing H1, duplicate and placeholder content, generic link text, missing alt " +
            "text, missing viewport, JSON-LD errors, hreflang and lang problems, slow or oversized " +
            "responses, missing accessible names. The keys argument lists every check by key. Only issues " +
            "that were found return rows, so a check with no rows passed on what the crawl stored: no " +
            "page.title.missing row means every page has a title. That holds for the checks there are, " +
            "and for what they had to read: the sitemap checks (index.sitemap.*, crawl.links.orphan) read " +
            "the sitemap, which a crawl fetches only with crawler-sitemap-enabled on, off by default; " +
            "__meta__.messages says when it wasn't, and their silence then is no answer. Not checked " +
            "here, each one scraper selector away: a missing canonical (xpath:count(//link[@rel='canonical'])), more than " +
            "one H1 (xpath:text:(//h1)[2]), title or description length (xpath:string-length(//title)), Open Graph and Twitter " +
            "tags (xpath:count(//meta[@property='og:image'])), mixed content (css:[src^=\"http://\"]). Not stored at all, so not " +
            "answerable: click depth, and the status code of each redirect hop (301 or 302). The " +
            "performance checks are thresholds: a response over {slowMs} ms, an image over {imageMb} MB, an HTML " +
            "document over {documentKb} KB, a script over {scriptMb} MB; video and other media aren't weighed, " +
            "welbetor_search's size: is. Start with distinct true: one row per issue with urls (how " +
            "many URLs have it), a description, the fix and one example url, highest level first. Then " +
            "pass keys to list an issue's URLs. Those rows: level, issue, detail, cnt, url, key, " +
            "category. cnt is the size of the finding and its unit depends on the issue: elements on the " +
            "page, pages sharing a title, pages linking to a redirect; detail spells it out. detail is " +
            "the finding on that URL in a sentence (which page shares the title, how many redirects and " +
            "where from, which form controls lack a label), usually enough to act on without opening " +
            "the page. Ways in: distinct with sort -urls separates the template problems from the page problems, " +
            "an issue on nearly every URL lives in a " +
            "shared header or footer and is one fix. levels [high, medium] is the triage view, categories [accessibility] " +
            "a themed audit. keys takes several, so one call is a title audit: page.title.missing, page.title.duplicate, " +
            "page.title.vague. A row's id opens " +
            "the page in welbetor_search (id: 1234 with the markdown extra) when the detail isn't " +
            "enough.";

        /// <summary>
        /// Hint text only. No placeholders are replaced in it.
        /// </summary>
        const string linkCheckHint =
            "broken links, internal and external. Rows: the broken url, its status, and reference, the page " +
            "that links to it, one row per link. distinct true gives one row per broken " +
            "URL. welbetor_search with links: broken or assets: broken turns it around, the pages that hold broken " +
            "links or load broken assets.";

        const string spellCheckHint =
            "words not in the dictionary. Rows: term, cnt (on that page), tot (across the " +
            "site), context, url. A large site has thousands of rows; sort tot, terms seen once are the likely " +
            "typos, frequent ones are usually names or jargon. ignoreNumbers drops version strings and " +
            "dates.";

        /// <summary>
        /// Written for a report that needs keywords, and CallAsync refuses a cannibalization call
        /// without them.
        /// </summary>
        const string cannibalizationHint =
            "pages competing for the same keyword phrase. Rows per page and phrase: tf, " +
            "tf-idf, and rank, 1 for the page strongest on the phrase, the rest a fraction of it. Several " +
            "pages ranked close to 1 split the phrase between them. Every stored page is weighed, so the " +
            "same page under two URLs (a ?utm_ variant) shows up as two competitors.";

        /// <summary>
        /// No placeholders. The escaped quotes end up as plain double quotes in the description.
        /// </summary>
        const string scraperHint =
            "runs selectors over every stored HTML page in one call: xpath, css or regex, " +
            "the direct way to check a named element or pattern sitewide, and the tool for " +
            "whatever the issues list doesn't check. Rows: url, selector, value, one per " +
            "match, so something in the site's header or footer comes back once for every " +
            "page; write the selector as narrowly as the question, or pass distinct true. " +
            "Ways in: any XPath 1.0 expression works, not only a path. A number gives one row per page, 0 included: " +
            "xpath:count(//h1) with sort value lists pages without an H1 first, and xpath:string-length(//title) with sort -value lists " +
            "the longest titles first; a value column of numbers sorts as numbers. A test gives True or False per page: " +
            "xpath:count(//h1) > 1, xpath:not(//link[@rel='canonical']), " +
            "xpath:string-length(//meta[@name='description']/@content) > 160. A number or a test answers " +
            "for every page, so total is the page count; to count or list only the pages that have " +
            "something, select the thing itself, which returns rows only where it exists: " +
            "xpath:text:(//h1)[2] is one row per page with a second H1, and total is how many. Several " +
            "selectors run in one pass and each row names its selector, so one call is a page inventory: " +
            "title, description, canonical and H1 for every URL. A regex pulls ids and patterns " +
            "out of the source (an analytics id, a copyright year, an email, a phone number). " +
            "distinct true collapses the repeats: one row per value with urls, the number of " +
            "pages that have it, so a sitewide id is a single row and the page with a different or stale " +
            "value is the row with urls 1; sort urls lists those outliers first. Without " +
            "distinct, perpage 1 with __meta__.results.total is a sitewide count of matches. css " +
            "with html capture returns the whole tag, a link with its href, rel and text. Each row " +
            "carries the page's url beside the value, so comparing the two answers what a selector " +
            "can't see for itself: xpath:text://link[@rel='canonical']/@href without " +
            "distinct, and a row whose value isn't its url is a canonical pointing elsewhere. Error " +
            "pages and URL variants are pages too, expect a 404 page among the zeros. The " +
            "selectors argument has the grammar and more examples. welbetor_search's " +
            "matches extra runs the same selectors on one page of search results, the way to " +
            "scrape a subset.";

        const string reportDescription = "The report to run.";

        /// <summary>
        /// {sorts} is filled in GetSchema with each report's ascending sort columns and its default
        /// sort.
        /// </summary>
        const string sortDescription =
            "A column for ascending, -column for descending. Columns per report: {sorts}. " +
            "issueslist and scraper with distinct also sort by urls, -urls for the most widespread first. " +
            "spellcheck: tot puts the rarest terms first.";
        /// <summary>
        /// The numbers are written out here, not read from defaultPerPage and maxPerPage, so a
        /// change to those constants also needs this text changed.
        /// </summary>
        const string perPageDescription = "Rows per page. Default 50, max 100.";
        const string offsetDescription =
            "Rows to skip. __meta__.results has total, offset and count; the next page starts at offset + count.";
        /// <summary>
        /// This matches the distinct entry in reportArguments and the report check in CallAsync.
        /// All three must name the same reports.
        /// </summary>
        const string distinctDescription =
            "issueslist: one row per issue instead of one per URL, the place to start. " +
            "linkcheck: one row per broken URL instead of one per linking page. " +
            "scraper: one row per selector and value instead of one per match, with urls (how many " +
            "pages have that value) and one example url, the most common value first. " +
            "The other reports have no distinct and return every row.";
        const string categoriesDescription = "issueslist only. Issue categories to include, default all.";
        const string levelsDescription = "issueslist only. Issue levels to include, default all.";
        /// <summary>
        /// {keys} is filled by ListIssueKeys with every catalog key, grouped by family.
        /// </summary>
        const string keysDescription =
            "issueslist only. Issue keys to include, written in full as family.name " +
            "(crawl.http.not_found). Every check there is, by family: {keys}. A key that " +
            "isn't one of these returns no rows and is named in __meta__.messages, which is how a " +
            "typo is told from a check that passed.";
        /// <summary>
        /// {spellcheckLanguages} is filled from InputChoices.PluginSpellCheckLanguage, the same
        /// list CallAsync matches the spellcheck language against.
        /// </summary>
        const string languageDescription =
            "spellcheck: the dictionary, {spellcheckLanguages}, default en_US. " +
            "cannibalization: the stemming language as a two-letter code (en, de, fr, es, it, nl, pt, ru " +
            "and other Snowball languages), default en.";
        const string ignoreNumbersDescription = "spellcheck only. Skip tokens that are numbers.";
        const string ignorePunctuationDescription = "spellcheck only. Skip tokens that are punctuation.";
        const string keywordsDescription =
            "cannibalization only, required. The keyword phrases to check, one per entry " +
            "([\"crm software\", \"sales pipeline\"]), each run separately and merged.";
        /// <summary>
        /// No Replace call ever runs over this string, so braces inside it, such as the {3} and {4}
        /// in the regex examples, stay literal.
        /// </summary>
        const string selectorsDescription =
            "scraper only, required. The same grammar as welbetor_search's selectors. One per entry, " +
            "as type[:capture]:expression. Types: xpath (HTML only), css (HTML only; :not(), " +
            "[attr^=value], [attr~=value] and the rest of CSS3 work), regex (any text; returns " +
            "group 1 when the pattern has one, the whole match otherwise; flags as regex:/todo|fixme/i). " +
            "Capture is text or html, default html; regex is always text. text is an element's visible " +
            "text, or an attribute's value when the xpath ends in one: " +
            "xpath:text://link[@rel='canonical']/@href, xpath:text://meta[@name='description']/@content. html is the " +
            "element's markup, the way to keep related values together (a link's text and its href). " +
            "An xpath can be any XPath 1.0 expression. One that returns a number gives one row" +
            " per page, 0 included, so it finds what's missing as well as what's there: " +
            "xpath:count(//h1), xpath:count(//meta[@name='viewport']), " +
            "xpath:string-length(//title). One that returns true or false gives True or " +
            "False per page: xpath:count(//h1) > 1, " +
            "xpath:not(//link[@rel='canonical']). XPath 1.0 has no sum over nodes, so measure each node " +
            "in a predicate and count the ones that qualify: " +
            "xpath:count(//script[not(@src)][string-length(.) > 2000]) is a page's inline scripts " +
            "over 2000 characters, the same with //style for inline CSS. regex reads the raw HTML: entities are still " +
            "entities (©|&copy;) and a match can sit in markup or a script, which suits ids, " +
            "emails and phone numbers: regex:GTM-[A-Z0-9]+, " +
            "regex:[\\w.+-]+@example\\.com, regex:\\d{3}-\\d{3}-\\d{4}. More " +
            "examples: xpath:text://h1, css:img:not([alt]), css:a[target=_blank]:not([rel~=noopener]), " +
            "css:a[href^=\"http://\"]. Results come as { selector, value } in document order; a selector " +
            "that matches nothing adds nothing, and one that can't run is named in __meta__.messages " +
            "with the reason.";

        /// <summary>
        /// Given to ReadPerPage as the default when perpage is absent.
        /// </summary>
        const uint defaultPerPage = 50;
        /// <summary>
        /// Given to ReadPerPage as the upper bound for perpage.
        /// </summary>
        const uint maxPerPage = 100;

        /// <summary>
        /// Per-report guidance for the tool description, keyed by report name.
        /// </summary>
        static readonly Dictionary<string, string> hints = new()
        {
            ["issueslist"] = issuesListHint,
            ["linkcheck"] = linkCheckHint,
            ["spellcheck"] = spellCheckHint,
            ["cannibalization"] = cannibalizationHint,
            ["scraper"] = scraperHint,
        };

        /// <summary>
        /// Added to the sort choices only when distinct is on for issueslist or scraper, the two
        /// reports whose distinct rows carry a urls count.
        /// </summary>
        static readonly string[] issueGroupSorts = ["urls", "-urls"];

        /// <summary>
        /// Which reports read each argument beyond the shared ones, so an argument the chosen
        /// report doesn't read can be named instead of being a silent no-op.
        /// </summary>
        static readonly Dictionary<string, string[]> reportArguments = new(StringComparer.OrdinalIgnoreCase)
        {
            ["distinct"] = ["issueslist", "linkcheck", "scraper"],
            ["categories"] = ["issueslist"],
            ["levels"] = ["issueslist"],
            ["keys"] = ["issueslist"],
            ["language"] = ["spellcheck", "cannibalization"],
            ["ignoreNumbers"] = ["spellcheck"],
            ["ignorePunctuation"] = ["spellcheck"],
            ["keywords"] = ["cannibalization"],
            ["selectors"] = ["scraper"],
        };

        /// <summary>
        /// These names are not in reportArguments, so they are accepted for every report and never
        /// raise the ignored warning.
        /// </summary>
        static readonly string[] sharedArgumentNames = ["report", "project", "sort", "perpage", "offset", "limit"];

        /// <summary>
        /// Static initializers run in text order, so this must stay below sharedArgumentNames and
        /// reportArguments. Moved above them, it would spread nulls. With 6 shared and 9 report
        /// names it holds 15 entries, the list WarnUnknownArguments checks against.
        /// </summary>
        internal static readonly string[] ArgumentNames = [.. sharedArgumentNames, .. reportArguments.Keys];

        public override string Name => ToolName;

        public override string Title => "WelbeTor reports";

        /// <summary>
        /// Builds the description synchronously and ignores the token. A report the runner lists
        /// that has no entry in hints makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public override Task<string> GetDescription(CancellationToken cancellationToken)
        {
            // The available reports are the plugin model's, so discovery comes off it too: a newly
            // wired report shows up here without a description to rewrite.
            IEnumerable<string> lines = PluginReportRunner.Reports.Select(report => reportLine
                .Replace("{name}", report)
                .Replace("{title}", PluginReportRunner.GetTitle(report))
                .Replace("{hint}", hints[report]));

            // The order matters: {reports} goes in first, because the threshold placeholders live
            // inside the issueslist hint. Replacing them first would find nothing and leave
            // "{slowMs}" in the output instead of "3000".
            return Task.FromResult(toolDescription
                .Replace("{reports}", string.Join("\n", lines))
                .Replace("{slowMs}", 3000u.ToString(CultureInfo.InvariantCulture))
                .Replace("{imageMb}", 1u.ToString(CultureInfo.InvariantCulture))
                .Replace("{documentKb}", 512u.ToString(CultureInfo.InvariantCulture))
                .Replace("{scriptMb}", 1u.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The schema is rebuilt on every call, so the project property reflects the projects
        /// stored now. Only report is required; per-report requirements are checked in CallAsync.
        /// </summary>
        public override async Task<JsonObject> GetSchema(CancellationToken cancellationToken)
        {
            // Every project is loaded and handed to ProjectProperty to describe the project
            // argument.
            var projects = await new Models.Projects().All();

            // Each report's sortable columns, straight from the runner that implements the report.
            var sortsByReport = string.Join("; ", PluginReportRunner.Reports.Select(report =>
                $"{report}: {string.Join(", ", PluginReportRunner.GetSortChoices(report).Where(sort => !sort.StartsWith('-')))} " +
                $"(default {PluginReportRunner.GetDefaultSort(report)})"));

            // The sort text above drops choices starting with '-', since each is the descending
            // form of a listed column; a report with choices [a, -a] and default a reads "report:
            // a (default a)".
            var schema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["report"] = new JsonObject { ["enum"] = ToJsonArray(PluginReportRunner.Reports), ["description"] = reportDescription },
                    ["project"] = ProjectProperty(projects),
                    ["sort"] = new JsonObject { ["type"] = "string", ["description"] = sortDescription.Replace("{sorts}", sortsByReport) },
                    ["perpage"] = new JsonObject { ["type"] = "integer", ["description"] = perPageDescription },
                    ["offset"] = new JsonObject { ["type"] = "integer", ["description"] = offsetDescription },
                    ["distinct"] = new JsonObject { ["type"] = "boolean", ["description"] = distinctDescription },
                    ["categories"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["enum"] = ToJsonArray(InputChoices.PluginIssuesListCategory) },
                        ["description"] = categoriesDescription,
                    },
                    ["levels"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["enum"] = ToJsonArray(InputChoices.PluginIssuesListLevel) },
                        ["description"] = levelsDescription,
                    },
                    ["keys"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = keysDescription.Replace("{keys}", ListIssueKeys()),
                    },
                    ["language"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = languageDescription.Replace("{spellcheckLanguages}", string.Join(", ", InputChoices.PluginSpellCheckLanguage)),
                    },
                    ["ignoreNumbers"] = new JsonObject { ["type"] = "boolean", ["description"] = ignoreNumbersDescription },
                    ["ignorePunctuation"] = new JsonObject { ["type"] = "boolean", ["description"] = ignorePunctuationDescription },
                    ["keywords"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = keywordsDescription,
                    },
                    ["selectors"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = selectorsDescription,
                    },
                },
                ["required"] = new JsonArray("report"),
            };

            return schema;
        }

        /// <summary>
        /// Runs top to bottom with early ErrorResult returns for a bad report, an unresolved
        /// project, missing keywords or selectors, and an InvalidOperationException from the
        /// runner. Problems that don't stop the run go into warnings, which travel with the JSON
        /// result.
        /// </summary>
        public override async Task<CallToolResult> CallAsync(Arguments arguments, CancellationToken cancellationToken)
        {
            var warnings = new List<string>();
            // Lowercased, so "LinkCheck" matches "linkcheck". An absent argument stays null and
            // fails the next check.
            var report = arguments.GetString("report")?.ToLowerInvariant();

            // Checked before the project is resolved, so a bad report name costs no project
            // lookup.
            if (report == null || !PluginReportRunner.Reports.Contains(report))
                return ErrorResult($"report must be one of {string.Join(", ", PluginReportRunner.Reports)}.");

            // A null project comes back with the error text to return.
            var (project, error) = await ResolveProject(arguments);

            if (project == null)
                return ErrorResult(error);

            // Names outside ArgumentNames are warned about here. Known names that belong to
            // another report are handled next.
            WarnUnknownArguments(arguments, ArgumentNames, warnings);

            // An argument the report doesn't read is ignored. Telling the caller keeps a mixed-up
            // argument set from looking like a result.
            var ignored = arguments.Names
                .Where(name => arguments.Has(name) && reportArguments.TryGetValue(name, out var reports) && !reports.Contains(report))
                .Select(name => $"{name} ({string.Join(", ", reportArguments[name])})")
                .ToList();

            // For example, language passed to linkcheck yields "language (spellcheck,
            // cannibalization)". Shared names never appear because they are not keys of
            // reportArguments.
            if (ignored.Count > 0)
                warnings.Add($"ignored, {report} doesn't read these, the reports in parentheses do: {string.Join(", ", ignored)}");

            // distinct reshapes the three reports it changes. On spellcheck the flag would be
            // ignored, which is why it isn't in that report's argument list above.
            var distinct = report is "issueslist" or "linkcheck" or "scraper" && arguments.GetBool("distinct") == true;

            // Each entry is also split on '|' and newlines, trimmed, and emptied parts dropped:
            // ["crm software|sales pipeline", " "] becomes ["crm software", "sales pipeline"].
            // This runs for every report, but only cannibalization uses the result.
            var keywords = arguments
                .GetStringList("keywords")
                .SelectMany(phrase => phrase.Split(['|', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                .ToList();

            // Counted after the split, so entries made only of separators or whitespace count as
            // no keywords.
            if (report == "cannibalization" && keywords.Count == 0)
                return ErrorResult("cannibalization needs keywords, the phrases to check, one per entry.");

            var selectors = arguments.GetStringList("selectors", keepQuotes: true);

            if (report == "scraper" && selectors.Count == 0)
                return ErrorResult("scraper needs selectors, as type[:capture]:expression (xpath:text://h1).");

            // Only adds warnings. The call goes on with every selector passed in.
            if (report == "scraper")
                WarnUncompilableSelectors(selectors, warnings);

            // Keys the catalog doesn't know return no rows, the same as a check that passed:
            // the warning is what tells them apart.
            var keys = report == "issueslist" ? arguments.GetStringList("keys") : [];

            // Matching is case-insensitive against the catalog. Unknown keys are still sent to the
            // runner, where they return no rows; "crawl.http.notfound" would be listed here.
            var unknownKeys = keys
                .Where(key => !IssuesListCatalog.All.Any(issue => issue.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            if (unknownKeys.Count > 0)
                warnings.Add($"keys that aren't issue keys, they return no rows: {string.Join(", ", unknownKeys)}. The keys argument lists every key");

            // linkcheck's distinct rows have no urls column, so its sort choices stay as the
            // runner gives them.
            var sortChoices = (report == "issueslist" || report == "scraper") && distinct
                ? PluginReportRunner.GetSortChoices(report).Concat(issueGroupSorts).ToArray()
                : PluginReportRunner.GetSortChoices(report);

            // The sort is read only when given, with the report's default handed to ReadChoice as
            // fallback. Otherwise it stays null and the runner picks. The sort it actually used
            // comes back from RunAsync for the echo.
            var appliedSort = arguments.Has("sort")
                ? ReadChoice(arguments, "sort", sortChoices, PluginReportRunner.GetDefaultSort(report), warnings)
                : null;

            var language = arguments.GetString("language");

            // Hyphens become underscores and the match ignores case, so "de-de" finds "de_DE" if
            // the list holds it. The list's spelling is what reaches the runner.
            if (report == "spellcheck" && language != null)
            {
                // The CLI matches the dictionary the same way: de_de, de-DE and de all find de_DE.
                var canonical = InputChoices.PluginSpellCheckLanguage.FirstOrDefault(choice => choice.Equals(language.Replace('-', '_'), StringComparison.OrdinalIgnoreCase));

                if (canonical == null)
                    warnings.Add($"language ignored ({language}), en_US used. Valid: {string.Join(", ", InputChoices.PluginSpellCheckLanguage)}");

                // An unmatched language becomes null, so the request carries none and the runner's
                // default applies, as the warning says. A cannibalization language is passed
                // through unchecked.
                language = canonical;
            }

            // Fields the chosen report doesn't read are set to empty, null or false, so
            // BuildRequestArguments echoes only what applied. Offset defaults to 0.
            var request = new PluginReportRequest
            {
                Report = report,
                ProjectId = project.Id,
                Sort = appliedSort,
                Offset = arguments.GetUInt("offset") ?? 0,
                PerPage = ReadPerPage(arguments, defaultPerPage, maxPerPage, warnings),
                Distinct = distinct,
                Categories = report == "issueslist" ? ReadChoices(arguments, "categories", InputChoices.PluginIssuesListCategory, warnings) : [],
                Levels = report == "issueslist" ? ReadChoices(arguments, "levels", InputChoices.PluginIssuesListLevel, warnings) : [],
                Keys = keys,
                Language = report is "spellcheck" or "cannibalization" ? language : null,
                IgnoreNumbers = report == "spellcheck" && arguments.GetBool("ignoreNumbers") == true,
                IgnorePunctuation = report == "spellcheck" && arguments.GetBool("ignorePunctuation") == true,
                Keywords = report == "cannibalization" ? keywords : [],
                Selectors = report == "scraper" ? selectors : [],
            };

            // Runs after the request is built, because it compares the sitemap checks with the
            // request's final keys, categories and levels.
            if (report == "issueslist")
                WarnSitemapChecksUnread(project, request, warnings);

            // Declared outside the try so the deconstructing assignment inside it can fill both.
            PluginResult result;
            string? sort;

            // Only InvalidOperationException is turned into a tool error here. Any other exception
            // leaves this method.
            try
            {
                (result, sort) = await PluginReportRunner.RunAsync(request);
            }
            catch (InvalidOperationException err)
            {
                // The runner's own message is kept, and the pointer to welbetor_crawls is
                // appended.
                return ErrorResult($"{err.Message} welbetor_crawls shows the state of {project.Name}'s crawl.");
            }

            // Wrap receives the method name for the report, the echoed arguments with the sort the
            // runner applied, and the paging values. The warnings collected above go out beside
            // it.
            return JsonResult(PluginReportRunner.Wrap(new ViewModels.Api(), result, PluginReportRunner.GetMethod(report),
                BuildRequestArguments(request, sort), request.Offset, request.PerPage), warnings);
        }

        /// <summary>
        /// The sitemap is fetched when a crawl is configured to fetch it (Crawler.SitemapEnabled, off
        /// by default): with it off, every sitemap check in the catalog reads nothing and returns no
        /// rows, which is the same shape as a clean pass.
        /// </summary>
        static readonly IssueDefinition[] sitemapChecks = IssuesListCatalog.All
            .Where(issue => issue.Key.StartsWith("index.sitemap.", StringComparison.Ordinal) || issue == IssuesListCatalog.Orphan)
            .ToArray();

        /// <summary>
        /// Warns only when the sitemap was not fetched and at least one sitemap check passes the
        /// request's filters. With keys [page.title.missing], no sitemap check matches, so no
        /// warning is added even with the sitemap off.
        /// </summary>
        static void WarnSitemapChecksUnread(Models.Project project, PluginReportRequest request, List<string> warnings)
        {
            // SitemapNotFetched gives a reason or null, and the property pattern binds only a
            // non-null reason. An empty filter list admits every check, so an unfiltered
            // issueslist warns whenever the sitemap was skipped.
            if (SitemapNotFetched(project) is { } why
                && sitemapChecks.Any(issue =>
                    (request.Keys.Count == 0 || request.Keys.Contains(issue.Key, StringComparer.OrdinalIgnoreCase))
                    && (request.Categories.Count == 0 || request.Categories.Contains(issue.Category.ToString(), StringComparer.OrdinalIgnoreCase))
                    && (request.Levels.Count == 0 || request.Levels.Contains(issue.LevelLabel, StringComparer.OrdinalIgnoreCase))))
            {
                // The reason is put first, so the caller learns why the sitemap checks returned
                // nothing.
                warnings.Add($"{why}. The sitemap checks (index.sitemap.*, crawl.links.orphan) had nothing to read, no rows from them is not a pass");
            }
        }

        /// <summary>
        /// The family is everything before the key's last dot and the name is what follows.
        /// "crawl.http.not_found" joins the "crawl.http" family as "not_found". A catalog key
        /// without a dot would make the range throw.
        /// </summary>
        static string ListIssueKeys()
        {
            // Grouped by family, which is how the catalog files them, so the enum reads like the
            // documentation: crawl.http.not_found, not an unbroken alphabetical column of them.
            var families = IssuesListCatalog.All
                .GroupBy(issue => issue.Key[..issue.Key.LastIndexOf('.')])
                .Select(family => $"{family.Key}: {string.Join(", ", family.Select(issue => issue.Key[(family.Key.Length + 1)..]))}");

            // Families keep the order they first appear in the catalog, separated by "; ", and
            // names within a family are separated by ", ".
            return string.Join("; ", families);
        }

        /// <summary>The arguments the CLI would take for this request, for the meta block to echo.</summary>
        static JsonObject BuildRequestArguments(PluginReportRequest request, string? appliedSort)
        {
            // Argument names match the flag text: a caller re-asking with these builds the same command.
            var arguments = new JsonObject
            {
                ["project"] = request.ProjectId,
                ["offset"] = request.Offset,
                ["perpage"] = request.PerPage,
            };

            // appliedSort is the sort the runner reports using, not the raw argument. It is
            // omitted when null.
            if (appliedSort != null) arguments["sort"] = appliedSort;
            if (request.Language != null) arguments["language"] = request.Language;
            if (request.Keywords.Count > 0) arguments["keywords"] = ToJsonArray(request.Keywords);
            if (request.Selectors.Count > 0) arguments["selectors"] = ToJsonArray(request.Selectors);

            // False flags and empty lists are left out, so a spellcheck run with ignoreNumbers
            // echoes ignoreNumbers true and has no distinct entry.
            if (request.IgnoreNumbers) arguments["ignoreNumbers"] = true;
            if (request.IgnorePunctuation) arguments["ignorePunctuation"] = true;
            if (request.Distinct) arguments["distinct"] = true;
            if (request.Categories.Count > 0) arguments["categories"] = ToJsonArray(request.Categories);
            if (request.Levels.Count > 0) arguments["levels"] = ToJsonArray(request.Levels);
            if (request.Keys.Count > 0) arguments["keys"] = ToJsonArray(request.Keys);

            // Always includes project, offset and perpage. Everything else appears only when set.
            return arguments;
        }
    }
}
