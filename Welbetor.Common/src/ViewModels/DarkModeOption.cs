/*
 * Names the theme choices; System, as value 0, is the default.
 */
namespace Welbetor.ViewModels;

public enum DarkModeOption
{
    System,
    Dark,
    Light,
}
