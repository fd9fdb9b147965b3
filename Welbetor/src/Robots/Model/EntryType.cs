/*
 * Robots file line kinds; Invalid, listed first, is the zero default.
 */
namespace Robots.Model;

public enum EntryType
{
    Invalid,
    Comment,
    UserAgent,
    Disallow,
    Allow,
    CrawlDelay,
    Sitemap
}
