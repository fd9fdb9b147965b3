/*
 * Names the kinds of plugin; Unknown is 0, so it is the default.
 */
namespace Welbetor.Models;

public enum PluginType
{
    Unknown,
    Core,
    Http,
}
