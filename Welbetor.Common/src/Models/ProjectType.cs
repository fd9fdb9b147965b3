/*
 * Names the project kinds, crawled from a URL or from a list; Unknown is the zero default.
 */
namespace Welbetor.Models;

public enum ProjectType
{
    Unknown,
    CrawledUrl,
    CrawledList
}
