using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Xml;
using Welbetor.Auxiliary;
using Welbetor.Models;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// Per-resource checks for the Issues list: turn one resource and its crawl outcome into the
/// plain-language issues a site owner should see.
/// </summary>
internal static partial class IssuesListChecks
{
	private const string ListSeparator = "; ";

	/// <summary>
	/// Complain when search or analytics data disagrees with the crawl: traffic to URLs that are
	/// broken or kept out of the index, pages search did not index or canonicalized elsewhere,
	/// and URLs that field data reached but the crawl never did.
	/// </summary>
	private static void CheckAuxiliary(SiteIndex site, IssueSink sink)
	{
		foreach (var resource in site.Resources)
		{
			// External resources and those without auxiliary data are skipped; orphans are handled
			// in the second loop.
			if (resource.External || !site.Auxiliary.TryGetValue(resource.Id, out var aux))
				continue;

			if (aux.HasSearch || aux.HasInspection)
			{
				var service = Services.Name(aux.SearchFamilyService);
				var blocked = resource.IsRobotsBlocked;
				var noindex = resource.IsNoindexPlaceholder || resource.Page?.Noindex == true;
				var impressions = aux.SearchImpressions ?? 0L;

				// search traffic to a URL that is broken or kept out of the index
				if (impressions > 0)
				{
					var what = $"{service} reports {SearchTraffic(aux)}";

					if (resource.IsError)
					{
						// Impressions are a long but the weight is an int, so they are clamped to
						// int.MaxValue.
						sink.Add(IssuesListCatalog.SearchErrorUrl, resource, (int)Math.Min(impressions, int.MaxValue), Sentences(what + " for a URL that " + Outcome(resource)));
					}
					else if (blocked || noindex)
					{
						var reason = blocked ? "is disallowed by robots.txt" : "is marked noindex";
						sink.Add(IssuesListCatalog.SearchNonIndexable, resource, (int)Math.Min(impressions, int.MaxValue), Sentences(what + " for a URL that " + reason));
					}
				}

				// Only pages that could be indexed as they stand are checked for not-indexed and
				// canonical disagreements.
				var indexable = resource.IsHtmlPage && resource.IsOk && !resource.Redirect && !blocked && !noindex;
				var page = resource.Page;

				if (aux.SearchIndexed == false && indexable)
				{
					var detail = string.IsNullOrEmpty(aux.SearchCoverage)
						? $"{service} reports the page is not indexed"
						: $"{service} reports the page is not indexed, " + Quoted(aux.SearchCoverage!, 80);

					sink.Add(IssuesListCatalog.SearchNotIndexed, resource, 1, Sentences(detail));
				}

				// Google treats a declared canonical as a signal and may canonicalize elsewhere:
				// the report says where it actually went
				if (!string.IsNullOrEmpty(aux.SearchCanonical) && page is not null && indexable)
				{
					// A page with no declared canonical is compared by its final URL.
					var declared = page.Canonical ?? resource.Url;

					// the bare href counts as equal, so a fragment href is not a mismatch
					if (aux.SearchCanonical != declared && aux.SearchCanonical != resource.Href)
						sink.Add(IssuesListCatalog.SearchCanonicalOverruled, resource, 1, Sentences($"The page declares {declared} and {service} selected {aux.SearchCanonical}"));
				}
			}
		}

		// search says this URL was served, analytics that somebody visited: either way the
		// link that connects it to the project is missing from the crawl
		foreach (var orphan in site.AuxiliaryOrphans)
		{
			var traffic = new List<string>(2);

			if (orphan.HasSearch)
				traffic.Add($"{Services.Name(orphan.SearchService)} reports {SearchTraffic(orphan)}");

			if (orphan.HasAnalytics)
				traffic.Add($"{Services.Name(orphan.AnalyticsService)} reports {Plural((int)Math.Min(orphan.AnalyticsViews ?? 0L, int.MaxValue), "view")}");

			// An orphan without search or analytics data has no evidence to show and is skipped.
			if (traffic.Count == 0)
				continue;

			// A stand-alone record with Id 0 lets the sink attach the finding to a URL the crawl
			// never stored.
			var resource = new ResourceInfo { Id = 0, Href = orphan.Url, Url = orphan.Url };
			// The larger of impressions and views is the finding's weight, clamped to int.
			var evidence = Math.Max(orphan.SearchImpressions ?? 0L, orphan.AnalyticsViews ?? 0L);

			sink.Add(IssuesListCatalog.AuxiliaryOrphan, resource, (int)Math.Min(evidence, int.MaxValue),
				Sentences($"{string.Join(", ", traffic)}, and the crawl never reached the URL"));
		}
	}

	/// <summary>
	/// Impressions and clicks as a site owner reads them: "no clicks" when there are none.
	/// </summary>
	private static string SearchTraffic(ResourceAuxiliary auxiliary)
	{
		var clicks = auxiliary.SearchClicks ?? 0L;
		var impressions = Plural((int)Math.Min(auxiliary.SearchImpressions ?? 0L, int.MaxValue), "impression");

		return clicks != 0
			? $"{impressions} and {Plural((int)Math.Min(clicks, int.MaxValue), "click")}"
			: impressions + " and no clicks";
	}

	/// <summary>
	/// Alt text that is just an image file name (<c>IMG_0042.jpg</c>): a single token with an
	/// image extension, so whitespace and path separators skip every real alt text.
	/// </summary>
	[GeneratedRegex(@"^[^\s/\\]+\.(jpe?g|png|gif|webp|avif|svg|bmp|tiff?|ico)$", RegexOptions.IgnoreCase)]
	private static partial Regex FileNameAltRegex();

	// ---------------------------------------------------------------------
	// Document-level checks: facts crawled from one document's own bytes.
	// ---------------------------------------------------------------------

	/// <summary>
	/// Join several sentences into one description, adding a period between them unless the
	/// previous sentence already ends in one.
	/// </summary>
	public static string Sentences(params string?[] sentences)
	{
		var builder = new StringBuilder();
		string? lastSentence = null;

		foreach (var sentence in sentences)
		{
			// leave empty-state gaps out rather than doubling separators around them
			if (!string.IsNullOrEmpty(sentence))
			{
				if (lastSentence is not null)
					builder.Append(lastSentence[^1] == '.' ? " " : ". ");

				builder.Append(sentence);
				lastSentence = sentence;
			}
		}

		return builder.ToString();
	}

	/// <summary>
	/// True when a sentence ends in an unquoted value (a URL, address, code, or another
	/// identifier) rather than in a quoted text or a plain word.
	/// </summary>
	private static bool EndsOnValue(string sentence)
	{
		if (sentence[^1] == '"')
			return false;

		var last = sentence[(sentence.LastIndexOf(' ') + 1)..];
		return last.AsSpan().IndexOfAny("/:=#_@.-<>") >= 0;
	}

	/// <summary>One detail line: <paramref name="lead"/>, then up to three items, each truncated
	/// unless it is a URL, and a count of the rest.</summary>
	public static string Listing(string lead, IReadOnlyCollection<string> items)
	{
		// Up to three items are shown. For example, five items show three and end with "and 2
		// more"; three or fewer add nothing.
		var more = items.Count - IssuesListCatalog.DetailExamples;

		var shown = string.Join(ListSeparator, items.Take(IssuesListCatalog.DetailExamples).Select
			(item => item.Contains("://", StringComparison.Ordinal) ? item : IssuesListScanner.Truncate(item, 100)));

		return lead + ": " + shown + (more > 0 ? $" and {more:N0} more" : "");
	}

	/// <summary>A quoted title, URL, or citation, truncated unless it is a URL.</summary>
	private static string Quoted(string text, int length = 80) =>
		"\"" + (text.Contains("://", StringComparison.Ordinal) ? text : IssuesListScanner.Truncate(text, length)) + "\"";

	/// <summary>
	/// How many times, in words for one and two.
	/// </summary>
	private static string Times(int count) => count switch
	{
		1 => "once",
		2 => "twice",
		_ => $"{count:N0} times"
	};

	/// <summary>
	/// Resolve <paramref name="href"/> against <paramref name="baseUri"/> the way a browser
	/// does. False for blank values and unparseable ones.
	/// </summary>
	public static bool TryResolve(Uri baseUri, string? href, out Uri resolved)
	{
		// Leading and trailing whitespace is trimmed before resolving, as browsers do; on failure
		// the base comes back as resolved so callers never see a default Uri.
		if (!string.IsNullOrWhiteSpace(href) && Uri.TryCreate(baseUri, href.Trim(), out var uri))
		{
			resolved = uri;
			return true;
		}

		resolved = baseUri;
		return false;
	}

	/// <summary>The URI with its fragment removed.</summary>
	public static string WithoutFragment(Uri uri) =>
		uri.Fragment.Length == 0 ? uri.AbsoluteUri : uri.AbsoluteUri[..^uri.Fragment.Length];

	private static bool HasNoindex(string directives) =>
		IssuesListScanner.HasToken(directives.Replace(',', ' '), "noindex") || IssuesListScanner.HasToken(directives.Replace(',', ' '), "none");

