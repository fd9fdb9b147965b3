namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// A table of the crawl history report: headings, the headings whose cells are numbers, and the
/// rows, one list of cells each.
/// </summary>
public class HistoryTable
{
    public List<string> Headings { get; init; } = [];

    public List<string> NumericHeadings { get; init; } = [];

    public List<List<string>> Rows { get; init; } = [];
}

/// <summary>
/// The crawl history of a project as the History page shows it: the tables and, for pages and
/// assets, charts of status counts, download times and sizes across the completed crawls.
/// </summary>
public class HistoryReport
{
    /// <summary>Whether there was at least one completed crawl to report on.</summary>
    public bool HasData { get; init; }

    /// <summary>Status counts per crawl and resource type.</summary>
    public HistoryTable StatusTable { get; init; } = new();

    /// <summary>Median and 90th percentile download times per crawl and resource type.</summary>
    public HistoryTable TimingTable { get; init; } = new();

    /// <summary>Median and 90th percentile sizes per crawl and resource type.</summary>
    public HistoryTable SizeTable { get; init; } = new();

    /// <summary>One row per crawl: when it completed and how many pages and assets it found.</summary>
    public HistoryTable CrawlTable { get; init; } = new();

    public string PageCountsSvg { get; init; } = string.Empty;

    public string AssetCountsSvg { get; init; } = string.Empty;

    public string PageTimingsSvg { get; init; } = string.Empty;

    public string AssetTimingsSvg { get; init; } = string.Empty;

    public string PageSizesSvg { get; init; } = string.Empty;

    public string AssetSizesSvg { get; init; } = string.Empty;
}
