/*
 * Queued item kinds, page or asset; zero means Unknown.
 */
namespace Welbetor.Models;

public enum QueuerTypes
{
    Unknown = 0,
    Page = 1,
    Asset = 2
}
