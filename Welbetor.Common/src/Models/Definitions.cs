/*
 * Declares the model enums for resource collections, queuer kinds, sort direction, context and
 * field, project state, resource health and request status groups. All but one start with Unknown,
 * which is value 0 and so the value of any unset field.
 */
namespace Welbetor.Models;

public enum ResourceCollection
{
    Unknown,
    Page,
    Asset,
    Any
}

public enum QueuerTypes
{
    Unknown,
    Page,
    Asset,
    PageSeedDeep,
    PageSeedShallow,
    Sitemap,
}

public enum ResourceSortDirection
{
    Unknown,
    Ascending,
    Descending,
    Random
}

public enum ResourceSortContext
{
    Unknown,
    Resources,
    ResourcesFullText,
}

public enum ResourceSortField
{
    Unknown,
    Id,
    Time,
    Status,
    Url,
    SearchClicks,
    SearchImpressions,
    SearchCtr,
    SearchPosition,
    AnalyticsViews,
    AnalyticsVisits,
    AnalyticsUsers,
}

public enum ProjectState
{
    Unknown,
    Uninitialized,
    Active,
    Paused,
    Completed
}

public enum ResourceHealth
{
    Unknown,
    Ok,
    Error,
}

/// <summary>
/// Here the zero member is Any rather than Unknown, so an unset field of this type reads as Any.
/// </summary>
public enum RequestStatusGroup
{
    Any,
    Ok,
    Error,
}
