/*
 * Issue severities run from Notice (0) to High (3), followed by the categories an issue can belong
 * to.
 */
namespace Welbetor.ViewModels.PluginViewModels;

public enum IssueLevel
{
    Notice,
    Low,
    Medium,
    High
}

public enum IssueCategory
{
    Crawl,
    Indexing,
    Content,
    Structured,
    Language,
    Performance,
    Accessibility
}
