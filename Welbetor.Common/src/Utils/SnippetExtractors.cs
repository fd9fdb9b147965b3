#nullable enable
using System.Text;
using System.Text.RegularExpressions;

namespace Welbetor.Utils;


// *** SNIPPET CONTENT EXTRACTOR ***


/// <summary>
/// Extracts searchable text content from a crawled document content.
/// </summary>
public class SnippetContentExtractor
{
    /// <summary>
    /// Preferred search term order for extracting snippets from a document.
    /// </summary>
    public static readonly string[] PriorityOrder = { "document_text", "headers", "document_attributes", "document_comments", "document_markup" };

    public string Url { get; }
    public string Headers { get; }
    public string Title { get; private set; } = "";
    public string DocumentText { get; private set; } = "";
    public string DocumentMarkup { get; private set; } = "";
    public string DocumentAttributes { get; private set; } = "";
    public string DocumentComments { get; private set; } = "";
    private readonly string content;

    private const int MaxContentBytes = 2097152;


    /// <summary>
    /// The hyphen branch only splits on hyphens with no word character on either side, so
    /// hyphenated words stay whole.
    /// </summary>
    static readonly Regex ReSplit = new(@"[\s_]+|(?<!\w)-(?!\w)", RegexOptions.Compiled);
    static readonly Regex ReWhitespace = new(@"\s+", RegexOptions.Compiled);
    static readonly Regex ReSpaceBeforeClosing = new(@" +([,.;:!?)\]}])", RegexOptions.Compiled);
    static readonly Regex ReSpaceAfterOpening = new(@"([(\[{]) +", RegexOptions.Compiled);


    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="url"></param>
    /// <param name="headers"></param>
    /// <param name="content"></param>
    public SnippetContentExtractor(string url, string headers, string content)
    {
        Url = url ?? "";
        Headers = NormalizeWhitespace(headers ?? "");
        // Oversized content is replaced by an empty string, which makes the constructor return
        // early and leaves every extracted group empty; the limit is compared against the string
        // length in characters.
        this.content = (content?.Length > MaxContentBytes ? "" : content) ?? "";

        // Headers and Url are still set when there is no content, so GetGroup can return them even
        // for an empty page.
        if (String.IsNullOrWhiteSpace(this.content)) return;

        var doc = LoadContent(this.content);
        if (doc is not null)
        {
            Extract(doc);
        }
        else // Fallback
        {
            // Continue with all text included
            DocumentText = NormalizeWhitespace(this.content);
        }
    }


    /// <summary>
    /// Returns a content group string.
    /// </summary>
    /// <param name="groupName"></param>
    /// <returns></returns>
    public string GetGroup(string groupName) =>
        groupName switch
        {
            "url" => Url,
            "title" => Title,
            "document_text" => DocumentText,
            "document_attributes" => DocumentAttributes,
            "document_comments" => DocumentComments,
            "headers" => Headers,
            "document_markup" => DocumentMarkup,

            _ => ""
        };


    /// <summary>
    /// Loads the tolerantly parsed document.
    /// </summary>
    /// <param name="content"></param>
    /// <returns></returns>
    private static HtmlAgilityPack.HtmlDocument? LoadContent(string content)
    {
        if (String.IsNullOrWhiteSpace(content)) return null;

        try
        {
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(content);
            return doc;
        }
        catch
        {
            try
            {
                var fragment = new HtmlAgilityPack.HtmlDocument();
                // The retry wraps the input in a minimal html/body shell; null is returned only
                // when both parse attempts throw.
                fragment.LoadHtml($"<html><body>{content}</body></html>");
                return fragment;
            }
            catch
            {
                return null;
            }
        }
    }


