namespace Welbetor.Utils;

/// <summary>
/// A parsed selector: what reads it (XPath, CSS or a regular expression), whether a match is
/// taken as its text or its markup, and the expression itself as written.
/// </summary>
public sealed record SelectorQuery(SelectorType Type, SelectorCaptureType Capture, string Selector)
{
    /// <summary>The selector as the user wrote it, "xpath:text://h1".</summary>
    public string Source { get; init; } = string.Empty;
}

/// <summary>One value a selector found in a document.</summary>
public sealed record SelectorMatch(string Selector, string Value);
