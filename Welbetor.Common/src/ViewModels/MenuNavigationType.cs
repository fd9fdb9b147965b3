/*
 * Names menu navigation targets; Back is 0 and so the default, while Unknown comes last.
 */
namespace Welbetor.ViewModels;

public enum MenuNavigationType
{
    Back,
    Projects,
    Crawler,
    Search,
    Resource,
    Reports,
    Options,
    Unknown
}
