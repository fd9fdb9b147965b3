namespace Welbetor.ViewModels;

internal enum CrawlTarget
{
    Project,
    Search,
    Analytics,
    Inspect
}

/// <summary>
/// None is zero, so a default CrawlModeRefusal is None.
/// </summary>
internal enum CrawlModeRefusal
{
    None,
    Invalid,
    AlreadyRunning,
    NotCrawled,
    NothingToDo,
}
