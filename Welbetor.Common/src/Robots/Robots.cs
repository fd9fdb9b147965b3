using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Robots.Model;

namespace Robots
{
    /// <summary>
    /// The rules of one robots.txt file (RFC 9309), loaded from its text and asked whether a path may
    /// be crawled by a given user agent.
    /// </summary>
    /// <remarks>
    /// Directive names are matched without regard to case, and a '#' starts a comment that runs to
    /// the end of the line. Consecutive User-agent lines open one group, and the Allow, Disallow and
    /// Crawl-delay lines that follow belong to it; rules before the first User-agent line belong to
    /// no group and are ignored. A crawler obeys the groups of the most specific User-agent value
    /// that matches its product token (the longest one that the token starts with, case aside), all
    /// of them merged, and otherwise the groups for "*"; with neither, everything is allowed. Among
    /// the rules of those groups that match a path, the longest pattern decides, and Allow wins a tie.
    /// In a pattern '*' stands for any run of characters and a final '$' for the end of the path.
    /// Sitemap lines stand apart from the groups. Loading replaces the rules whole, so a load and a
    /// query from other threads never see half a file.
    /// </remarks>
    public class Robots
    {
        // RFC 9309 2.5: a parser must read at least 500 KiB; what lies beyond may be ignored
        private const int MaxContentLength = 500 * 1024;

        private volatile RuleSet rules = RuleSet.Empty;

        public Robots()
        {
        }

        /// <summary>
        /// Replaces the rules with those of <paramref name="fileContent"/>. Relative sitemap
        /// addresses are resolved against <paramref name="baseUri"/>, which is also the base for
        /// relative addresses given to <see cref="Allowed"/>.
        /// </summary>
        public void LoadContent(string fileContent, Uri baseUri)
        {
            rules = RuleSet.Parse(fileContent ?? string.Empty, baseUri);
        }

        /// <summary>
        /// Whether <paramref name="userAgent"/> may crawl <paramref name="url"/>: a path such as
        /// "/a/b?c", or an absolute address, of which only the path and query count. Only the leading
        /// product token of the user agent counts ("welbetor" of "welbetor/2.0"). /robots.txt itself
        /// is always allowed.
        /// </summary>
        public bool Allowed(string url, string userAgent)
        {
            RuleSet current = rules;
            string path = NormalizePath(GetPath(url, current.BaseUri));
            if (path == "/robots.txt")
            {
                return true;
            }

            Rule? decisive = null;
            foreach (Rule rule in current.GroupsFor(userAgent).SelectMany(group => group.Rules))
            {
                if (!rule.Matches(path))
                {
                    continue;
                }

                if (decisive == null
                    || rule.Pattern.Length > decisive.Pattern.Length
                    || (rule.Pattern.Length == decisive.Pattern.Length && rule.Allow && !decisive.Allow))
                {
                    decisive = rule;
                }
            }

            return decisive?.Allow ?? true;
        }

        // the path and query to test, from a path or an address
        private static string GetPath(string url, Uri? baseUri)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "/";
            }

            if (url.StartsWith('/') && !url.StartsWith("//"))
            {
                int fragment = url.IndexOf('#');
                return fragment >= 0 ? url[..fragment] : url;
            }

