namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// The site's robots.txt as the Issues list checks see it: the resource the crawl stored for it,
/// whether it could be read, and its rules.
/// </summary>
internal sealed class SiteRobots
{
    /// <param name="file">The resource stored for /robots.txt.</param>
    /// <param name="body">Its body, or null when the crawl kept none.</param>
    public SiteRobots(ResourceInfo file, string? body)
    {
        File = file;
        // Search engines treat a server error, a rate limit or a failed request as "everything
        // disallowed", not as "no rules".
        Unreachable = file.IsRequestFailure || file.Status is 429 or (>= 500 and < 600);
        // A 4xx means no rules; only a file that was served can hold any.
        Rules = !Unreachable && file.IsOk && body is not null ? new RobotsRules(body) : null;
    }

    /// <summary>
    /// The resource stored for /robots.txt.
    /// </summary>
    public ResourceInfo File { get; }

    /// <summary>
    /// Whether robots.txt could not be read for a reason crawlers treat as "disallow everything".
    /// </summary>
    public bool Unreachable { get; }

    /// <summary>
    /// The rules, or null when the file was not served (a 4xx, or unreachable).
    /// </summary>
    public RobotsRules? Rules { get; }

    /// <summary>
    /// The rule that keeps <paramref name="agent"/> from <paramref name="url"/>, or null when it
    /// may fetch it. Only URLs of the robots file's own scheme, host and port are covered.
    /// </summary>
    public RobotsRule? Disallowing(string agent, string url)
    {
        if (Rules is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !Uri.TryCreate(File.Href, UriKind.Absolute, out var robots) ||
            Uri.Compare(uri, robots, UriComponents.SchemeAndServer, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return null;
        }

        return Rules.Disallowing(agent, RobotsRules.Normalize(uri.PathAndQuery));
    }

    /// <summary>
    /// The rule that keeps this crawler (<see cref="IssuesListCatalog.RobotsCrawlerAgent"/>) from
    /// <paramref name="href"/>, worded for a detail line (<c>the rule "Disallow: /css/" at line
    /// 4</c>), or null when none does.
    /// </summary>
    public string? BlockingRule(string href) =>
        Disallowing(IssuesListCatalog.RobotsCrawlerAgent, href) is { } rule
            ? $"the rule \"{rule.Text}\" at line {rule.Line}"
            : null;
}