	/// <summary>
	/// Check one document's facts against its resource record. Runs while the crawler holds the
	/// document's bytes, so a finding is never a second guess at HTML that is no longer there.
	/// </summary>
	public static PageSummary CheckPage(ResourceInfo page, PageFacts facts, Uri pageUri,
		IReadOnlySet<string> projectHosts, IssueSink sink)
	{
		// A base href that is missing, blank or unparseable falls back to the page URL, so every
		// later resolve has a usable base.
		var baseUri = TryResolve(pageUri, facts.BaseHref, out var resolvedBase)
			? resolvedBase
			: pageUri;

		var summary = new PageSummary
		{
			Title = facts.Titles.FirstOrDefault() ?? string.Empty,
			// the first description, trimmed
			Description = facts.Descriptions.FirstOrDefault()?.Trim(),
			ContentHash = facts.ContentHash,
			Noindex = facts.RobotsMetas.Any(meta => HasNoindex(meta.Value)) ||
				HeaderValues(page.Headers, "X-Robots-Tag").Any(HasNoindex)
		};

		// this document's own anchors, for fragment links resolved later
		summary.Targets.UnionWith(facts.Ids.Keys);
		summary.Targets.UnionWith(facts.AnchorNames);

		CheckCrawlFacts(page, facts, baseUri, summary, sink);
		CheckCanonicalFacts(page, facts, baseUri, projectHosts, summary, sink);

		// Noindex pages skip title, description, heading and content checks, since they won't show
		// in search, but still get the crawl, canonical, structured data, language and
		// accessibility checks.
		if (!summary.Noindex)
			CheckContentFacts(page, facts, sink);

		CheckStructuredFacts(page, facts, sink);
		CheckLanguageFacts(page, facts, pageUri, baseUri, summary, sink);
		CheckAccessibilityFacts(page, facts, sink);

		// script references feed the site-wide JavaScript weight check
		foreach (var subresource in facts.Subresources)
		{
			// Fragments are dropped so the same script loaded as a.js and a.js#x counts once when
			// weights are summed.
			if (subresource.Kind == SubresourceKind.Script && TryResolve(baseUri, subresource.Url, out var script))
				summary.Scripts.Add(WithoutFragment(script));
		}

		return summary;
	}

	private static void CheckCrawlFacts(ResourceInfo page, PageFacts facts, Uri baseUri,
		PageSummary summary, IssueSink sink)
	{
		// soft 404: not-found wording in the title or the first heading of a page whose status
		// says everything is fine
		var firstH1 = facts.Headings.FirstOrDefault(heading => heading.Level == 1).Name ?? string.Empty;

		var phrase = IssuesListCatalog.NotFoundPhrases.FirstOrDefault(phrase =>
			summary.Title.Contains(phrase, StringComparison.OrdinalIgnoreCase) ||
			firstH1.Contains(phrase, StringComparison.OrdinalIgnoreCase));

		if (phrase is not null)
		{
			// name the text that actually matched
			var matched = summary.Title.Contains(phrase, StringComparison.OrdinalIgnoreCase)
				? summary.Title : firstH1;

			sink.Add(IssuesListCatalog.Soft404, page, 1,
				Sentences($"HTTP status is {page.Status}, but the page says {Quoted(matched, 80)}"));
		}

		// pages with neither text nor media; scripts may still render content
		if (facts.TextLength == 0 && facts.MediaCount == 0)
		{
			var detail = facts.ScriptCount > 0
				? Sentences("The page has no visible text",
					"It runs " + Plural(facts.ScriptCount, "script") + ", so JavaScript rendering may show more")
				: Sentences("The page has no visible text or media");

			sink.Add(IssuesListCatalog.EmptySuccess, page, 1, detail);
		}

		// meta refresh and Refresh header redirects
		var delays = facts.Refreshes.Concat(HeaderValues(page.Headers, "Refresh"))
			.Where(refresh => refresh.Contains("url=", StringComparison.OrdinalIgnoreCase))
			.Select(DescribeRefresh)
			.ToList();

		sink.AddExamples(IssuesListCatalog.MetaRefresh, page, delays, count => Plural(count, "refresh redirect"));

		// JavaScript-only anchors: crawlers follow href attributes, hidden anchors stay out
		var broken = new List<string>();

		foreach (var anchor in facts.Anchors)
		{
			var href = anchor.Href?.Trim() ?? string.Empty;
			// Operator precedence groups this as javascript: OR (empty or "#" href AND an onclick
			// handler); a javascript: href counts even without onclick.
			var uncrawlable = href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
				(href.Length == 0 || href == "#") && anchor.HasOnClick;

			if (uncrawlable && !anchor.Hidden)
			{
				// The link is named by its text, then its href, then a fixed phrase for links with
				// neither.
				broken.Add(anchor.Name.Length > 0 ? Quoted(anchor.Name, 80) :
					href.Length > 0 ? href : "one without text or href");

				continue;
			}

			// fragment links, decoded, checked later against the target document's anchors
			var hash = href.IndexOf('#');

			// A bare trailing "#" points at the top of the page and is not checked.
			if (hash >= 0 && hash != href.Length - 1 && TryResolve(baseUri, href, out var target))
			{
				// The fragment is percent-decoded so it compares with id values as written in the
				// markup.
				var fragment = Uri.UnescapeDataString(target.Fragment.TrimStart('#'));

				if (IsCheckableFragment(fragment))
					summary.FragmentLinks.Add(KeyValuePair.Create(WithoutFragment(target), fragment));
			}
		}

		sink.AddExamples(IssuesListCatalog.UncrawlableLink, page, broken, count => Plural(count, "JavaScript-only link"));
	}

	/// <summary>One refresh declaration as authored: which page, after how many seconds.</summary>
	private static string DescribeRefresh(string refresh)
	{
		var match = Regex.Match(refresh, @"^\s*([\d.]+)\s*[;,]\s*url\s*=\s*['""]?([^'""]+)", RegexOptions.IgnoreCase);

		if (!match.Success)
			return Quoted(refresh, 80);

		var seconds = match.Groups[1].Value;
		return $"{match.Groups[2].Value.Trim()} after {seconds} {(seconds == "1" ? "second" : "seconds")}";
	}

	/// <summary>
	/// True when a fragment names an element rather than "top", a route (<c>#!</c>, <c>#/</c>),
	/// or a Text Fragment directive (<c>#:~:</c>).
	/// </summary>
	public static bool IsCheckableFragment(string fragment) =>
		fragment.Length > 0 && !fragment.Equals("top", StringComparison.OrdinalIgnoreCase) &&
		fragment[0] is not '!' and not '/' && !fragment.StartsWith(":~:", StringComparison.Ordinal);

	private static void CheckCanonicalFacts(ResourceInfo page, PageFacts facts, Uri baseUri,
		IReadOnlySet<string> projectHosts, PageSummary summary, IssueSink sink)
	{
		var invalid = new List<string>();
		var targets = new HashSet<string>(StringComparer.Ordinal);

		var hrefs = facts.Canonicals.Select(canonical => canonical.Href).Concat(LinkHeaderTargets(page.Headers, "canonical"));

		foreach (var href in hrefs)
		{
			// blank, unparseable, and non-http canonicals are unusable
			if (!TryResolve(baseUri, href, out var uri) || uri.Scheme is not ("http" or "https"))
			{
				invalid.Add(string.IsNullOrWhiteSpace(href) ? "an empty href" : href);
				continue;
			}

			// a fragment never changes the page it points at
			targets.Add(WithoutFragment(uri));
		}

		sink.AddExamples(IssuesListCatalog.CanonicalInvalid, page, invalid,
			count => Plural(count, "unusable canonical href"));

		if (targets.Count > 1)
		{
			sink.AddExamples(IssuesListCatalog.CanonicalMultiple, page, targets,
				count => $"{count:N0} different canonical URLs");
		}
		else if (targets.Count == 1)
		{
			var canonical = targets.First();
			summary.Canonical = canonical;

			// a canonical on a host outside the project
			if (!projectHosts.Contains(new Uri(canonical).Host))
			{
				sink.Add(IssuesListCatalog.CanonicalCrossHost, page, 1,
					Sentences("The canonical URL is on another host: " + canonical));
			}
		}
	}

	private static void CheckContentFacts(ResourceInfo page, PageFacts facts, IssueSink sink)
	{
		CheckMetadata(page, facts, sink);
		CheckDocumentStructure(page, facts, sink);
		CheckContentAccessibility(page, facts, sink);
	}

	private static void CheckMetadata(ResourceInfo page, PageFacts facts, IssueSink sink)
	{
		// The first non-empty title is checked; an empty title element followed by a real one does
		// not count as missing, but is reported as multiple.
		var title = facts.Titles.FirstOrDefault(t => t.Length > 0) ?? string.Empty;

		if (title.Length == 0)
		{
			var missing = facts.Titles.Count == 0
				? "The page has no title element"
				: "The title element is empty";

			sink.Add(IssuesListCatalog.TitleMissing, page, 1, Sentences(missing));
		}

		if (facts.Titles.Count > 1)
		{
			sink.AddExamples(IssuesListCatalog.TitleMultiple, page,
				facts.Titles.Select(titleText => Quoted(titleText, 80)).ToList(),
				count => $"{count:N0} title elements");
		}

		if (title.Length > 0 && IssuesListCatalog.VagueTitles.Contains(title))
		{
			sink.Add(IssuesListCatalog.TitleVague, page, 1,
				Sentences("The title " + Quoted(title, 80) + " doesn't describe the page"));
		}

		if (facts.Descriptions.Count == 0)
		{
			sink.Add(IssuesListCatalog.DescriptionMissing, page, 1, Sentences("The page has no meta description"));
		}
		else if (facts.Descriptions.Count > 1)
		{
			sink.AddExamples(IssuesListCatalog.DescriptionMultiple, page,
				facts.Descriptions.Select(d => Quoted(d.Trim(), 80)).ToList(),
				count => $"{count:N0} meta descriptions");
		}
		else if (string.IsNullOrWhiteSpace(facts.Descriptions[0]))
		{
			sink.Add(IssuesListCatalog.DescriptionEmpty, page, 1,
				Sentences("The meta description's content attribute is empty"));
		}
	}

