/*
 * Project states; zero, the default value, means Unknown.
 */
namespace Welbetor.Models;

public enum ProjectState
{
    Unknown = 0,
    Uninitialized = 1,
    Active = 2,
    Paused = 3,
    Completed = 4
}
