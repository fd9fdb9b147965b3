/*
 * Resource kinds numbered implicitly: Unknown 0, Page 1, through Doc 15.
 */
namespace Welbetor.Models;

public enum ResourceType
{
    Unknown = 0,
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
    Doc
};