    /// <summary>
    /// Traverses a parsed content document to extract full text, markup and attributes.
    /// </summary>
    /// <param name="doc"></param>
    private void Extract(HtmlAgilityPack.HtmlDocument doc)
    {
        var title = new List<string>();
        var texts = new List<string>();
        var markup = new List<string>();
        var attributes = new List<string>();
        var comments = new List<string>();

        foreach (var node in doc.DocumentNode.DescendantsAndSelf())
        {
            switch (node.NodeType)
            {
                case HtmlAgilityPack.HtmlNodeType.Comment:
                    if (!String.IsNullOrWhiteSpace(node.InnerText))
                    {
                        comments.Add(node.InnerText.Trim());
                    }
                    break;
                case HtmlAgilityPack.HtmlNodeType.Element:
                    if (!String.IsNullOrEmpty(node.Name))
                    {
                        markup.Add(node.Name);
                        switch (node.Name)
                        {
                            case "script":
                            case "style":
                                // This continue moves to the next node, so attributes of script
                                // and style elements are not collected while their tag name still
                                // is.
                                continue; // Skip script/style elements (only including them as markup)
                        }
                    }

                    foreach (var attr in node.Attributes)
                    {
                        markup.Add(attr.Name); // Include the attribute name
                        if (!String.IsNullOrEmpty(attr.Value))
                        {
                            // Attribute values are split on whitespace, underscores and
                            // free-standing hyphens, so "main_nav is-active" yields "main", "nav"
                            // and "is-active".
                            foreach (var word in ReSplit.Split(attr.Value))
                            {
                                if (!String.IsNullOrEmpty(word))
                                {
                                    attributes.Add(word);
                                }
                            }
                        }
                    }
                    break;
                case HtmlAgilityPack.HtmlNodeType.Text:
                    if (!String.IsNullOrWhiteSpace(node.InnerText))
                    {
                        var name = node.ParentNode?.Name; // The tag name before this
                        switch (name)
                        {
                            case "script":
                            case "style":
                                // Text directly inside script or style is skipped, but descendants
                                // are still visited because DescendantsAndSelf walks every node
                                // independently.
                                continue; // Skip script/style elements (only including them as markup)
                        }

                        var textValue = HtmlAgilityPack.HtmlEntity.DeEntitize(node.InnerText).Trim();
                        // A title element nested in an SVG graphic is treated as body text so it
                        // does not become the document title.
                        if (node.ParentNode?.Name == "title" && !IsWithinSvg(node.ParentNode))
                        {
                            title.Add(textValue);
                        }
                        else
                        {
                            texts.Add(textValue);
                        }

                    }
                    break;
            }
        }

        // Construct result fields
        Title = NormalizeValues(title);
        // Joining text nodes with spaces leaves gaps such as "word ." or "( word"; these are
        // closed only for the body text, not for the other groups.
        DocumentText = CloseJoinGaps(NormalizeValues(texts));
        DocumentMarkup = NormalizeValues(markup);
        DocumentAttributes = NormalizeValues(attributes);
        DocumentComments = NormalizeValues(comments);
    }


    /// <summary>
    /// Returns whether a node is within graphics (SVG), which may result in a title found in the text belonging to the graphic and not the document title
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    private static bool IsWithinSvg(HtmlAgilityPack.HtmlNode node)
    {
        var parent = node.ParentNode;
        while (parent is not null)
        {
            if (parent.Name == "svg") return true;
            parent = parent.ParentNode;
        }
        return false;
    }


    /// <summary>
    /// Normalizes a list of values into a space-concatenated string.
    /// </summary>
    /// <param name="values"></param>
    /// <returns></returns>
    private static string NormalizeValues(List<string> values)
    {
        return NormalizeWhitespace(string.Join(" ", values.Where(v => !string.IsNullOrEmpty(v))));
    }


    /// <summary>
    /// Normalizes whitespace (merges all whitespace characters into a single free space).
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    private static string NormalizeWhitespace(string text)
    {
        return ReWhitespace.Replace(text, " ").Trim();
    }


    /// <summary>
    /// Closes joining gaps (removes spaces before closing parentheses/punctuation and after opening parentheses).
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    private static string CloseJoinGaps(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        var result = ReSpaceBeforeClosing.Replace(text, "$1");
        return ReSpaceAfterOpening.Replace(result, "$1");
    }
}


