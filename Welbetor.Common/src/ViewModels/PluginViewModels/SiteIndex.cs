using Welbetor.Models;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// The whole crawl as the site-wide Issues list checks see it, once every page has been checked:
/// the resources with their page summaries, what the pages load, robots.txt, the fetched
/// sitemaps, and the search and analytics data linked to the project. The driver that runs the
/// checks builds it; the checks only read it, apart from <see cref="AddOnce"/>.
/// </summary>
internal sealed class SiteIndex
{
    private readonly Dictionary<string, ResourceInfo> byHref = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ResourceInfo> byUrl = new(StringComparer.Ordinal);
    private readonly HashSet<(IssueDefinition Issue, ResourceInfo Resource)> reported = [];

    /// <param name="resources">Every resource of the crawl, internal and external, placeholders
    /// included.</param>
    /// <param name="seedUrl">The project's start URL, which needs no inlinks.</param>
    /// <param name="now">The time the checks treat as now, e.g. for future sitemap dates.</param>
    public SiteIndex(IEnumerable<ResourceInfo> resources, string seedUrl, DateTimeOffset now)
    {
        Resources = [.. resources];
        SeedUrl = seedUrl;
        Now = now;

        foreach (var resource in Resources)
        {
            // The first resource stored for an address wins, as the crawler stores each href once.
            byHref.TryAdd(resource.Href, resource);

            // A redirect's final address belongs to whatever was fetched there, not to the
            // redirect itself.
            if (!resource.Redirect)
                byUrl.TryAdd(resource.Url, resource);
        }
    }

    /// <summary>
    /// Every resource of the crawl.
    /// </summary>
    public IReadOnlyList<ResourceInfo> Resources { get; }

    /// <summary>
    /// The project's start URL.
    /// </summary>
    public string SeedUrl { get; }

    /// <summary>
    /// The time the checks treat as now.
    /// </summary>
    public DateTimeOffset Now { get; }

    /// <summary>
    /// The site's robots.txt, or null when the crawl did not fetch one.
    /// </summary>
    public SiteRobots? Robots { get; init; }

    /// <summary>
    /// Search and analytics data of crawled resources, by resource id.
    /// </summary>
    public IReadOnlyDictionary<uint, ResourceAuxiliary> Auxiliary { get; init; } = new Dictionary<uint, ResourceAuxiliary>();

    /// <summary>
    /// Search and analytics data of URLs the crawl never reached.
    /// </summary>
    public IReadOnlyList<ResourceAuxiliary> AuxiliaryOrphans { get; init; } = [];

    /// <summary>
    /// Every fetched sitemap: its resource and its body.
    /// </summary>
    public List<KeyValuePair<ResourceInfo, string>> Sitemaps { get; } = [];

    /// <summary>
    /// The addresses pages load as subresources of any kind, resolved and without fragment.
    /// </summary>
    public HashSet<string> AssetUrls { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The addresses pages load as images (img, input type="image").
    /// </summary>
    public HashSet<string> ImageUrls { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The addresses pages need to render: stylesheets and scripts.
    /// </summary>
    public HashSet<string> RenderUrls { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The resource stored for <paramref name="url"/>: the one requested at that address, or else
    /// the one served there without a redirect. Null for a blank address or one the crawl does not
    /// have.
    /// </summary>
    public ResourceInfo? Find(string? url)
    {
        if (string.IsNullOrEmpty(url))
            return null;

        return byHref.TryGetValue(url, out var resource) || byUrl.TryGetValue(url, out resource)
            ? resource
            : null;
    }

    /// <summary>
    /// Reports <paramref name="issue"/> on <paramref name="resource"/> unless this index has
    /// already reported it there, so a URL listed in several sitemaps is reported once.
    /// </summary>
    public void AddOnce(IssueSink sink, IssueDefinition issue, ResourceInfo resource, string detail)
    {
        if (reported.Add((issue, resource)))
            sink.Add(issue, resource, 1, detail);
    }
}
