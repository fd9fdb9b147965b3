/*
 * Resource health, Ok or Error; zero, the default, means Unknown.
 */
namespace Welbetor.Models;

public enum ResourceHealth
{
    Unknown = 0,
    Ok = 1,
    Error = 2
}