// *** SNIPPET FINDER ***


/// <summary>
/// Finds snippets matching given search terms in a document.
/// </summary>
public static class Snippets
{
    public const int MaxSnippetsMatchedCount = 15;
    public const int MaxSnippetsReturnedCount = 3;
    public const int MaxSnippetsContextSize = 48;

    static readonly Regex ReSnippetStartTrim = new(@"^[^\w\[]+", RegexOptions.Compiled);
    static readonly Regex ReSnippetEndTrim = new(@"[^\w\]]+$", RegexOptions.Compiled);

    /// <summary>
    /// The inner text must start and end with a non-space character and is matched lazily, so
    /// "**a** and **b**" yields two separate highlights.
    /// </summary>
    static readonly Regex ReHighlightMarkdown = new(@"\*\*(?=\S)(.+?)(?<=\S)\*\*", RegexOptions.Compiled | RegexOptions.Singleline);


    /// <summary>
    /// Extracts the set of fulltext terms from a search query.
    /// </summary>
    /// <param name="query"></param>
    /// <returns></returns>
    public static List<string> GetFulltextTerms(string query) // Full-text terms only
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return new List<string>();
        }

        ViewModels.SearchQueryParser parser = new();
        var partials = parser.Parse(query, null, null);

        var result = new List<string>();

        foreach (var partial in partials)
        {
            var field = partial.Field;
            // Negated terms and terms for other fields are left out because they are not expected
            // to appear in the page text.
            if (field != ViewModels.SearchField.Fulltext && field != ViewModels.SearchField.Content) continue;

            var boolean = partial.Boolean;
            if (boolean == ViewModels.SearchBoolean.Not || boolean == ViewModels.SearchBoolean.OrNot) continue;

            // Quotes and spaces are stripped first so that a trailing asterisk inside a quoted
            // value is still detected as a wildcard.
            var v = partial.Value.Trim('"', ' ');
            var wildcard = v.EndsWith('*');
            v = v.Trim('*', ' ');

            if (string.IsNullOrEmpty(v)) continue;

            // Only a trailing asterisk is preserved, as a single one, so "foo**" and "*foo*" both
            // become "foo*".
            result.Add(wildcard ? (v + '*') : v);
        }

        return result;
    }


    /// <summary>
    /// Finds snippets in a document's content.
    /// </summary>
    /// <param name="url"></param>
    /// <param name="headers"></param>
    /// <param name="content"></param>
    /// <param name="query"></param>
    /// <returns></returns>
    public static string? GetSnippets(string url, string headers, string content, string query)
    {
        if (String.IsNullOrEmpty(query)) return null;

        return GetSnippets(url, headers, content, GetFulltextTerms(query));
    }


    /// <summary>
    /// Finds snippets in a document's content.
    /// </summary>
    /// <param name="url"></param>
    /// <param name="headers"></param>
    /// <param name="content"></param>
    /// <param name="searchTerms"></param>
    /// <returns></returns>
    public static string? GetSnippets(string url, string headers, string content, IReadOnlyList<string>? searchTerms)
    {
        if (searchTerms is null || searchTerms.Count == 0) return null;

        var extractor = new SnippetContentExtractor(url ?? "", headers ?? "", content ?? "");
        var snippets = new List<string>();
        var snippetSet = new HashSet<string>();

        foreach (var group in SnippetContentExtractor.PriorityOrder)
        {
            var text = extractor.GetGroup(group);
            if (string.IsNullOrEmpty(text)) continue;

            // One more than the matched cap is requested so the caller can tell "more than 15"
            // apart from "exactly 15" and print the "+ >15 more" suffix.
            var found = FindSnippetsInText(text, searchTerms, MaxSnippetsMatchedCount + 1);
            foreach (var s in found)
            {
                if (snippetSet.Add(s))
                {
                    snippets.Add(s);
                }
            }

            // Groups are scanned in PriorityOrder, so once the cap is exceeded the lower-priority
            // groups are never extracted into snippets; earlier groups always supply the first
            // returned snippets.
            if (snippets.Count > MaxSnippetsMatchedCount) break;
        }

        if (snippets.Count == 0) return null;

        // Return at most 3 snippets and show how many hidden matches were found
        var totalFound = snippets.Count;
        var limited = snippets.Take(MaxSnippetsReturnedCount).ToList();

        var result = string.Join(" ... ", limited);

        // With 20 unique snippets the result shows 3 followed by "... + >15 more"; with 7 it shows
        // 3 followed by "... +4 more"; with 3 or fewer there is no suffix.
        if (totalFound > MaxSnippetsMatchedCount)
        {
            result += $" ... + >{MaxSnippetsMatchedCount} more";
        }
        else if (totalFound > MaxSnippetsReturnedCount)
        {
            var notFound = totalFound - MaxSnippetsReturnedCount;
            result += $" ... +{notFound} more";
        }

        return result;
    }


    /// <summary>
    /// Returns the regex fragment for a search term, converting user wildcards (*) and splitting multi-word phrases on whitespace/punctuation
    /// </summary>
    /// <param name="term"></param>
    /// <returns></returns>
    private static string TermPattern(string term)
    {
        var wildcard = term.EndsWith('*');
        var words = ReTermSeparators.Split(term.TrimEnd('*')).Where(word => word.Length > 0).Select(Regex.Escape).ToArray();
        // A term made only of separators (for example "--" is kept, but "!!" is not) falls back to
        // the escaped raw term so the alternation never gets an empty branch.
        if (words.Length == 0) return Regex.Escape(term);

        // Words of a phrase may be separated by any run of non-word, non-hyphen characters in the
        // text, so "foo bar*" becomes foo[^\w-]+bar\w* and also matches "foo, barking".
        return string.Join("[^\\w-]+", words) + (wildcard ? "\\w*" : string.Empty);
    }


    /// <summary>
    /// Finds and returns snippets in a string of text.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="terms"></param>
    /// <param name="maxSnippets"></param>
    /// <returns></returns>
    public static List<string> FindSnippetsInText(string text, IReadOnlyList<string> terms, int maxSnippets = MaxSnippetsMatchedCount)
    {
        if (string.IsNullOrEmpty(text) || terms.Count == 0)
        {
            return new List<string>();
        }

        var result = new List<string>();
        var seen = new HashSet<string>();

        var lower = text.ToLowerInvariant();

        // Build regex pattern for all terms
        var combinedPattern = string.Join("|", terms.Select(TermPattern));
        // The lookarounds require that a match is not glued to other word characters, so "cat"
        // does not match inside "concat" while a trailing wildcard can still extend the last word.
        var pattern = $@"(?<!\w)({combinedPattern})(?!\w)";

        // Find all matches
        MatchCollection matches;
        try
        {
            // Matching runs on the lower-cased copy, but the indexes are then used to cut the
            // original text, so both strings are expected to have the same length.
            matches = Regex.Matches(lower, pattern, RegexOptions.IgnoreCase);
        }
        catch (RegexMatchTimeoutException)
        {
            return new List<string>();
        }

        // One regex per term is kept apart from the combined pattern so that each term can be
        // highlighted and stripped individually in the snippet, not only at the match position.
        var termPatterns = terms
            .Select(term => new Regex($@"(?<!\w)({TermPattern(term)})(?!\w)", RegexOptions.IgnoreCase))
            .ToList();
        int? lastOutputEnd = null;

        foreach (Match match in matches)
        {
            if (result.Count >= maxSnippets) break;

            // Matches that start inside the span already emitted as a snippet are skipped, so
            // overlapping excerpts are not produced; only a snippet that is actually added moves
            // this boundary forward.
            if (lastOutputEnd is not null && match.Index < lastOutputEnd) continue;

            // Extract context around the match
            var start = Math.Max(0, match.Index - MaxSnippetsContextSize);
            var end = Math.Min(text.Length, match.Index + match.Length + MaxSnippetsContextSize);

            if (start > 0)
            {
                // Moving outward until a non-alphanumeric character avoids cutting a word in half
                // at either edge of the excerpt.
                while (start > 0 && char.IsLetterOrDigit(text[start]))
                {
                    start--;
                }
            }

            if (end < text.Length)
            {
                while (end < text.Length && char.IsLetterOrDigit(text[end]))
                {
                    end++;
                }
            }

            var snippet = text[start..end].Trim();

            // Leading punctuation is removed but an opening bracket is kept, and trailing
            // punctuation is removed but a closing bracket is kept, so bracketed text stays
            // balanced at the edges.
            snippet = ReSnippetStartTrim.Replace(snippet, ""); // Trim some leading characters
            snippet = ReSnippetEndTrim.Replace(snippet, ""); // Trim some ending characters

            // Skip when excerpt only has query terms with no other readable words
            if (!HasContextBeyondTerms(snippet, termPatterns)) continue;

            var highlighted = snippet;
            foreach (var termPattern in termPatterns)
            {
                // Terms are applied in order, so text already wrapped by an earlier term can be
                // wrapped again by a later one that matches the same words.
                highlighted = termPattern.Replace(highlighted, "**$1**");
            }

            if (!String.IsNullOrEmpty(highlighted) && seen.Add(highlighted))
            {
                result.Add(highlighted);
                lastOutputEnd = end;
            }
        }

        return result;
    }


    /// <summary>
    /// Returns whether a snippet contains words other than the matched search terms
    /// </summary>
    /// <param name="snippet"></param>
    /// <param name="termPatterns"></param>
    /// <returns></returns>
    private static bool HasContextBeyondTerms(string snippet, List<Regex> termPatterns)
    {
        var remaining = snippet;
        foreach (var termPattern in termPatterns)
        {
            // Each term occurrence is replaced by a space rather than removed so that neighbouring
            // fragments are not joined into a new word.
            remaining = termPattern.Replace(remaining, " ");
        }

        foreach (var ch in remaining)
        {
            if (char.IsLetterOrDigit(ch)) return true;
        }

        return false;
    }


    static readonly Regex ReTermSeparators = new(@"[^\w-]+", RegexOptions.Compiled);


    /// <summary>
    /// Query terms to highlight per results page column: fulltext terms are highlighted in every column; field terms only in their own column.
    /// </summary>
    public readonly record struct HighlightTerms(Regex? Title, Regex? Url)
    {
        /// <summary>No highlight patterns for the query; hit display uses HTML-encoded text only.</summary>
        public static readonly HighlightTerms None = new(null, null);

        public bool IsEmpty => Title is null && Url is null;
    }


    /// <summary>
    /// Builds per-column highlight patterns from query terms: fulltext adds to title and url; name fields add only to title; href fields add only to url.
    /// </summary>
    /// <param name="query"></param>
    /// <returns></returns>
    public static HighlightTerms GetHighlightTerms(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return HighlightTerms.None;

        ViewModels.SearchQueryParser parser = new();
        var partials = parser.Parse(query, null, null);
        var titleTerms = new List<string>();
        var urlTerms = new List<string>();

        foreach (var partial in partials)
        {
            var boolean = partial.Boolean;
            if (boolean == ViewModels.SearchBoolean.Not || boolean == ViewModels.SearchBoolean.OrNot) continue;

            switch (partial.Field)
            {
                case ViewModels.SearchField.Fulltext:
                    AddHighlightTerm(titleTerms, partial.RawValue);
                    AddHighlightTerm(urlTerms, partial.RawValue);
                    break;
                case ViewModels.SearchField.Name:
                case ViewModels.SearchField.NameExploded:
                    AddHighlightTerm(titleTerms, partial.RawValue);
                    break;
                case ViewModels.SearchField.Href:
                case ViewModels.SearchField.QHref:
                case ViewModels.SearchField.HrefExploded:
                    AddHighlightTerm(urlTerms, partial.RawValue);
                    break;
            }
        }

        return new HighlightTerms(BuildFieldPattern(titleTerms), BuildFieldPattern(urlTerms));
    }


    /// <summary>
    /// Adds a normalized term to a field highlight set, ignoring empties (* and ").
    /// </summary>
    /// <param name="terms"></param>
    /// <param name="value"></param>
    private static void AddHighlightTerm(List<string> terms, string? value)
    {
        var term = (value ?? "").Trim('"', '*', ' ');
        // Duplicates are compared ignoring case since the built pattern is case-insensitive
        // anyway; the first spelling is kept.
        if (term.Length == 0 || terms.Contains(term, StringComparer.OrdinalIgnoreCase)) return;

        terms.Add(term);
    }


    /// <summary>
    /// Compiles a case-insensitive alternation regex for a column; null when there are no terms for that column.
    /// </summary>
    /// <param name="terms"></param>
    /// <returns></returns>
    private static Regex? BuildFieldPattern(List<string> terms)
    {
        if (terms.Count == 0) return null;

        var patterns = new List<string>(terms.Count);
        foreach (var term in terms)
        {
            var escaped = Regex.Escape(term);
            // A word boundary is only added on a side where the term begins or ends with a word
            // character, because \b next to a symbol such as "." would fail to match in ordinary
            // text.
            var leadingBoundary = IsWordCharacter(term[0]) ? "\\b" : "";
            var trailingBoundary = IsWordCharacter(term[^1]) ? "\\b" : "";
            patterns.Add($"{leadingBoundary}(?:{escaped}){trailingBoundary}");
        }

        try
        {
            // Regex.Escape already neutralises the terms, so this catch only guards pattern
            // construction and leaves the column unhighlighted instead of failing the page.
            return new Regex(string.Join("|", patterns), RegexOptions.IgnoreCase);
        }
        catch (ArgumentException) // Invalid regex — skip highlighting rather than failing the page
        {
            return null;
        }
    }


    /// <summary>
    /// Returns whether a first or last character of a highlight term should require a word boundary.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    private static bool IsWordCharacter(char value) => char.IsLetterOrDigit(value) || value == '_';


    /// <summary>
    /// HTML-encodes a hit column and wraps matching query occurrences in strong tags (single column, no Markdown from snippets).
    /// </summary>
    /// <param name="text"></param>
    /// <param name="pattern"></param>
    /// <returns></returns>
    public static string HighlightField(string text, Regex? pattern)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        if (pattern is null) return EncodeTextNode(text);

        var result = new System.Text.StringBuilder(text.Length + 32);
        var lastIndex = 0;

        foreach (Match match in pattern.Matches(text))
        {
            // Zero-length matches are skipped so they do not produce empty strong tags.
            if (match.Length == 0) continue;

            // Every piece between and inside matches is encoded separately, so the only raw markup
            // in the result is the strong tags added here.
            result.Append(EncodeTextNode(text[lastIndex..match.Index]));
            result.Append("<strong>").Append(EncodeTextNode(match.Value)).Append("</strong>");
            lastIndex = match.Index + match.Length;
        }

        result.Append(EncodeTextNode(text[lastIndex..]));
        return result.ToString();
    }


    /// <summary>
    /// Encodes text for safe insertion as an HTML text node (replaces &lt;, &gt;, &amp;).
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    private static string EncodeTextNode(string text)
    {
        return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }


    /// <summary>
    /// Converts Markdown-highlighted snippet text (**word**) to HTML with HTML-encoded content
    /// </summary>
    /// <param name="snippet"></param>
    /// <returns></returns>
    public static string ToHighlightedHtml(string snippet)
    {
        if (string.IsNullOrEmpty(snippet)) return string.Empty;

        // Encoding happens before the Markdown markers are converted, so the strong tags are the
        // only unencoded HTML and the asterisks survive encoding unchanged.
        var encoded = EncodeTextNode(snippet);
        return ReHighlightMarkdown.Replace(encoded, "<strong>$1</strong>");
    }
}


// *** STOPWATCH W/ OFFSET
