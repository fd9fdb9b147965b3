/*
 * Names what a crawl can target; Project is 0, so it is the default.
 */
namespace Welbetor.ViewModels;

internal enum CrawlTarget
{
    Project,
    Search,
    Analytics,
    Inspect,
}
