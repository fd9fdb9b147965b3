/*
 * Boolean joins for search, And or Or; zero means None.
 */
namespace Welbetor.ViewModels;

public enum SearchBoolean
{
    None = 0,
    And = 1,
    Or = 2
}
