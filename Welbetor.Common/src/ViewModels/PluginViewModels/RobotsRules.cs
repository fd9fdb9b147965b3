using System.Globalization;
using System.Text;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// A robots.txt body read the way search engines read it (RFC 9309, with Google's tolerances):
/// groups of user-agent lines followed by allow and disallow rules, the longest matching pattern
/// deciding and allow winning a tie. Reading also notes every line a crawler cannot use as
/// written, and the noindex and nofollow lines that have no effect in robots.txt.
/// <para>
/// Lines are split at line feeds, a "#" starts a comment, and field names ignore case. Google's
/// accepted misspellings (<see cref="IssuesListCatalog.RobotsMisspellings"/>) are applied as the
/// field they stand for but still reported, since other crawlers do not accept them. Only the
/// first <see cref="IssuesListCatalog.RobotsMaximumBytes"/> bytes are read, as Google does.
/// </para>
/// </summary>
internal sealed class RobotsRules
{
    /// <summary>
    /// Lines with these fields are page directives, which robots.txt cannot carry.
    /// </summary>
    private static readonly HashSet<string> pageDirectiveFields = new(StringComparer.Ordinal) { "noindex", "nofollow" };

    private readonly List<Group> groups = [];
    private readonly List<RobotsProblem> problems = [];
    private readonly List<RobotsLine> pageDirectives = [];

    /// <summary>
    /// Reads <paramref name="body"/>, the text of a robots.txt file.
    /// </summary>
    public RobotsRules(string body)
    {
        Read(body);
    }

    /// <summary>
    /// Lines crawlers cannot use as written, in file order.
    /// </summary>
    public IReadOnlyList<RobotsProblem> Problems => problems;

    /// <summary>
    /// noindex and nofollow lines, which search engines ignore in robots.txt.
    /// </summary>
    public IReadOnlyList<RobotsLine> PageDirectives => pageDirectives;

    /// <summary>
    /// Whether a user-agent line names <paramref name="agent"/> (a product token such as
    /// "googlebot"; case is ignored) rather than leaving it to the "*" group.
    /// </summary>
    public bool Names(string agent)
    {
        var token = agent.ToLowerInvariant();
        return groups.Any(group => group.Agents.Contains(token));
    }

    /// <summary>
    /// The rules <paramref name="agent"/> follows: those of every group that names it, or, when
    /// none does, those of the "*" groups. Groups for the same agent combine, as RFC 9309 says.
    /// </summary>
    public IEnumerable<RobotsRule> RulesFor(string agent)
    {
        var token = agent.ToLowerInvariant();
        var named = groups.Where(group => group.Agents.Contains(token)).ToList();

        if (named.Count == 0)
            named = [.. groups.Where(group => group.Agents.Contains("*"))];

        return named.SelectMany(group => group.Rules);
    }

    /// <summary>
    /// The disallow rule that keeps <paramref name="agent"/> from <paramref name="path"/> (a path
    /// with its query, normalized by <see cref="Normalize"/>), or null when the path is allowed.
    /// /robots.txt itself is always allowed.
    /// </summary>
    public RobotsRule? Disallowing(string agent, string path)
    {
        if (path == "/robots.txt")
            return null;

        RobotsRule? decisive = null;

        foreach (var rule in RulesFor(agent))
        {
            if (!rule.Matches(path))
                continue;

            // the longest pattern decides; between two of the same length, allow wins
            if (decisive is null || rule.Pattern.Length > decisive.Pattern.Length ||
                rule.Pattern.Length == decisive.Pattern.Length && rule.Allow && !decisive.Allow)
            {
                decisive = rule;
            }
        }

        return decisive is { Allow: false } ? decisive : null;
    }

