/*
 * Names the kinds of robots.txt line; Invalid is 0, so it is the default.
 */
namespace Robots.Model
{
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
}
