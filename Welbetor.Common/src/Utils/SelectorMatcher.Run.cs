using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using AngleSharp.Html.Parser;
using HtmlAgilityPack;

namespace Welbetor.Utils;

public static partial class SelectorMatcher
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Reads "type[:capture]:expression": type is xpath, css or regex, capture text or html (html
    /// when left out; a regex is always text). A regex may be written /pattern/flags with flags
    /// i, m, s and x. Null for an empty selector; an unknown type throws ArgumentException.
    /// </summary>
    public static SelectorQuery? ParseSelector(string selector)
    {
        if (string.IsNullOrWhiteSpace(selector))
        {
            return null;
        }

        int colon = selector.IndexOf(':');
        string typeName = colon < 0 ? selector : selector[..colon];
        if (colon < 0 || !Enum.TryParse(typeName, true, out SelectorType type) || !char.IsLetter(typeName[0]))
        {
            throw new ArgumentException($"Selector {selector} has no type: write xpath:, css: or regex: before the expression.");
        }

        string rest = selector[(colon + 1)..];
        SelectorCaptureType capture = SelectorCaptureType.Html;
        foreach (SelectorCaptureType candidate in Enum.GetValues<SelectorCaptureType>())
        {
            string prefix = candidate.ToString().ToLowerInvariant() + ":";
            if (rest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                capture = candidate;
                rest = rest[prefix.Length..];
                break;
            }
        }

        if (rest.Trim().Length == 0)
        {
            throw new ArgumentException($"Selector {selector} has no expression after its type.");
        }

        return new SelectorQuery(type, type == SelectorType.Regex ? SelectorCaptureType.Text : capture, rest) { Source = selector };
    }

    /// <summary>
    /// Every selector of the list, in order; the first that can't be read throws
    /// ArgumentException naming it.
    /// </summary>
    public static List<SelectorQuery> ParseSelectors(List<string> selectors)
    {
        List<SelectorQuery> queries = [];
        foreach (string selector in selectors)
        {
            if (ParseSelector(selector.Trim()) is { } query)
            {
                queries.Add(query);
            }
        }
        return queries;
    }

    /// <summary>Why the selector can't run, or null when it can.</summary>
    public static string? GetCompileError(SelectorQuery? query)
    {
        if (query == null)
        {
            return null;
        }

        try
        {
            switch (query.Type)
            {
                case SelectorType.Regex:
                    (string pattern, _) = RegexParts(query.Selector);
                    if (HasCatastrophicBacktracking(pattern))
                    {
                        return "a repeat of a repeat can take forever to fail";
                    }
                    _ = BuildRegex(query.Selector);
                    break;
                case SelectorType.Xpath:
                    _ = XPathExpression.Compile(query.Selector);
                    break;
                case SelectorType.Css:
                    _ = new HtmlParser().ParseDocument("<html></html>").QuerySelectorAll(query.Selector);
                    break;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or XPathException or AngleSharp.Dom.DomException)
        {
            return exception.Message;
        }

        return null;
    }

    /// <summary>
    /// Runs each selector over a resource's stored content: XPath and CSS only over an HTML page
    /// ("html"), a regex over any text. A selector that can't run finds nothing. analyticsVisits,
    /// when known, is carried into each match's JSON.
    /// </summary>
    public static List<(SelectorMatch Match, long? AnalyticsVisits)> RunSelectors(List<SelectorQuery> queries, string content, string resourceType, long? analyticsVisits)
    {
        List<(SelectorMatch, long?)> matches = [];
        HtmlDocument? document = null;
        foreach (SelectorQuery query in queries)
        {
            if (GetCompileError(query) != null)
            {
                continue;
            }

            IEnumerable<string> values;
            if (query.Type == SelectorType.Regex)
            {
                values = MatchRegex(content, query.Selector, query.Capture);
            }
            else
            {
                if (resourceType != "html" || content.Length == 0)
                {
                    continue;
                }
                if (document == null)
                {
                    document = new HtmlDocument();
                    document.LoadHtml(content);
                }
                values = query.Type == SelectorType.Css
                    ? MatchCss(document, query.Selector, query.Capture)
                    : MatchXpath(document, query.Selector, query.Capture);
            }

            foreach (string value in values)
            {
                matches.Add((new SelectorMatch(query.Source.Length > 0 ? query.Source : query.Selector, value), analyticsVisits));
            }
        }
        return matches;
    }

    /// <summary>The matches as [{ selector, value }], in document order.</summary>
    public static JsonArray ToJsonArray(List<(SelectorMatch Match, long? AnalyticsVisits)> matches)
    {
        JsonArray array = [];
        foreach ((SelectorMatch match, long? visits) in matches)
        {
            JsonObject item = new() { ["selector"] = match.Selector, ["value"] = match.Value };
            if (visits != null)
            {
                item["visits"] = visits;
            }
            array.Add(item);
        }
        return array;
    }

    /// <summary>Group 1 of each match when the pattern has a group, the whole match otherwise.</summary>
    public static IEnumerable<string> MatchRegex(string? content, string selector, SelectorCaptureType capture)
    {
        if (string.IsNullOrEmpty(content))
        {
            yield break;
        }

        Regex regex = BuildRegex(selector);
        List<string> found = [];
        try
        {
            foreach (Match match in regex.Matches(content))
            {
                found.Add(match.Groups.Count > 1 ? match.Groups[1].Value : match.Value);
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // what was found before the time ran out stands
        }

        foreach (string value in found)
        {
            yield return value;
        }
    }

    /// <summary>Each element the CSS selector finds, as its text or its markup.</summary>
    public static IEnumerable<string> MatchCss(HtmlDocument document, string selector, SelectorCaptureType capture)
    {
        var parsed = new HtmlParser().ParseDocument(document.DocumentNode.OuterHtml);
        foreach (var element in parsed.QuerySelectorAll(selector))
        {
            yield return capture == SelectorCaptureType.Html ? element.OuterHtml : element.TextContent.Trim();
        }
    }

    /// <summary>
    /// Each node the XPath selects, as its text (an attribute's value) or its markup; an
    /// expression that yields a number, a string or a boolean gives that one value.
    /// </summary>
    public static IEnumerable<string> MatchXpath(HtmlDocument document, string selector, SelectorCaptureType capture)
    {
        XPathNavigator navigator = document.CreateNavigator()!;
        object result = navigator.Evaluate(selector);
        if (result is XPathNodeIterator nodes)
        {
            List<string> values = [];
            while (nodes.MoveNext())
            {
                if (nodes.Current is HtmlNodeNavigator { CurrentNode: { } node } current)
                {
                    if (current.NodeType == XPathNodeType.Attribute)
                    {
                        values.Add(current.Value);
                    }
                    else
                    {
                        values.Add(capture == SelectorCaptureType.Html ? node.OuterHtml : HtmlEntity.DeEntitize(node.InnerText).Trim());
                    }
                }
                else if (nodes.Current != null)
                {
                    values.Add(nodes.Current.Value);
                }
            }
            return values;
        }

        return [Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty];
    }

    private static Regex BuildRegex(string selector)
    {
        (string pattern, RegexOptions options) = RegexParts(selector);
        return new Regex(pattern, options, RegexTimeout);
    }

    // "/pattern/flags" carries its own flags; any other text is the pattern as it is.
    private static (string Pattern, RegexOptions Options) RegexParts(string selector)
    {
        Match slashed = Regex.Match(selector, "^/(?<pattern>.*)/(?<flags>[imsx]*)$", RegexOptions.Singleline);
        if (!slashed.Success)
        {
            return (selector, RegexOptions.None);
        }

        RegexOptions options = RegexOptions.None;
        foreach (char flag in slashed.Groups["flags"].Value)
        {
            options |= flag switch
            {
                'i' => RegexOptions.IgnoreCase,
                'm' => RegexOptions.Multiline,
                's' => RegexOptions.Singleline,
                _ => RegexOptions.IgnorePatternWhitespace,
            };
        }
        return (slashed.Groups["pattern"].Value, options);
    }
}
