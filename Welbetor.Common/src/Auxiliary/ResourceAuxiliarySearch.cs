namespace Welbetor.Auxiliary;


/// <summary>
/// Gsc and Bing belong to the search family, Ga and Matomo to analytics.
/// </summary>
public enum AuxiliaryService
{
    Gsc,
    Bing,
    Ga,
    Matomo
}


public enum AuxiliaryFamily
{
    /// <summary>
    /// What a search engine reports about a site and its pages.
    /// </summary>
    Search,

    /// <summary>
    /// What was observed of people arriving there.
    /// </summary>
    Analytics,
}


public enum AuxiliaryFailure
{
    /// <summary>
    /// Nothing has been granted, so there is nothing to ask.
    /// </summary>
    NotConfigured,

    /// <summary>
    /// What is stored has stopped working, and the grant has to be given again.
    /// </summary>
    Unauthorized,

    /// <summary>
    /// The account behind the grant has no access to what is being asked for.
    /// </summary>
    Forbidden,

    /// <summary>
    /// The provider is throttling, or the daily allowance is used up.
    /// </summary>
    Quota,

    /// <summary>
    /// The provider itself is not answering.
    /// </summary>
    Unavailable,
}


/// <summary>
/// The kind of value a reported field holds.
/// </summary>
public enum FieldKind
{
    Count,
    Rate,
    Position,
    Seconds,
    Bool,
    Text,
    Url,
    Date
}


/// <summary>
/// None stands for no service linked, so its zero value is the default.
/// </summary>
public enum SearchType
{
    None,
    Gsc,
    Bing
}


/// <summary>
/// None stands for no service linked, so its zero value is the default.
/// </summary>
public enum AnalyticsType
{
    None,
    Ga,
    Matomo
}
