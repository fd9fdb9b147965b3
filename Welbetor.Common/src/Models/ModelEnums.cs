namespace Welbetor.Models;

/// <summary>
/// Stamp direction.
/// </summary>
public enum CrawlSortDirection
{
    /// <summary>
    /// Ascending puts the lowest value of the sort field first.
    /// </summary>
    Ascending,
    Descending
}

/// <summary>
/// Stamp sort field.
/// </summary>
public enum CrawlSortField
{
    /// <summary>
    /// The field a crawl list is ordered by, paired with a direction.
    /// </summary>
    Id,
    Created,
    Modified,
    Complete,
    Timer
}

/// <summary>
/// Send projects in list based on completed status.
/// </summary>
public enum CrawlCompleteStatus
{
    /// <summary>
    /// Crawled site.
    /// </summary>
    Complete,

    /// <summary>
    /// Uncompleted crawl.
    /// </summary>
    Incomplete,

    /// <summary>
    /// All projects.
    /// </summary>
    Any
}
