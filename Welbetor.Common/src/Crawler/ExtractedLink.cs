namespace Welbetor.Crawler;

/// <summary>
/// Reason extracted link from document was not made available as a valid url.
/// </summary>
public enum ExtractedLinkStatus
{
    /// <summary>
    /// Only Valid is usable; the rest give why a link was set aside.
    /// </summary>
    Valid,
    Ignore,
    MalformedNonHttp,
    NoFollow,
    ExternalNoRobots
}


/// <summary>
/// Kind of sitemap being parsed.
/// </summary>
public enum SitemapKind
{
    /// <summary>
    /// The root element is not urlset or sitemapindex.
    /// </summary>
    Unknown,

    /// <summary>
    /// The root element is a url set.
    /// </summary>
    UrlSet,

    /// <summary>
    /// The root element is a sitemap index.
    /// </summary>
    Index
}
