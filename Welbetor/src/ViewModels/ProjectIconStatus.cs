/*
 * Project icon states; zero, the default value, means Disabled.
 */
namespace Welbetor.ViewModels;

public enum ProjectIconStatus
{
    Disabled = 0,
    Ok = 1,
    Error = 2
}