	private static void CheckDocumentStructure(ResourceInfo page, PageFacts facts, IssueSink sink)
	{
		if (!facts.Headings.Any(h => h.Level == 1))
		{
			var first = facts.Headings.Count == 0
				? "The page has no headings"
				: $"The page has no H1. Its first heading is an H{facts.Headings[0].Level}";

			sink.Add(IssuesListCatalog.H1Missing, page, 1, Sentences(first));
		}

		if (facts.HasLorem)
			sink.Add(IssuesListCatalog.Placeholder, page, 1, Sentences("The page contains \"lorem ipsum\" placeholder text"));

		if (facts.Viewports.Count == 0)
			sink.Add(IssuesListCatalog.ViewportMissing, page, 1, Sentences("The page has no meta viewport"));
	}

	private static void CheckContentAccessibility(ResourceInfo page, PageFacts facts, IssueSink sink)
	{
		var generic = facts.Anchors
			.Where(a => a.IsLink && !a.Hidden && IsNavigableHref(a.Href) && IssuesListCatalog.GenericLinkTexts.Contains(a.Name))
			.Select(a => Quoted(a.Name, 80))
			.ToList();

		sink.AddExamples(IssuesListCatalog.GenericLinkText, page, generic,
			count => Plural(count, "link") + " with generic text");

		var missing = new List<string>();
		var fileNameAlts = new List<string>();

		foreach (var image in facts.Images)
		{
			// An empty alt (alt="") marks a decorative image and is not missing; only an absent
			// attribute on an image that is not exempt is reported.
			if (image.Alt is null && !image.Exempt)
			{
				missing.Add(ShortSource(image.Src));
			}
			else if (image.Alt is not null && FileNameAltRegex().IsMatch(image.Alt.Trim()))
			{
				// an alt text that only repeats a file name describes nothing
				fileNameAlts.Add("alt=\"" + image.Alt.Trim() + "\"");
			}
		}

		sink.AddExamples(IssuesListCatalog.ImageAltMissing, page, missing, count => Plural(count, "image") + " without alt text");
		sink.AddExamples(IssuesListCatalog.ImageAltSuspicious, page, fileNameAlts, count => Plural(count, "image") + " with a file name for alt text");
	}