            Uri? absolute = null;
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri? parsed)
                && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps))
            {
                absolute = parsed;
            }
            else if (baseUri != null)
            {
                Uri.TryCreate(baseUri, url, out absolute);
            }

            return absolute?.PathAndQuery ?? "/" + url;
        }

        /// <summary>
        /// Brings a path or pattern to one form for comparison (RFC 9309 2.2.2): characters outside
        /// printable ASCII are percent-encoded as UTF-8, escapes of unreserved characters are
        /// decoded, and the hex digits of the other escapes are upper-cased.
        /// </summary>
        private static string NormalizePath(string path)
        {
            StringBuilder normal = new(path.Length);
            for (int i = 0; i < path.Length; i++)
            {
                char c = path[i];
                if (c == '%' && i + 2 < path.Length && Uri.IsHexDigit(path[i + 1]) && Uri.IsHexDigit(path[i + 2]))
                {
                    char decoded = (char)Convert.ToInt32(path.Substring(i + 1, 2), 16);
                    if (IsUnreserved(decoded))
                    {
                        normal.Append(decoded);
                    }
                    else
                    {
                        normal.Append('%').Append(char.ToUpperInvariant(path[i + 1])).Append(char.ToUpperInvariant(path[i + 2]));
                    }

                    i += 2;
                }
                else if (c <= ' ' || c >= '\u007F')
                {
                    int length = char.IsHighSurrogate(c) && i + 1 < path.Length && char.IsLowSurrogate(path[i + 1]) ? 2 : 1;
                    foreach (byte b in Encoding.UTF8.GetBytes(path.Substring(i, length)))
                    {
                        normal.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
                    }

                    i += length - 1;
                }
                else
                {
                    normal.Append(c);
                }
            }

            return normal.ToString();
        }

        private static bool IsUnreserved(char c)
        {
            return char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~';
        }

        // the leading product token, lower-cased: "Googlebot/2.1 (+http://...)" gives "googlebot"
        private static string ProductToken(string userAgent)
        {
            string trimmed = (userAgent ?? string.Empty).Trim();
            if (trimmed.StartsWith('*'))
            {
                return "*";
            }

            int end = 0;
            while (end < trimmed.Length && (char.IsAsciiLetterOrDigit(trimmed[end]) || trimmed[end] is '-' or '_' or '.'))
            {
                end++;
            }

            return trimmed[..end].ToLowerInvariant();
        }

        private static EntryType GetEntryType(string name)
        {
            switch (name.Trim().ToLowerInvariant())
            {
                case "user-agent":
                case "useragent":
                case "user agent":
                    return EntryType.UserAgent;
                case "disallow":
                // misspellings common enough in the wild that crawlers accept them
                case "dissallow":
                case "dissalow":
                case "disalow":
                case "diasllow":
                case "disallaw":
                    return EntryType.Disallow;
                case "allow":
                    return EntryType.Allow;
                case "crawl-delay":
                case "crawldelay":
                case "crawl delay":
                    return EntryType.CrawlDelay;
                case "sitemap":
                case "site-map":
                    return EntryType.Sitemap;
                default:
                    return EntryType.Invalid;
            }
        }

        private sealed class Rule
        {
            private readonly string body;
            private readonly bool anchored;

            public Rule(bool allow, string pattern)
            {
                Allow = allow;
                Pattern = pattern;
                anchored = pattern.EndsWith('$');
                body = anchored ? pattern[..^1] : pattern;
            }

            public bool Allow { get; }

            public string Pattern { get; }

            /// <summary>
            /// Whether the pattern matches the start of <paramref name="path"/>, or all of it when
            /// the pattern ends in '$'. Backtracks to the last '*' only, so it stays linear in
            /// practice and quadratic at worst.
            /// </summary>
            public bool Matches(string path)
            {
                int p = 0;
                int s = 0;
                int starP = -1;
                int starS = 0;
                while (true)
                {
                    if (p == body.Length)
                    {
                        if (!anchored || s == path.Length)
                        {
                            return true;
                        }
                    }
                    else if (body[p] == '*')
                    {
                        starP = p++;
                        starS = s;
                        continue;
                    }
                    else if (s < path.Length && body[p] == path[s])
                    {
                        p++;
                        s++;
                        continue;
                    }

                    if (starP < 0 || starS >= path.Length)
                    {
                        return false;
                    }

                    p = starP + 1;
                    s = ++starS;
                }
            }
        }

        private sealed class Group
        {
            public List<string> Agents { get; } = [];

            public List<Rule> Rules { get; } = [];

            public double? CrawlDelay { get; set; }
        }

        /// <summary>
        /// One parsed file; never changed once built.
        /// </summary>
        private sealed class RuleSet
        {
            public static readonly RuleSet Empty = new(null, [], []);

            private RuleSet(Uri? baseUri, List<Group> groups, List<string> sitemaps)
            {
                BaseUri = baseUri;
                Groups = groups;
                Sitemaps = sitemaps;
            }

            public Uri? BaseUri { get; }

            public IReadOnlyList<Group> Groups { get; }

            public IReadOnlyList<string> Sitemaps { get; }

            public static RuleSet Parse(string content, Uri? baseUri)
            {
                if (content.Length > MaxContentLength)
                {
                    int lastLine = content.LastIndexOfAny(['\r', '\n'], MaxContentLength - 1);
                    content = content[..(lastLine > 0 ? lastLine : MaxContentLength)];
                }

                List<Group> groups = [];
                List<string> sitemaps = [];
                Group? current = null;
                // true while the lines read since the last rule are User-agent lines, so that a
                // further one joins the group they opened instead of opening another
                bool readingAgents = false;

                foreach (string rawLine in content.TrimStart('\uFEFF').Split(["\r\n", "\r", "\n"], StringSplitOptions.None))
                {
                    (EntryType type, string value) = ParseLine(rawLine);
                    switch (type)
                    {
                        case EntryType.UserAgent:
                            if (!readingAgents)
                            {
                                current = new Group();
                                groups.Add(current);
                                readingAgents = true;
                            }

                            string agent = ProductToken(value);
                            if (agent.Length > 0)
                            {
                                current!.Agents.Add(agent);
                            }

                            break;

                        case EntryType.Allow:
                        case EntryType.Disallow:
                            readingAgents = false;
                            // an empty value gives no rule: "Disallow:" allows everything
                            if (current != null && value.Length > 0)
                            {
                                current.Rules.Add(new Rule(type == EntryType.Allow, NormalizePath(value)));
                            }

                            break;

                        case EntryType.CrawlDelay:
                            readingAgents = false;
                            if (current != null
                                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double delay)
                                && delay >= 0 && !double.IsInfinity(delay))
                            {
                                current.CrawlDelay = Math.Max(current.CrawlDelay ?? 0, delay);
                            }

                            break;

                        case EntryType.Sitemap:
                            if (value.Length > 0 && ResolveSitemap(value, baseUri) is { } sitemap && !sitemaps.Contains(sitemap))
                            {
                                sitemaps.Add(sitemap);
                            }

                            break;

                        default:
                            // comments, blank lines, and lines this parser doesn't know leave the
                            // grouping as it was
                            break;
                    }
                }

                return new RuleSet(baseUri, groups, sitemaps);
            }

            /// <summary>
            /// The groups obeyed by <paramref name="userAgent"/>: those of the longest User-agent
            /// value its product token starts with, else those for "*", else none.
            /// </summary>
            public IEnumerable<Group> GroupsFor(string userAgent)
            {
                string token = ProductToken(userAgent);
                string? best = null;
                if (token.Length > 0 && token != "*")
                {
                    foreach (string agent in Groups.SelectMany(group => group.Agents))
                    {
                        if (agent != "*" && token.StartsWith(agent, StringComparison.Ordinal)
                            && (best == null || agent.Length > best.Length))
                        {
                            best = agent;
                        }
                    }
                }

                string chosen = best ?? "*";
                return Groups.Where(group => group.Agents.Contains(chosen));
            }

            private static (EntryType Type, string Value) ParseLine(string line)
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0)
                {
                    return (EntryType.Invalid, string.Empty);
                }

                if (trimmed.StartsWith('#'))
                {
                    return (EntryType.Comment, trimmed[1..].Trim());
                }

                int comment = trimmed.IndexOf('#');
                if (comment >= 0)
                {
                    trimmed = trimmed[..comment];
                }

                int colon = trimmed.IndexOf(':');
                if (colon < 0)
                {
                    return (EntryType.Invalid, string.Empty);
                }

                return (GetEntryType(trimmed[..colon]), trimmed[(colon + 1)..].Trim());
            }

            private static string? ResolveSitemap(string value, Uri? baseUri)
            {
                if (Uri.TryCreate(value, UriKind.Absolute, out Uri? absolute)
                    && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
                {
                    return absolute.AbsoluteUri;
                }

                if (baseUri != null && Uri.TryCreate(baseUri, value, out Uri? resolved))
                {
                    return resolved.AbsoluteUri;
                }

                return null;
            }
        }
    }
}
