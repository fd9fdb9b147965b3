/*
 * Classifies resources by content kind, from pages and feeds to media, documents and sitemaps;
 * Unknown is the zero default.
 */
namespace Welbetor.Models;

public enum ResourceType
{
    Unknown,
    Page,
    Fixed,
    Feed,
    Frame,
    External,
    Image,
    Audio,
    Video,
    Font,
    CSS,
    Script,
    Blob,
    Text,
    Pdf,
    Doc,
    Sitemap,
    Sheet,
    Deck,
}