    /// <summary>
    /// A path or pattern in the form rules compare: characters outside ASCII percent-encoded as
    /// UTF-8 and the hex digits of every escape in upper case, so "/café", "/caf%c3%a9" and
    /// "/caf%C3%A9" are the same path.
    /// </summary>
    public static string Normalize(string path)
    {
        var builder = new StringBuilder(path.Length);
        Span<byte> utf8 = stackalloc byte[4];

        for (var index = 0; index < path.Length; index++)
        {
            var c = path[index];

            if (c == '%' && index + 2 < path.Length && Uri.IsHexDigit(path[index + 1]) && Uri.IsHexDigit(path[index + 2]))
            {
                builder.Append('%').Append(char.ToUpperInvariant(path[index + 1])).Append(char.ToUpperInvariant(path[index + 2]));
                index += 2;
            }
            else if (c < 0x80)
            {
                builder.Append(c);
            }
            else
            {
                // A lone surrogate becomes U+FFFD, as in any UTF-8 encoding of the text.
                Rune.DecodeFromUtf16(path.AsSpan(index), out var rune, out var consumed);
                var length = rune.EncodeToUtf8(utf8);

                foreach (var octet in utf8[..length])
                    builder.Append('%').Append(octet.ToString("X2", CultureInfo.InvariantCulture));

                index += consumed - 1;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Whether <paramref name="pattern"/> matches the start of <paramref name="path"/>, or all of
    /// it when the pattern ends in "$". "*" matches any run of characters, the empty one
    /// included; every other character matches itself.
    /// </summary>
    public static bool PatternMatches(string pattern, string path)
    {
        var anchored = pattern.EndsWith('$');
        var body = anchored ? pattern.AsSpan(0, pattern.Length - 1) : pattern.AsSpan();

        // Every position in the path the pattern so far can end at, ascending.
        var positions = new List<int> { 0 };
        var next = new List<int>();

        foreach (var c in body)
        {
            next.Clear();

            if (c == '*')
            {
                // from the earliest position on, every later one is reachable
                for (var position = positions[0]; position <= path.Length; position++)
                    next.Add(position);
            }
            else
            {
                foreach (var position in positions)
                {
                    if (position < path.Length && path[position] == c)
                        next.Add(position + 1);
                }
            }

            if (next.Count == 0)
                return false;

            (positions, next) = (next, positions);
        }

        return !anchored || positions[^1] == path.Length;
    }

    private void Read(string body)
    {
        var lines = body.Split('\n');
        var bytes = 0L;
        Group? current = null;

        for (var index = 0; index < lines.Length; index++)
        {
            var number = index + 1;
            var raw = index == 0 ? lines[index].TrimStart('\uFEFF') : lines[index];
            var comment = raw.IndexOf('#');
            var text = (comment >= 0 ? raw[..comment] : raw).Trim();

            // Google reads the first 500 KiB and ignores the rest, so one finding names the first
            // line that is lost.
            if (bytes >= IssuesListCatalog.RobotsMaximumBytes)
            {
                if (text.Length == 0)
                    continue;

                problems.Add(new(number, text,
                    $"starts past the first {IssuesListCatalog.RobotsMaximumBytes / 1024:N0} KiB, so crawlers ignore it and every line after it"));
                return;
            }

            bytes += Encoding.UTF8.GetByteCount(lines[index]) + 1;

            if (text.Length == 0)
                continue;

            var colon = text.IndexOf(':');

            if (colon < 0)
            {
                problems.Add(new(number, text, "has no colon after the field name"));
                continue;
            }

            // The inner spaces of a field name stay, so "user agent" finds its misspelling entry.
            var written = text[..colon].Trim();
            var field = written.ToLowerInvariant();
            var value = text[(colon + 1)..].Trim();

            if (IssuesListCatalog.RobotsMisspellings.TryGetValue(field, out var meant))
            {
                problems.Add(new(number, text, $"misspells {meant}, which Google accepts and other crawlers may not"));
                field = meant;
            }

            switch (field)
            {
                case "user-agent":
                    if (value.Length == 0)
                    {
                        problems.Add(new(number, text, "names no crawler"));
                        break;
                    }

                    // A user-agent line after rules starts a new group; consecutive ones share one.
                    if (current is null || current.HasRules)
                    {
                        current = new Group();
                        groups.Add(current);
                    }

                    current.Agents.Add(AgentToken(value));
                    break;

                case "allow":
                case "disallow":
                    if (current is null)
                    {
                        problems.Add(new(number, text, "comes before any user-agent line, so no crawler follows it"));
                        break;
                    }

                    current.HasRules = true;

                    // an empty value matches nothing: "Disallow:" allows everything
                    if (value.Length == 0)
                        break;

                    if (value[0] is not '/' and not '*')
                    {
                        problems.Add(new(number, text, "has a path that doesn't start with \"/\""));
                        value = "/" + value;
                    }

                    current.Rules.Add(new RobotsRule(number, text, field == "allow", Normalize(value)));
                    break;

                case "sitemap":
                    if (!Uri.TryCreate(value, UriKind.Absolute, out var sitemap) || sitemap.Scheme is not ("http" or "https"))
                        problems.Add(new(number, text, "is not an absolute http or https URL"));
                    break;

                default:
                    if (pageDirectiveFields.Contains(field))
                    {
                        pageDirectives.Add(new(number, text));
                    }
                    else if (!IssuesListCatalog.RobotsExtensionFields.Contains(field))
                    {
                        problems.Add(new(number, text, written.Length == 0
                            ? "has no field name before the colon"
                            : $"has the field \"{written}\", which crawlers don't know"));
                    }
                    else if (field == "crawl-delay" &&
                        !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    {
                        problems.Add(new(number, text, "is not a number of seconds"));
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// The product token a user-agent line names, lowercased: "Googlebot/2.1" names "googlebot".
    /// "*" stays "*".
    /// </summary>
    private static string AgentToken(string value)
    {
        if (value[0] == '*')
            return "*";

        var end = 0;

        while (end < value.Length && (char.IsAsciiLetter(value[end]) || value[end] is '-' or '_'))
            end++;

        return (end == 0 ? value : value[..end]).ToLowerInvariant();
    }

    /// <summary>
    /// User-agent lines in a row and the rules after them.
    /// </summary>
    private sealed class Group
    {
        public HashSet<string> Agents { get; } = new(StringComparer.Ordinal);

        public List<RobotsRule> Rules { get; } = [];

        public bool HasRules { get; set; }
    }
}
