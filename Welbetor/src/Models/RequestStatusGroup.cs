/*
 * Request outcome groups, Ok or Error; zero, the default, means Any.
 */
namespace Welbetor.Models;

public enum RequestStatusGroup
{
    Any = 0,
    Ok = 1,
    Error = 2
}
