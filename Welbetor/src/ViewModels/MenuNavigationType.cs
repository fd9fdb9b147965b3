/*
 * Menu destinations; Back is zero, the default value.
 */
namespace Welbetor.ViewModels;

public enum MenuNavigationType
{
    Back = 0,
    Projects = 1,
    Crawler = 2,
    Search = 3,
    Resource = 4,
    Reports = 5,
    Options = 6
}
