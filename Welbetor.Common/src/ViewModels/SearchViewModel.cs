/*
 * Declares the vocabulary of search queries: the fields a term can target, how a field's value is
 * typed, boolean joins between terms and comparison operators.
 */
namespace Welbetor.ViewModels;

public enum SearchField
{
    Fulltext,
    LinkedTo,
    LinkedFrom,
    Headers,
    Name,
    NameExploded,
    Href,
    QHref,
    HrefExploded,
    Content,
    Redirect,
    NoRobots,
    Status,
    Size,
    Time,
    Links,
    Assets,
    AssetsHealth,
    LinksHealth,
    Type,
    Id,
    SearchClicks,
    SearchImpressions,
    SearchCtr,
    SearchPosition,
    SearchData,
    SearchIndexed,
    SearchCanonical,
    SearchInspected,
    AnalyticsViews,
    AnalyticsVisits,
    AnalyticsUsers,
    AnalyticsData,
    /// <summary>
    /// Unparseable sits last, so adding a member before it changes its numeric value.
    /// </summary>
    Unparseable,
}

public enum SearchFieldType
{
    Search,
    Text,
    Numeric,
    Boolean,
    Field
}

public enum SearchBoolean
{
    None,
    And,
    Or,
    Not,
    /// <summary>
    /// OrNot combines Or with Not in one join; None is 0 and so holds when no join is set.
    /// </summary>
    OrNot
}

public enum SearchOperator
{
    Like,
    Equals,
    Match,
    GreaterThan,
    LessThan,
    GreaterThanOrEqual,
    LessThanOrEqual,
    In,
    NotEquals
}
