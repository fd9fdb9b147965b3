/*
 * Search comparison operators; Like is zero, the default value.
 */
namespace Welbetor.ViewModels;

public enum SearchOperator
{
    Like = 0,
    Equals = 1,
    Match = 2,
    GreaterThan = 3,
    LessThan = 4,
    GreaterThanOrEqual = 5,
    LessThanOrEqual = 6,
    In = 7
}