	private static bool IsNavigableHref(string? href)
	{
		var trimmed = href?.Trim() ?? string.Empty;
		return trimmed.Length > 0 && trimmed[0] != '#' && !trimmed.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>A compact pointer for detail lines: file name only, or empty/data placeholders.</summary>
	private static string ShortSource(string src)
	{
		if (src.Length == 0)
			return "one with no src";

		if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
			return "an inline data URL";

		var query = src.IndexOfAny(['?', '#']);
		var path = query < 0 ? src : src[..query];
		var slash = path.LastIndexOf('/');

		// A src ending in a slash keeps its full text, since no file name follows it.
		return slash >= 0 && slash < path.Length - 1 ? path[(slash + 1)..] : src;
	}

	private static void CheckStructuredFacts(ResourceInfo page, PageFacts facts, IssueSink sink)
	{
		var parseErrors = new List<string>();
		var contextless = new List<string>();
		var typeless = new List<string>();

		for (var block = 0; block < facts.JsonLd.Count; block++)
		{
			var body = facts.JsonLd[block];

			// Blank script blocks are skipped silently rather than reported as parse errors.
			if (body.AsSpan().Trim().Length == 0)
				continue;

			// only multi-block pages need to tell the blocks apart in the description
			var where = facts.JsonLd.Count > 1 ? $" in block {block + 1}" : string.Empty;

			JsonDocument document;

			try
			{
				document = JsonDocument.Parse(body);
			}
			catch (JsonException error)
			{
				// the parser's message ends with its own position; the line number is where a
				// site owner looks
				parseErrors.Add($"{FirstSentence(error.Message)} at line {(error.LineNumber ?? 0) + 1}{where}");
				continue;
			}

			using (document)
			{
				// an array is a set of items to interpret, not one malformed node
				var items = document.RootElement.ValueKind == JsonValueKind.Array
					? document.RootElement.EnumerateArray().ToList()
					: [document.RootElement];

				foreach (var item in items)
				{
					if (item.ValueKind != JsonValueKind.Object)
						continue;

					// a node without a schema.org context is not schema.org markup at all
					if (!HasSchemaContext(item))
						contextless.Add(DescribeNode(item) + where);

					// @graph members are checked for @type one by one, while @context is only
					// checked on the top-level item that holds the graph.
					var graph = item.TryGetProperty("@graph", out var nested) && nested.ValueKind == JsonValueKind.Array
						? (IEnumerable<JsonElement>)nested.EnumerateArray()
						: [item];

					// a node without @type has no entity type
					foreach (var node in graph)
					{
						if (node.ValueKind == JsonValueKind.Object && !node.TryGetProperty("@type", out _))
							typeless.Add(DescribeNode(node) + where);
					}
				}
			}
		}

		sink.AddExamples(IssuesListCatalog.JsonLdParseError, page, parseErrors, count => Plural(count, "JSON-LD parse error"));
		sink.AddExamples(IssuesListCatalog.JsonLdContextMissing, page, contextless, count => Plural(count, "JSON-LD item") + " without a schema.org @context");
		sink.AddExamples(IssuesListCatalog.JsonLdTypeMissing, page, typeless, count => Plural(count, "JSON-LD item") + " without an @type");
	}

	/// <summary>True when a node declares schema.org as its @context.</summary>
	private static bool HasSchemaContext(JsonElement node) =>
		node.TryGetProperty("@context", out var context) && context.GetRawText().Contains("schema.org", StringComparison.OrdinalIgnoreCase);

	/// <summary>The @type first, @id as its fallback.</summary>
	private static string DescribeNode(JsonElement node) =>
		node.TryGetProperty("@type", out var type)
			? (type.ValueKind == JsonValueKind.String ? type.GetString()! : type.GetRawText())
			: node.TryGetProperty("@id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString()! : "an untyped item";

	/// <summary>The part of a parser message before its second sentence.</summary>
	private static string FirstSentence(string message)
	{
		// Requires a period followed by a space, so periods inside numbers or URLs do not cut the
		// message.
		var end = message.IndexOf(". ", StringComparison.Ordinal);
		return end > 0 ? message[..end] : message;
	}

	// ---------------------------------------------------------------------
	// Language facts: the lang attribute, and the hreflang alternates of this document.
	// ---------------------------------------------------------------------

	/// <summary>
	/// One document's language declarations. <see cref="PageSummary.Lang"/> takes this
	/// document's language from its own lang attribute, <see cref="PageSummary.TextSketch"/>
	/// its text sketch once an alternate exists, for the site-wide hreflang checks.
	/// </summary>
	private static void CheckLanguageFacts(ResourceInfo page, PageFacts facts, Uri pageUri, Uri baseUri,
		PageSummary summary, IssueSink sink)
	{
		LanguageTag? parsed = null;
		var lang = facts.Lang?.Trim();

		if (lang is null || lang.Length == 0)
		{
			sink.Add(IssuesListCatalog.LangMissing, page, 1,
				Sentences(facts.Lang is null ? "The html element has no lang attribute" : "The lang attribute is empty"));
		}
		else if (!LanguageTag.TryParse(lang, out var tag, out var reason))
		{
			sink.Add(IssuesListCatalog.LangInvalid, page, 1, Sentences("lang=" + Quoted(lang, 40) + " " + reason));
		}
		else if (!IssuesListVocabulary.IsValidLanguageCode(tag))
		{
			// well-formed but not a registered language
			sink.Add(IssuesListCatalog.LangInvalid, page, 1,
				Sentences("lang=" + Quoted(lang, 40) + " is not a registered language"));
		}
		else if (!tag.IsPrivateUse)
		{
			parsed = tag;
			summary.Lang = IssuesListVocabulary.PrimaryLanguage(tag);
		}

		CheckHreflangFacts(page, facts, WithoutFragment(pageUri), baseUri, summary, sink);

		// the text sketch is only needed when alternates exist to compare against
		var text = facts.MainText.Letters >= IssuesListCatalog.LanguageMinimumLetters ? facts.MainText : facts.Text;

		// The sketch is stored only for pages with alternates and at least 50 words, to keep
		// memory down on other pages.
		if (summary.Hreflangs.Count > 0 && text.Words >= IssuesListCatalog.TranslationMinimumWords)
			summary.TextSketch = text.Sketch;

		CheckDeclaredLanguages(page, lang, parsed, WithoutFragment(pageUri), text, summary, sink);
	}

	/// <summary>
	/// The hreflang alternates this document offers in isolation: self reference and
	/// duplicates. Cluster-level checks wait for the site pass.
	/// </summary>
	private static void CheckHreflangFacts(ResourceInfo page, PageFacts facts, string self, Uri baseUri,
		PageSummary summary, IssueSink sink)
	{
		// Link response headers count exactly like link rel="alternate" hreflang elements
		var declared = facts.Hreflangs.Concat(LinkHeaderHreflangs(page.Headers)).ToList();

		if (declared.Count == 0)
			return;

		var perLanguage = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

		foreach (var alternate in declared)
		{
			// Alternates with blank or unparseable hrefs are dropped without a finding.
			if (!TryResolve(baseUri, alternate.Value, out var uri))
				continue;

			// fragments never point at another document
			var target = WithoutFragment(uri);

			summary.Hreflangs.Add(KeyValuePair.Create(alternate.Key, target));

			if (!perLanguage.TryGetValue(alternate.Key, out var urls))
			{
				urls = new HashSet<string>(StringComparer.Ordinal);
				perLanguage[alternate.Key] = urls;
			}

			urls.Add(target);
		}

		// every page in a hreflang set should list itself
		if (!summary.Hreflangs.Any(alternate => alternate.Value == self))
			sink.Add(IssuesListCatalog.HreflangNoSelf, page, 1,
				Sentences("The page lists " + Plural(summary.Hreflangs.Count, "hreflang alternate") + " but none for its own URL"));

		// language codes, compared case-insensitively, that name more than one URL
		var duplicates = perLanguage.Where(entry => entry.Value.Count > 1).Select(entry => $"{entry.Key} with {entry.Value.Count:N0} URLs").ToList();

		sink.AddExamples(IssuesListCatalog.HreflangDuplicate, page, duplicates,
			count => Plural(count, "language code") + " given more than one URL");
	}

	/// <summary>
	/// A language declaration that names a concrete language: source label, the code as
	/// declared, and its primary language.
	/// </summary>
	private readonly record struct LanguageDeclaration(string Source, string Code, string Language);

	/// <summary>
	/// This document's language declarations against one another and against the writing
	/// script of its text.
	/// </summary>
	private static void CheckDeclaredLanguages(ResourceInfo page, string? lang, LanguageTag? langTag,
		string self, TextProfile text, PageSummary summary, IssueSink sink)
	{
		// All the declaration gathering below is skipped when nobody wants this issue.
		if (!sink.Wants(IssuesListCatalog.LangContentMismatch))
			return;

		var declarations = new List<LanguageDeclaration>();

		if (langTag is not null)
			declarations.Add(new("lang", lang!, IssuesListVocabulary.PrimaryLanguage(langTag.Value)));

		var httpLangs = HeaderValues(page.Headers, "Content-Language")
			.SelectMany(value => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			.ToList();

		// Content-Language is only used when it names exactly one language; a list such as "en,
		// de" declares no single language to compare.
		if (httpLangs.Count == 1 && LanguageTag.TryParse(httpLangs[0], out var httpTag, out _) &&
			!httpTag.IsPrivateUse)
		{
			declarations.Add(new("Content-Language", httpLangs[0], IssuesListVocabulary.PrimaryLanguage(httpTag)));
		}

		foreach (var code in summary.Hreflangs.Where(alternate => alternate.Value == self)
			.Select(alternate => alternate.Key).Distinct(StringComparer.OrdinalIgnoreCase))
		{
			if (LanguageTag.TryParse(code, out var tag, out _) && !tag.IsPrivateUse)
				declarations.Add(new("this URL's hreflang", code, IssuesListVocabulary.PrimaryLanguage(tag)));
		}

		var sentences = new List<string>();

		// other declarations that disagree with the lang attribute
		if (summary.Lang is not null)
		{
			sentences.AddRange(declarations
				.Where(declaration => declaration.Source != "lang" && declaration.Language != summary.Lang)
				.Select(declaration => $"{declaration.Source} is {declaration.Code} while lang is {lang}"));
		}

		// Below 200 letters the writing-script share is too noisy to call a mismatch.
		if (text.Letters >= IssuesListCatalog.LanguageMinimumLetters)
		{
			// script detection needs enough text to be reliable
			foreach (var declaration in declarations.DistinctBy(declaration => declaration.Language))
			{
				var mismatch = ScriptMismatch(declaration.Language, text);

				if (mismatch is not null)
					sentences.Add($"{declaration.Source} {declaration.Code} {mismatch}");
			}
		}

		sink.AddExamples(IssuesListCatalog.LangContentMismatch, page, sentences,
			count => Plural(count, "language mismatch", "language mismatches"));
	}

	/// <summary>The declared language's writing systems against the text, or null when the
	/// language has no known scripts or the text uses them.</summary>
	private static string? ScriptMismatch(string language, TextProfile text)
	{
		if (!IssuesListVocabulary.LanguageScripts.TryGetValue(language, out var scripts))
			return null;

		// The declared scripts must make up at least 10% of the letters. For example, with 1,000
		// letters and 80 in the expected script the check fails and the dominant script is named.
		if (scripts.Sum(script => text.ScriptLetters[(int)script]) >= text.Letters * IssuesListCatalog.DeclaredScriptMinimumShare)
			return null;

		// The dominant script is the index of the largest count; ties go to the lowest index.
		var dominant = Array.IndexOf(text.ScriptLetters, text.ScriptLetters.Max());
		return $"calls for {string.Join("/", scripts)} script, but the text is {Percent((double)text.ScriptLetters[dominant] / text.Letters)} {(WritingScript)dominant}";
	}

	private static string Percent(double share) => $"{Math.Round(share * 100):0}%";

	// ---------------------------------------------------------------------
	// Accessibility facts: landmarks, controls, media, ARIA, viewport.
	// ---------------------------------------------------------------------

	/// <summary>Controls without an accessible name, landmarks, ARIA, and zoom restrictions.</summary>
	private static void CheckAccessibilityFacts(ResourceInfo page, PageFacts facts, IssueSink sink)
	{
		sink.AddExamples(IssuesListCatalog.ImageInputNameMissing, page, Unnamed(facts.ImageInputs),
			count => Plural(count, "image button") + " without a name");

		// unnamed SVG images are counted rather than listed
		var unnamedSvgs = Unnamed(facts.SvgImages).Count;

		if (unnamedSvgs > 0)
		{
			sink.Add(IssuesListCatalog.SvgNameMissing, page, unnamedSvgs,
				Sentences(Plural(unnamedSvgs, "SVG image") + " with role=img " + (unnamedSvgs == 1 ? "has" : "have") + " no accessible name"));
		}

		sink.AddExamples(IssuesListCatalog.LabelMissing, page, Unnamed(facts.Controls),
			count => Plural(count, "form control") + " without a label");

		sink.AddExamples(IssuesListCatalog.ButtonNameMissing, page, Unnamed(facts.Buttons),
			count => Plural(count, "button") + " without a name");

		sink.AddExamples(IssuesListCatalog.IframeTitleMissing, page, Unnamed(facts.Iframes),
			count => Plural(count, "frame") + " without a title");

		// visible links without an accessible name
		var unnamedAnchors = facts.Anchors
			.Where(anchor => !anchor.Hidden && anchor.Name.Length == 0 && (!anchor.IsLink || anchor.Href != null))
			.Select(anchor => string.IsNullOrEmpty(anchor.Href) ? "an element with role=link" : anchor.Href)
			.ToList();

		sink.AddExamples(IssuesListCatalog.LinkNameMissing, page, unnamedAnchors,
			count => Plural(count, "link") + " without a name");

		// visible headings with no text
		var emptyHeadings = facts.Headings
			.Where(heading => !heading.Hidden && heading.Name.Length == 0)
			.Select(heading => $"H{heading.Level}")
			.ToList();

		sink.AddExamples(IssuesListCatalog.HeadingEmpty, page, emptyHeadings,
			count => Plural(count, "empty heading"));

		CheckAriaFacts(page, facts, sink);

		// focusable elements inside aria-hidden content
		sink.AddExamples(IssuesListCatalog.AriaHiddenFocusable, page, facts.HiddenFocusables,
			count => Plural(count, "focusable element") + " inside aria-hidden");

		// interactive elements nested in other interactive elements
		sink.AddExamples(IssuesListCatalog.NestedInteractive, page, facts.NestedInteractives,
			count => Plural(count, "interactive element") + " nested in another");

		// one main landmark per page
		if (facts.MainCount == 0)
		{
			sink.Add(IssuesListCatalog.MainMissing, page, 1, Sentences("The page has no main element or role=main"));
		}
		else if (facts.MainCount > 1)
		{
			sink.Add(IssuesListCatalog.MainMultiple, page, facts.MainCount,
				Sentences($"The page has {facts.MainCount:N0} main landmarks"));
		}

		// zoom locks: meta viewport values that restrict page zoom
		var restricted = facts.Viewports
			.Where(RestrictsZoom)
			.Select(viewport => Quoted(viewport, 80))
			.ToList();

		sink.AddExamples(IssuesListCatalog.ZoomDisabled, page, restricted,
			count => Plural(count, "zoom-restricting viewport"));
	}

	private static List<string> Unnamed(List<NamedFact> elements) =>
		elements.Where(element => !element.Named && !element.Exempt).Select(element => element.Label).ToList();

	private static void CheckAriaFacts(ResourceInfo page, PageFacts facts, IssueSink sink)
	{
		// roles and ARIA attributes against the vocabulary
		var invalidRoles = new List<string>();
		var invalidAttributes = new List<string>();
		var invalidValues = new List<string>();
		var missingRequired = new List<string>();

		foreach (var element in facts.AriaElements)
		{
			// the first known token of a role list wins
			string? resolvedRole = null;

			if (element.Role is { Length: > 0 })
			{
				// The first role token found in the vocabulary is the one used for required
				// attributes; a list with no known token is reported whole.
				resolvedRole = element.Role.Split(' ', StringSplitOptions.RemoveEmptyEntries)
					.FirstOrDefault(IssuesListVocabulary.AriaRoles.Contains);

				if (resolvedRole is null)
					invalidRoles.Add($"{element.Tag} role=\"{element.Role}\"");
			}

			// attributes and values against their declared types
			foreach (var (name, value) in element.Attributes)
			{
				if (!IssuesListVocabulary.AriaAttributes.TryGetValue(name, out var vocabulary))
					invalidAttributes.Add($"{element.Tag} {name}");
				else if (!IssuesListVocabulary.IsValidAriaValue(vocabulary, value))
					invalidValues.Add($"{name}=\"{value}\"");
			}

			// required states, unless the native element already carries the state
			if (resolvedRole != null && IssuesListVocabulary.AriaRequiredAttributes.TryGetValue(resolvedRole, out var required))
			{
				foreach (var requiredAttribute in required)
				{
					// The native state is tested per missing attribute, but it depends only on the
					// element and role.
					if (!element.Attributes.Any(attribute => attribute.Key == requiredAttribute) &&
						!HasNativeState(element, resolvedRole))
					{
						missingRequired.Add($"role={resolvedRole} without {requiredAttribute}");
					}
				}
			}
		}

		sink.AddExamples(IssuesListCatalog.AriaInvalidRole, page, invalidRoles,
			count => Plural(count, "unknown ARIA role"));

		sink.AddExamples(IssuesListCatalog.AriaInvalidAttribute, page, invalidAttributes,
			count => Plural(count, "unknown ARIA attribute"));

		sink.AddExamples(IssuesListCatalog.AriaInvalidValue, page, invalidValues,
			count => Plural(count, "invalid ARIA value"));

		sink.AddExamples(IssuesListCatalog.AriaRequiredMissing, page, missingRequired,
			count => Plural(count, "role") + " missing a required state");

		// references: dangling targets, and repeated ids other markup points at
		var referenced = new HashSet<string>(StringComparer.Ordinal);
		var broken = new List<string>();

		foreach (var reference in facts.IdReferences)
		{
			referenced.Add(reference.Value);

			// Only labelledby and describedby targets must exist; other references only feed the
			// duplicate-id check.
			if ((reference.Key == "aria-labelledby" || reference.Key == "aria-describedby") &&
				!facts.Ids.ContainsKey(reference.Value))
			{
				broken.Add($"{reference.Key}=\"{reference.Value}\"");
			}
		}

		sink.AddExamples(IssuesListCatalog.AriaReferenceBroken, page, broken,
			count => Plural(count, "reference") + " to a missing id");

		// ids that appear more than once and are referenced elsewhere in the markup
		var duplicates = facts.Ids
			.Where(entry => entry.Value > 1 && referenced.Contains(entry.Key))
			.Select(entry => $"#{entry.Key} appears {entry.Value:N0} times")
			.ToList();

		sink.AddExamples(IssuesListCatalog.DuplicateId, page, duplicates,
			count => Plural(count, "repeated id") + " that other markup points to");
	}

	/// <summary>
	/// True when the native element's own state stands in for the missing attribute: a checkbox
	/// or radio input for checked states, and the heading rank of h1–h9 for <c>aria-level</c>.
	/// </summary>
	private static bool HasNativeState(AriaElementFact element, string role) =>
		element.InputType is "checkbox" or "radio" && role is "checkbox" or "radio" or "switch" or "menuitemcheckbox" or "menuitemradio" ||
		role == "heading" && element.Tag.Length == 2 && element.Tag[0] == 'h' && char.IsAsciiDigit(element.Tag[1]);

	/// <summary>
	/// True when a meta viewport declaration restricts page zoom: <c>user-scalable</c> of
	/// 0 or no, or a <c>maximum-scale</c> under 2.0. Delimiters are comma or semicolon.
	/// </summary>
	private static bool RestrictsZoom(string viewport)
	{
		foreach (var declaration in viewport.Split(',', ';'))
		{
			// Splits only on the first "=", so values containing "=" stay whole; declarations
			// without "=" are ignored.
			var parts = declaration.Split('=', 2, StringSplitOptions.TrimEntries);

			if (parts.Length != 2)
				continue;

			if (parts[0].Equals("user-scalable", StringComparison.OrdinalIgnoreCase) &&
				(parts[1].Equals("no", StringComparison.OrdinalIgnoreCase) || parts[1] == "0"))
			{
				return true;
			}

			// Invariant culture so "1.5" parses the same on every system locale; 1.99 restricts
			// zoom, 2 does not.
			if (parts[0].Equals("maximum-scale", StringComparison.OrdinalIgnoreCase) &&
				double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var scale) &&
				scale < IssuesListCatalog.MinimumMaximumScale)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>Values of one response header, matched case-insensitively and trimmed.</summary>
	public static IEnumerable<string> HeaderValues(string headers, string name)
	{
		// Lines are split on "\n" only; any trailing "\r" is removed by the Trim on the value.
		foreach (var line in headers.Split('\n'))
		{
			var colon = line.IndexOf(':');

			if (colon > 0 && line.AsSpan(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
				yield return line[(colon + 1)..].Trim();
		}
	}

	/// <summary>Bare targets of the Link headers' <c>rel</c> relations (RFC 8288).</summary>
	private static IEnumerable<string> LinkHeaderTargets(string headers, string rel)
	{
		foreach (var value in HeaderValues(headers, "Link"))
		{
			foreach (var part in value.Split(','))
			{
				var open = part.IndexOf('<');
				var close = part.IndexOf('>');

				// The rel pattern is matched only after the closing ">", so a "rel=" inside the
				// URL itself is not read. A Link value with a comma inside a URL would split
				// wrongly here.
				if (open >= 0 && close > open && Regex.IsMatch(part[close..], $"rel\\s*=\\s*\"?{rel}\\b", RegexOptions.IgnoreCase))
					yield return part[(open + 1)..close];
			}
		}
	}

	/// <summary>True when any Link header declares hreflang alternates.</summary>
	public static bool HasHreflangHeader(string headers) => LinkHeaderHreflangs(headers).Any();

	/// <summary>
	/// Hreflang pairs from Link response headers, in the shape link elements contribute.
	/// </summary>
	private static IEnumerable<KeyValuePair<string, string>> LinkHeaderHreflangs(string headers)
	{
		foreach (var value in HeaderValues(headers, "Link"))
		{
			foreach (var part in value.Split(','))
			{
				var open = part.IndexOf('<');
				var close = part.IndexOf('>');
				// The language is taken from the first hreflang parameter in each comma-separated
				// part, quoted or not.
				var language = Regex.Match(part, "hreflang\\s*=\\s*\"?([^\";\\s]+)", RegexOptions.IgnoreCase);

				if (open >= 0 && close > open && language.Success)
					yield return KeyValuePair.Create(language.Groups[1].Value, part[(open + 1)..close]);
			}
		}
	}

	/// <summary>
	/// Complain about the resource itself: broken links detailed by how they break, external
	/// breakage, redirects, blocked render resources, and size, speed, and compression budgets.
	/// </summary>
	public static void CheckResource(ResourceInfo resource, SiteIndex site, IssueSink sink)
	{
		// an unreachable robots.txt gets its own site-level finding
		if (site.Robots?.File == resource && site.Robots.Unreachable)
			return;

		var linked = Linked(resource);

		if (resource.IsMalformed)
		{
			sink.Add(IssuesListCatalog.MalformedUrl, resource, resource.Inlinks,
				Sentences("The href \"" + resource.Href + "\" is not a valid URL", linked));

			return;
		}

		if (resource.External)
		{
			if (resource.Inlinks > 0 && IsExternalBreak(resource))
				sink.Add(IssuesListCatalog.ExternalBroken, resource, resource.Inlinks, Sentences(StatusSentence(resource), linked));

			return;
		}

		if (resource.Redirect)
		{
			CheckRedirect(resource, sink, linked);
		}
		else if (resource.IsRequestFailure)
		{
			// only the failures that name a cause get their own issue
			var issue = resource.Status switch
			{
				523 when resource.Name == "[origin unreachable failure]" => IssuesListCatalog.DnsFailure,
				524 => IssuesListCatalog.Timeout,
				_ => IssuesListCatalog.RequestFailed
			};

			sink.Add(issue, resource, resource.Inlinks, Sentences(StatusSentence(resource), linked));
		}
		else if (resource.Status is >= 500 and < 600 && !resource.IsPlaceholder)
		{
			sink.Add(IssuesListCatalog.ServerError, resource, resource.Inlinks, Sentences(StatusSentence(resource), linked));
		}
		else if (resource.Status is 401 or 403)
		{
			// authentication or permission refusals
			sink.Add(IssuesListCatalog.AuthRequired, resource, resource.Inlinks, Sentences(StatusSentence(resource), linked));
		}
		else if (resource.Status is >= 400 and < 500 and not 429)
		{
			// a broken image gets its own issue
			var issue = site.ImageUrls.Contains(resource.Href)
				? IssuesListCatalog.ImageBroken : IssuesListCatalog.NotFound;

			sink.Add(issue, resource, resource.Inlinks, Sentences(StatusSentence(resource), linked));
		}

		// a disallowed resource that pages need to render
		if (resource.IsRobotsBlocked && site.RenderUrls.Contains(resource.Href))
		{
			var blocker = site.Robots?.BlockingRule(resource.Href) ?? "a robots.txt rule";

			sink.Add(IssuesListCatalog.RobotsBlockedResource, resource, resource.Inlinks,
				Sentences("Disallowed by " + blocker, linked));
		}

		// Size, speed and content-type checks apply only to resources that served successfully and
		// did not redirect.
		if (!resource.IsOk || resource.Redirect)
			return;

		// an asset that pages load but the server sends as a text/html page
		if (resource.Collection == ResourceCollection.Asset && resource.Type == ResourceType.Page && site.AssetUrls.Contains(resource.Href))
		{
			sink.Add(IssuesListCatalog.WrongContentType, resource, resource.Inlinks,
				Sentences("Served with a text/html content type, though pages load it as an asset", linked));
		}

		// uncompressed text payloads of at least 1400 bytes; records without headers are left out
		if ((resource.IsHtmlPage || resource.Type is ResourceType.CSS or ResourceType.Script) &&
			resource.Headers.Length > 0 && resource.Size >= IssuesListCatalog.CompressionMinimumBytes &&
			!HeaderValues(resource.Headers, "Content-Encoding").Any())
		{
			sink.Add(IssuesListCatalog.NoCompression, resource, 1,
				Sentences(Kilobytes(resource.Size) + " sent uncompressed, with no Content-Encoding header"));
		}

		if (resource.IsHtmlPage)
		{
			if (resource.Time >= IssuesListCatalog.SlowResponseMilliseconds)
				sink.Add(IssuesListCatalog.SlowResponse, resource, 1,
					Sentences($"Responded in {resource.Time:N0} ms, over the {IssuesListCatalog.SlowResponseMilliseconds:N0} ms budget"));

			if (resource.Size >= IssuesListCatalog.LargeDocumentBytes)
				sink.Add(IssuesListCatalog.LargeDocument, resource, 1,
					Sentences($"The HTML is {Kilobytes(resource.Size)}, over the {Kilobytes(IssuesListCatalog.LargeDocumentBytes)} budget"));
		}
		else if (resource.Type == ResourceType.Image && resource.Size >= IssuesListCatalog.LargeImageBytes)
		{
			sink.Add(IssuesListCatalog.LargeImage, resource, resource.Inlinks,
				Sentences($"The image is {Kilobytes(resource.Size)}, over the {Kilobytes(IssuesListCatalog.LargeImageBytes)} budget", linked));
		}
	}

	/// <summary>One finding for a redirect, distinguishing a loop, a dead end, a chain, and a hop.</summary>
	private static void CheckRedirect(ResourceInfo resource, IssueSink sink, string? linked)
	{
		var hops = resource.Hops.Count;
		var distinct = resource.Hops.Distinct(StringComparer.Ordinal).Count();
		// A loop is a hop list with a repeat or one that ends where it began. A final 3xx status
		// also counts as a loop, since the chain never reached a non-redirect response.
		var looped = distinct < hops || resource.Hops.Contains(resource.Url);
		// Never less than 1, so a redirect with an empty hop list still reads "once".
		var times = Times(Math.Max(hops, 1));

		if (looped || resource.Status is >= 300 and < 400)
		{
			sink.Add(IssuesListCatalog.RedirectLoop, resource, resource.Inlinks,
				Sentences($"Redirects {times} through {resource.Url} and never resolves", linked));

			return;
		}

		if (resource.IsError)
		{
			sink.Add(IssuesListCatalog.RedirectBroken, resource, resource.Inlinks,
				Sentences($"Redirects {times} to {resource.Url} and then {Outcome(resource)}", linked));
		}
		else if (hops >= IssuesListCatalog.RedirectChainMinimum)
		{
			sink.Add(IssuesListCatalog.RedirectChain, resource, resource.Inlinks,
				Sentences($"Reaches {resource.Url} only after {hops:N0} redirects", linked));
		}
		else if (resource.Inlinks > 0)
		{
			// a linked URL that redirects once instead of serving the page
			sink.Add(IssuesListCatalog.InternalRedirect, resource, resource.Inlinks,
				Sentences("Redirects to " + resource.Url + " instead of serving the page", linked));
		}
	}

	/// <summary>
	/// The external breakage worth reporting: request failures, 400, 404–428, 431–451, and
	/// server errors that are not failure placeholders.
	/// </summary>
	private static bool IsExternalBreak(ResourceInfo resource)
	{
		// 400 and request failures always count as breakage; 429 and 430 are left out, as are
		// 401–403, which are treated as access refusals.
		if (resource.IsRequestFailure || resource.Status == 400)
			return true;

		// 429 is a server's "too many requests right now", not a link that broke
		return resource.Status is >= 404 and < 429 or >= 431 and <= 451 ||
			resource.Status is >= 500 and < 600 && !resource.IsPlaceholder;
	}

	/// <summary>The reason a failure placeholder records, named as a site owner would read it.</summary>
	private static string StatusSentence(ResourceInfo resource) =>
		resource.IsPlaceholder
			? IssuesListCatalog.RequestFailures.TryGetValue(resource.Name, out var failure)
				? failure.Sentence
				: "The crawler recorded it as " + resource.Name
			: $"HTTP status is {resource.Status}";

	/// <summary>What an endpoint did after the redirects, named as a site owner would read it.</summary>
	private static string Outcome(ResourceInfo resource) =>
		resource.IsPlaceholder
			? IssuesListCatalog.RequestFailures.TryGetValue(resource.Name, out var failure)
				? failure.Phrase
				: "was recorded as " + resource.Name
			: $"returns HTTP {resource.Status}";

	/// <summary>The URL's known referrers, or null when there are none.</summary>
	private static string? Linked(ResourceInfo resource) => resource.Inlinks switch
	{
		0 => null,
		_ when resource.FirstReferrer is null => null,
		1 => "Linked from " + resource.FirstReferrer,
		_ => $"Linked from {resource.Inlinks:N0} pages, including {resource.FirstReferrer}"
	};

	/// <summary>Bytes as kilobytes.</summary>
	private static string Kilobytes(uint bytes) => $"{bytes / 1000d:N0} KB";

	/// <summary>
	/// Adds "s" for the plural; irregular plurals use the three-argument form.
	/// </summary>
	private static string Plural(int count, string noun) => Plural(count, noun, noun + "s");

	private static string Plural(int count, string singular, string plural) =>
		count == 1 ? "1 " + singular : $"{count:N0} {plural}";

	/// <summary>Complain about what spans the whole crawled document set.</summary>
	public static void CheckSite(SiteIndex site, IssueSink sink)
	{
		var pages = site.Resources.Where(resource => resource.Page is not null).ToList();

		// per-resource checks can only speak for themselves; these need the whole site
		CheckRobots(site, sink);
		CheckDuplicates(pages, sink);
		CheckCanonicalTargets(pages, site, sink);
		CheckHreflangTargets(pages, site, sink);
		CheckFragments(pages, site, sink);
		CheckScriptWeight(pages, site, sink);
		CheckAuxiliary(site, sink);

		// each fetched sitemap body against the crawl
		foreach (var sitemap in site.Sitemaps)
			CheckSitemap(sitemap.Key, sitemap.Value, site, sink);
	}

	/// <summary>A document with no canonical of its own, or one pointing back at itself.</summary>
	private static bool IsSelfCanonical(ResourceInfo page) =>
		page.Page!.Canonical is null || page.Page.Canonical == page.Href || page.Page.Canonical == page.Url;

	/// <summary>
	/// Group pages that share a title, a description, or identical content; one finding per
	/// page, naming another page of its group.
	/// </summary>
	private static void CheckDuplicates(List<ResourceInfo> pages, IssueSink sink)
	{
		// only indexable, self-canonical pages compete as duplicates
		var candidates = pages.Where(page => !page.Page!.Noindex && IsSelfCanonical(page)).ToList();

		ReportGroups(candidates, page => page.Page!.Title, IssuesListCatalog.TitleDuplicate, "title", sink);

		ReportGroups(candidates, page => page.Page!.Description ?? string.Empty,
			IssuesListCatalog.DescriptionDuplicate, "description", sink);

		// identical content hashes; a zero hash means no hash, and the hash never reaches the detail
		ReportGroups(candidates,
			page => page.Page!.ContentHash == 0 ? string.Empty : page.Page.ContentHash.ToString(CultureInfo.InvariantCulture),
			IssuesListCatalog.DuplicateContent, shown: null, sink);
	}

	/// <summary>One finding per page in each non-empty same-valued group, listing the others by URL.</summary>
	private static void ReportGroups(List<ResourceInfo> candidates, Func<ResourceInfo, string> key,
		IssueDefinition issue, string? shown, IssueSink sink)
	{
		// skip the grouping when nobody wants the issue
		if (!sink.Wants(issue))
			return;

		// Grouping ignores case, so "Home" and "HOME" count as the same title. The key shown is
		// whichever spelling the group was keyed on.
		foreach (var group in candidates.GroupBy(key, StringComparer.OrdinalIgnoreCase))
		{
			// a group without a value is shared absence, not duplication
			if (group.Key.Length == 0)
				continue;

			var members = group.ToList();

			if (members.Count < 2)
				continue;

			foreach (var page in members)
			{
				// Each member names the first other member; the first member names the second, so
				// nobody is listed as its own duplicate.
				var other = ReferenceEquals(members[0], page) ? members[1] : members[0];
				var lead = shown is null ? "Same text and media" : "Same " + shown + " " + Quoted(group.Key, 60);

				var rest = members.Count == 2 ? other.Url :
					other.Url + " and " + Plural(members.Count - 2, "other page");

				// The member count is passed as each finding's weight, so every page in a group of
				// five carries 5.
				sink.Add(issue, page, members.Count, Sentences(lead + " as " + rest));
			}
		}
	}

	/// <summary>
	/// Canonicals that cannot do their job: pointing at a page that is broken, blocked, or
	/// noindex, at a redirecting address, or canonicalized onward in turn.
	/// </summary>
	private static void CheckCanonicalTargets(List<ResourceInfo> pages, SiteIndex site, IssueSink sink)
	{
		foreach (var page in pages)
		{
			if (IsSelfCanonical(page))
				continue;

			var target = site.Find(page.Page!.Canonical);

			if (target is null)
				continue;

			// Noindex or blocked takes priority over an error status in the cause wording.
			if (target.IsError || target.IsRobotsBlocked || target.IsNoindexPlaceholder || target.Page?.Noindex == true)
			{
				var cause = target.IsRobotsBlocked ? "is disallowed by robots.txt"
					: target.IsNoindexPlaceholder || target.Page?.Noindex == true ? "is marked noindex"
					: Outcome(target);

				sink.Add(IssuesListCatalog.CanonicalNonIndexable, page, 1,
					Sentences("The canonical URL " + page.Page.Canonical + " " + cause));
			}
			else if (target.Redirect)
			{
				sink.Add(IssuesListCatalog.CanonicalRedirect, page, 1,
					Sentences("The canonical URL " + page.Page.Canonical + " redirects to " + target.Url));
			}
			else
			{
				// follow the chain of canonicals, up to ten URLs
				List<string> chain = [page.Href, page.Page.Canonical];
				var loop = false;
				var current = target;

				// Stops at a self-canonical page, an uncrawled URL, or after ten URLs in the
				// chain. A repeat, or a return to the starting page's final URL, marks a loop.
				while (current.Page is not null && !IsSelfCanonical(current) && chain.Count < 10)
				{
					var next = current.Page.Canonical!;

					if (chain.Contains(next) || next == page.Url)
					{
						loop = true;
						chain.Add(next);
						break;
					}

					chain.Add(next);
					current = site.Find(next);

					if (current is null)
						break;
				}

				// The chain starts with the page and its canonical, so more than two entries means
				// at least one further hop. The count passed is the number of canonical URLs after
				// the page itself.
				if (chain.Count > 2)
				{
					var issue = loop ? IssuesListCatalog.CanonicalCycle : IssuesListCatalog.CanonicalChain;
					// The page's own href is left out of the shown path, which starts at its
					// declared canonical.
					var path = string.Join(" → ", chain.Skip(1));

					sink.Add(issue, page, chain.Count - 1,
						Sentences(loop ? "Canonicals loop back on themselves: " + path
							: "Canonicals chain through " + Plural(chain.Count - 1, "URL") + ": " + path));
				}
			}
		}
	}

	/// <summary>
	/// The hreflang cluster checks that need the whole site: alternates that are broken,
	/// blocked, noindex, or redirecting, alternates without a return link or with a canonical
	/// elsewhere, and alternates in another language that share most of the text.
	/// </summary>
	private static void CheckHreflangTargets(List<ResourceInfo> pages, SiteIndex site, IssueSink sink)
	{
		foreach (var page in pages)
		{
			if (page.Page!.Hreflangs.Count == 0)
				continue;

			List<string> errors = [];
			List<string> noindex = [];
			List<string> redirects = [];
			List<string> noReturn = [];
			List<string> conflicts = [];
			List<string> partials = [];

			// the document's own language, from its self-referencing hreflang or its lang attribute
			var ownLanguage = ClusterLanguage(page);

			foreach (var alternate in page.Page.Hreflangs)
			{
				// The page's own self-reference is skipped; alternates that were not crawled are
				// skipped too, since nothing can be said of them.
				if (alternate.Value == page.Href || alternate.Value == page.Url)
					continue;

				var target = site.Find(alternate.Value);

				if (target is null)
					continue;

				var pair = alternate.Key + " " + alternate.Value;

				// an alternate that can never be indexed
				if (target.IsRobotsBlocked || target.IsNoindexPlaceholder || target.Page?.Noindex == true)
				{
					noindex.Add(pair + " " + (target.IsRobotsBlocked ? "is disallowed by robots.txt" : "is marked noindex"));
					continue;
				}

				if (target.IsError)
				{
					errors.Add(pair + " " + Outcome(target));
					continue;
				}

				if (target.Redirect)
				{
					redirects.Add(pair + " redirects to " + target.Url);
					continue;
				}

				if (target.Page is not null)
				{
					// every alternate must link back
					if (!target.Page.Hreflangs.Any(back => back.Value == page.Href || back.Value == page.Url))
						noReturn.Add(pair);

					// an alternate must be its own canonical
					if (!IsSelfCanonical(target))
						conflicts.Add(pair + " canonicals to " + target.Page.Canonical);

					// an alternate in another language whose text largely overlaps this one
					if (ownLanguage is not null && page.Page.TextSketch is { } own &&
						target.Page.TextSketch is { } theirs && LanguageTag.TryParse(alternate.Key, out var theirTag, out _) &&
						!theirTag.IsPrivateUse && IssuesListVocabulary.PrimaryLanguage(theirTag) != ownLanguage)
					{
						var overlap = TextProfile.Overlap(own, theirs);

						// 0.4 means 40%; for example, an overlap of 0.437 is shown as "44%
						// overlap".
						if (overlap >= IssuesListCatalog.UntranslatedMinimumOverlap)
							partials.Add(pair + " at " + Percent(overlap) + " overlap");
					}
				}
			}

			sink.AddExamples(IssuesListCatalog.HreflangTargetError, page, errors,
				count => Plural(count, "unavailable alternate"));

			sink.AddExamples(IssuesListCatalog.HreflangTargetNoindex, page, noindex,
				count => Plural(count, "alternate") + " that can't be indexed");

			sink.AddExamples(IssuesListCatalog.HreflangTargetRedirect, page, redirects,
				count => Plural(count, "redirecting alternate"));

			sink.AddExamples(IssuesListCatalog.HreflangNoReturn, page, noReturn,
				count => Plural(count, "alternate") + " without a return link");

			sink.AddExamples(IssuesListCatalog.HreflangCanonicalConflict, page, conflicts,
				count => Plural(count, "alternate") + " with a canonical elsewhere");

			sink.AddExamples(IssuesListCatalog.LangPartialTranslation, page, partials,
				count => $"Shares most of its text with {Plural(count, "version")} in another language");
		}
	}

	/// <summary>
	/// A document's own declared language: the hreflang that points at itself first, then its
	/// lang attribute.
	/// </summary>
	private static string? ClusterLanguage(ResourceInfo page)
	{
		foreach (var alternate in page.Page!.Hreflangs)
		{
			if (alternate.Value == page.Href || alternate.Value == page.Url)
			{
				if (LanguageTag.TryParse(alternate.Key, out var tag, out _) && !tag.IsPrivateUse)
					return IssuesListVocabulary.PrimaryLanguage(tag);
			}
		}

		return page.Page!.Lang;
	}

	/// <summary>
	/// Fragment links whose target document has no matching anchor, reported on the page that
	/// carries them.
	/// </summary>
	private static void CheckFragments(List<ResourceInfo> pages, SiteIndex site, IssueSink sink)
	{
		// skip the lookups when nobody wants the issue
		if (!sink.Wants(IssuesListCatalog.FragmentMissing))
			return;

		foreach (var page in pages)
		{
			// only targets that were crawled as documents can be checked
			var missing = new List<string>();

			foreach (var link in page.Page!.FragmentLinks)
			{
				// Same-page fragment links are resolved against this document's own anchors
				// without a lookup. Links to uncrawled targets are skipped rather than reported.
				var self = link.Key == page.Href || link.Key == page.Url;
				var target = self ? page.Page : site.Find(link.Key)?.Page;

				if (target is not null && !target.Targets.Contains(link.Value))
					missing.Add(self ? $"#{link.Value}" : $"{link.Key}#{link.Value}");
			}

			// A fragment linked several times is listed once.
			sink.AddExamples(IssuesListCatalog.FragmentMissing, page, [.. missing.Distinct(StringComparer.Ordinal)],
				count => Plural(count, "link") + " to a missing anchor");
		}
	}

	/// <summary>
	/// Pages whose loaded scripts add up to more than the JavaScript budget.
	/// </summary>
	private static void CheckScriptWeight(List<ResourceInfo> pages, SiteIndex site, IssueSink sink)
	{
		if (!sink.Wants(IssuesListCatalog.LargeJavaScript))
			return;

		foreach (var page in pages)
		{
			long bytes = 0;
			var loaded = 0;

			// each script counts once per page
			foreach (var script in page.Page!.Scripts.Distinct(StringComparer.Ordinal))
			{
				var subresource = site.Find(script);

				// only scripts that loaded count
				if (subresource is not null && subresource.IsOk)
				{
					// Transferred bytes are preferred when known; otherwise the decoded size
					// stands in.
					bytes += subresource.Transferred > 0 ? subresource.Transferred : subresource.Size;
					loaded++;
				}
			}

			// 1,000,000 bytes in total. For example, scripts of 600,000 and 450,000 transferred
			// bytes give 1,050,000 and report "1,050 KB across 2 scripts".
			if (bytes >= IssuesListCatalog.LargeJavaScriptBytes)
			{
				sink.Add(IssuesListCatalog.LargeJavaScript, page, loaded,
					Sentences($"Loads {Kilobytes((uint)Math.Min(bytes, uint.MaxValue))} of JavaScript " +
						$"across {Plural(loaded, "script")}, over the {Kilobytes(IssuesListCatalog.LargeJavaScriptBytes)} budget"));
			}
		}
	}

	/// <summary>
	/// The robots.txt file: unreachable, lines crawlers can't use, noindex lines search engines
	/// ignore, search crawlers disallowed from the whole site, and noindex pages robots.txt keeps
	/// crawlers from fetching.
	/// </summary>
	private static void CheckRobots(SiteIndex site, IssueSink sink)
	{
		var robots = site.Robots;

		if (robots is null)
			return;

		var file = robots.File;

		if (robots.Unreachable)
		{
			sink.Add(IssuesListCatalog.RobotsUnreachable, file, 1,
				Sentences(StatusSentence(file), "Crawlers treat the whole site as disallowed until it loads"));

			return;
		}

		var rules = robots.Rules;

		if (rules is null)
			return;

		sink.AddExamples(IssuesListCatalog.RobotsParseError, file,
			[.. rules.Problems.Select(problem => $"line {problem.Line} " + Quoted(problem.Text) + " " + problem.Reason)],
			count => Plural(count, "line") + " crawlers can't use as written");

		sink.AddExamples(IssuesListCatalog.RobotsNoindexInFile, file,
			[.. rules.PageDirectives.Select(directive => $"line {directive.Line} " + Quoted(directive.Text))],
			count => Plural(count, "noindex or nofollow line") + " search engines ignore here");

		// search crawlers that robots.txt names, plus the wildcard group
		var searchAgents = IssuesListCatalog.RobotsSearchAgents
			.Where(searchAgent => searchAgent.Value == "*" || rules.Names(searchAgent.Value))
			.ToList();

		List<string> overbroad = [];

		foreach (var (name, label) in searchAgents)
		{
			var group = rules.RulesFor(name).ToList();
			var everything = group.FirstOrDefault(rule => !rule.Allow && rule.MatchesEverything);

			// a disallow of everything, unless an allow of everything at least as long overrides it
			if (everything is not null && !group.Any(rule => rule.Allow && rule.MatchesEverything && rule.Pattern.Length >= everything.Pattern.Length))
				overbroad.Add($"{label} at line {everything.Line} " + Quoted(everything.Text));
		}

		sink.AddExamples(IssuesListCatalog.RobotsOverbroadBlock, file, overbroad,
			count => "The whole site is disallowed in " + Plural(count, "group"));

		// noindex pages that robots.txt keeps crawlers from fetching, so the noindex is never seen
		if (!sink.Wants(IssuesListCatalog.RobotsNoindexConflict))
			return;

		foreach (var resource in site.Resources)
		{
			// Only internal resources known to be noindex, from the page itself or a placeholder,
			// are checked against the rules.
			if ((resource.Page?.Noindex != true && !resource.IsNoindexPlaceholder) || resource.External)
				continue;

			List<string> blocked = [];

			foreach (var (name, label) in searchAgents)
			{
				var rule = robots.Disallowing(name, resource.Url);

				if (rule is not null)
					blocked.Add($"{label} at line {rule.Line} " + Quoted(rule.Text));
			}

			sink.AddExamples(IssuesListCatalog.RobotsNoindexConflict, resource, blocked,
				count => "Marked noindex, but robots.txt keeps search engines from seeing it");
		}
	}

	/// <summary>
	/// A W3C date or datetime (<c>2009</c>, <c>2009-03</c>, <c>2009-03-13</c>,
	/// <c>2008-01-10T06:06:06.24Z</c>); <see cref="IsValidLastmod"/> also parses the value.
	/// </summary>
	[GeneratedRegex(@"^\d{4}(-\d{2}(-\d{2}(T\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+-]\d{2}:\d{2}))?)?)?$")]
	private static partial Regex W3cDatetimeRegex();

	/// <summary>
	/// Cross-check one sitemap target against the finished crawl: <paramref name="listed"/>
	/// names the sitemap that lists it.
	/// </summary>
	private static void CheckSitemapTarget(ResourceInfo target, string listed, SiteIndex site, IssueSink sink)
	{
		// The branches are exclusive and ordered: a blocked target is reported only as blocked
		// even when it is also noindex or broken. The orphan check below is independent and can
		// add a second finding.
		if (target.IsRobotsBlocked)
		{
			var blocker = site.Robots?.BlockingRule(target.Href) ?? "a robots.txt rule";

			site.AddOnce(sink, IssuesListCatalog.SitemapBlocked, target,
				Sentences(listed + " but disallowed by " + blocker));
		}
		else if (target.IsNoindexPlaceholder || target.Page?.Noindex == true)
		{
			site.AddOnce(sink, IssuesListCatalog.SitemapNoindex, target, Sentences(listed + " but marked noindex"));
		}
		else if (target.Redirect)
		{
			site.AddOnce(sink, IssuesListCatalog.SitemapRedirect, target, Sentences(listed + " but redirects to " + target.Url));
		}
		else if (target.IsError)
		{
			site.AddOnce(sink, IssuesListCatalog.SitemapError, target, Sentences(listed + " but " + Outcome(target)));
		}
		else if (target.Page is not null && !IsSelfCanonical(target))
		{
			site.AddOnce(sink, IssuesListCatalog.SitemapNoncanonical, target,
				Sentences(listed + " but canonicals to " + target.Page.Canonical));
		}

		// a listed page that no crawled page links to, other than the start URL
		if (target.IsHtmlPage && target.IsOk && !target.External && target.Inlinks == 0 && target.Href != site.SeedUrl)
		{
			site.AddOnce(sink, IssuesListCatalog.Orphan, target, Sentences(listed + " but no crawled page links to it"));
		}
	}

	/// <summary>
	/// One sitemap body's findings: size limits, off-host or invalid URLs, invalid or future
	/// lastmod, and listed pages that are broken, blocked, noindex, redirecting, non-canonical,
	/// or not linked from any crawled page.
	/// </summary>
	private static void CheckSitemap(ResourceInfo sitemap, string xml, SiteIndex site, IssueSink sink)
	{
		var entries = ReadSitemapEntries(xml, out var isIndex);
		var limit = IssuesListCatalog.SitemapMaximumLocs;

		// Either bound trips the finding: more than 50,000 entries, or a body over 52,428,800
		// bytes (50 × 1024 × 1024).
		if (entries.Count > limit || sitemap.Size > IssuesListCatalog.SitemapMaximumBytes)
		{
			sink.Add(IssuesListCatalog.SitemapOverLimit, sitemap, entries.Count,
				Sentences($"The sitemap has {entries.Count:N0} entries in {Kilobytes(sitemap.Size)}, " +
					$"past the limit of {limit:N0} entries or 50 MB"));
		}

		var siteHost = new Uri(sitemap.Url).Host;
		var listedIn = "Listed in " + sitemap.Url;
		List<string> invalid = [];
		List<string> stamps = [];

		foreach (var entry in entries)
		{
			// listed URLs must be absolute http(s) URLs on the sitemap's own host
			var siteUrl = Uri.TryCreate(entry.Loc, UriKind.Absolute, out var uri) &&
				uri.Scheme is "http" or "https" && uri.Host.Equals(siteHost, StringComparison.OrdinalIgnoreCase);

			if (!siteUrl)
			{
				invalid.Add(entry.Loc);
				continue;
			}

			// Entries that fail the host check are reported as invalid only and never have their
			// lastmod checked.
			if (entry.Lastmod is not null && !IsValidLastmod(entry.Lastmod, site.Now))
				stamps.Add(entry.Loc + " has lastmod " + Quoted(entry.Lastmod));

			// entries of a sitemap index are sitemaps, not pages
			if (!isIndex)
			{
				// a fragment never names another document, so its findings land on the page
				var target = site.Find(WithoutFragment(uri!));

				if (target is not null)
					CheckSitemapTarget(target, listedIn, site, sink);
			}
		}

		sink.AddExamples(IssuesListCatalog.SitemapInvalidLoc, sitemap, invalid,
			count => Plural(count, "loc") + " outside this sitemap's host or not absolute");

		sink.AddExamples(IssuesListCatalog.SitemapLastmod, sitemap, stamps,
			count => Plural(count, "invalid or future lastmod"));
	}

	/// <summary>
	/// A W3C date or datetime that parses and lies no further in the future than one day.
	/// </summary>
	private static bool IsValidLastmod(string lastmod, DateTimeOffset now) =>
		W3cDatetimeRegex().IsMatch(lastmod) &&
		DateTimeOffset.TryParse(lastmod, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
			out var timestamp) &&
		timestamp <= now.AddDays(1);

	/// <summary>A listed URL and its declared lastmod.</summary>
	private readonly record struct SitemapEntry(string Loc, string? Lastmod);

	/// <summary>
	/// The listed <c>loc</c> and <c>lastmod</c> of a sitemap or sitemap index.
	/// </summary>
	private static List<SitemapEntry> ReadSitemapEntries(string xml, out bool isIndex)
	{
		List<SitemapEntry> entries = [];
		isIndex = false;

		// sitemap files are untrusted input: no DTD processing at all
		var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreComments = true, IgnoreWhitespace = true };

		// A malformed body stops reading at the error; entries already added stay in the list and
		// isIndex keeps whatever the root set.
		try
		{
			using var reader = XmlReader.Create(new StringReader(xml), settings);

			if (reader.MoveToContent() != XmlNodeType.Element)
				return entries;

			// The root name alone decides whether entries are sitemaps or pages; the namespace of
			// the root is then required on every entry and child.
			isIndex = reader.LocalName == "sitemapindex";

			var ns = reader.NamespaceURI;
			var entry = isIndex ? "sitemap" : "url";

			// An empty sitemap, or one whose entries are in another namespace, yields no entries
			// rather than an error.
			if (!reader.ReadToDescendant(entry, ns))
				return entries;

			// one entry element per iteration
			do
			{
				using var sub = reader.ReadSubtree();
				string? loc = null, lastmod = null;

				// Moves the subtree reader onto the entry element; without this first Read the
				// loop would start at the entry and count its depth wrongly.
				sub.Read();

				// The subtree reader first stands on the entry element itself at depth 0, so only
				// its direct children (depth 1) in the sitemap namespace are read; nested elements
				// such as image or hreflang extensions are never taken for loc or lastmod. Reading
				// an element's content already moves past it, so only other nodes step on.
				while (!sub.EOF)
				{
					if (sub.NodeType == XmlNodeType.Element && sub.Depth == 1 && sub.NamespaceURI == ns)
					{
						switch (sub.LocalName)
						{
							case "loc":
								loc = sub.ReadElementContentAsString().Trim();
								continue;

							case "lastmod":
								lastmod = sub.ReadElementContentAsString().Trim();
								continue;
						}
					}

					sub.Read();
				}

				if (loc is not null)
					entries.Add(new(loc, lastmod));
			} while (reader.ReadToNextSibling(entry, ns));
		}
		catch (XmlException)
		{
			// a malformed body: the entries read before the error still count
		}

		return entries;
	}
}
