namespace Welbetor.Cli;

/// <summary>
/// The column sets of the console tables. The Table constructor writes each column's
/// ComputedWidth, so a set holds the widths of the table built from it last.
/// </summary>
public static class TableColumns
{
    /// <summary>
    /// A project row, as <c>ConsoleUtils.ProjectsTableGetRows</c> builds it: id, type, name, first
    /// url (with "(+N more)"), then the page and asset counts of the latest crawl.
    /// </summary>
    public static readonly TableColumn[] Project =
    [
        new("ID", ColumnAlign.Left, RenderStyle.Id),
        new("Type", ColumnAlign.Left, RenderStyle.Type),
        new("Name", ColumnAlign.Left, RenderStyle.Name),
        new("URL", ColumnAlign.Left, RenderStyle.Url),
        new("Pages", ColumnAlign.Right, RenderStyle.Num),
        new("Assets", ColumnAlign.Right, RenderStyle.Num),
    ];

    /// <summary>
    /// A crawl row, as <c>CrawlResultRenderer</c> builds it: crawl id, project id, last write
    /// (UTC, to the minute), complete, duration, then the page and asset counts.
    /// </summary>
    public static readonly TableColumn[] Crawl =
    [
        new("ID", ColumnAlign.Left, RenderStyle.Id),
        new("Project", ColumnAlign.Left, RenderStyle.ProjectId),
        new("Modified", ColumnAlign.Left, RenderStyle.Modified),
        new("Complete", ColumnAlign.Left, RenderStyle.Default),
        new("Time", ColumnAlign.Right, RenderStyle.Num),
        new("Pages", ColumnAlign.Right, RenderStyle.Num),
        new("Assets", ColumnAlign.Right, RenderStyle.Num),
    ];
}
