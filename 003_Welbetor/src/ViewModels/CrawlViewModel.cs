namespace Welbetor.ViewModels;

internal enum CrawlTarget
{
    Project,
    Search,
    Analytics,
    Inspect,
    // Other names callers give the same targets: the full crawl, and the two services.
    Crawl = Project,
    Store = Project,
    Site = Project,
    None = Project,
    Gsc = Search,
    Ga = Analytics,
}
