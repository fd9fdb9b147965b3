/*
 * Names the states a project icon can show; Disabled is 0, so it is the default.
 */
namespace Welbetor.ViewModels;

public enum ProjectIconStatus
{
    Disabled,
    Ok,
    Error
}
