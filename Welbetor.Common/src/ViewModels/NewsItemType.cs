/*
 * Names the two kinds of news item; Story is 0, so it is the default.
 */
namespace Welbetor.ViewModels;

public enum NewsItemType
{
    Story,
    Promotion,
}
