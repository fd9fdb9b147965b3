/*
 * Search field value kinds; zero, the default value, means Search.
 */
namespace Welbetor.ViewModels;

public enum SearchFieldType
{
    Search = 0,
    Text = 1,
    Numeric = 2,
    Boolean = 3,
    Field = 4
}
