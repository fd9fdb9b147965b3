/*
 * Plugin kinds; zero, the default value, means Unknown.
 */
namespace Welbetor.Models;

public enum PluginType
{
    Unknown = 0,
    Core = 1,
    Http = 2
}
