namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// A line of robots.txt as a report quotes it.
/// </summary>
/// <param name="Line">The line number, from 1.</param>
/// <param name="Text">The line as written, without its comment, trimmed.</param>
internal sealed record RobotsLine(int Line, string Text);

/// <summary>
/// A robots.txt line that crawlers cannot use as written.
/// </summary>
/// <param name="Line">The line number, from 1.</param>
/// <param name="Text">The line as written, without its comment, trimmed.</param>
/// <param name="Reason">What is wrong, worded to follow the quoted line, e.g. "has no colon
/// after the field name".</param>
internal sealed record RobotsProblem(int Line, string Text, string Reason);

/// <summary>
/// One allow or disallow rule of a robots.txt group.
/// </summary>
/// <param name="Line">The line number, from 1.</param>
/// <param name="Text">The line as written, without its comment, trimmed.</param>
/// <param name="Allow">True for allow, false for disallow.</param>
/// <param name="Pattern">The path pattern in the form URLs are compared in: a leading "/" added
/// when it had neither "/" nor "*", characters outside ASCII percent-encoded as UTF-8, and the hex
/// digits of escapes in upper case. "*" matches any run of characters and a final "$" anchors the
/// end.</param>
internal sealed record RobotsRule(int Line, string Text, bool Allow, string Pattern)
{
    /// <summary>
    /// Whether the rule covers every path of the site: "/", "*" or "/*" and the like, without
    /// an end anchor.
    /// </summary>
    public bool MatchesEverything => Pattern.TrimEnd('*') is "/" or "";

    /// <summary>
    /// Whether the rule's pattern matches <paramref name="path"/>, a path with its query in the
    /// form of <see cref="Pattern"/> (see <see cref="RobotsRules.Normalize"/>).
    /// </summary>
    public bool Matches(string path) => RobotsRules.PatternMatches(Pattern, path);
}
