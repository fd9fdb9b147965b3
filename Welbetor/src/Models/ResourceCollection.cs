/*
 * Resource sets, Page, Asset or Any; zero means Unknown.
 */
namespace Welbetor.Models;

public enum ResourceCollection
{
    Unknown = 0,
    Page = 1,
    Asset = 2,
    Any = 3
}
