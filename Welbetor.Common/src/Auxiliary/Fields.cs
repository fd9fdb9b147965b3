/*
 * A static catalogue of the search and analytics fields a resource can carry, each with its key,
 * family, kind, reader delegate and, for some, a sort column and a query. The lookup dictionaries
 * below are built once from All when the type initializes. Static readonly fields initialize in
 * textual order, so All and QueryWords must stay declared above the lookups that read them.
 * Callers turn a key into a formatted string with GetValue, a typed JSON node with GetJson, or an
 * export column width with ExportWidth, and expand wildcard keys with ExpandWildcards.
 */
using System.Text.Json.Nodes;
using Welbetor.Models;
using Welbetor.ViewModels;

namespace Welbetor.Auxiliary;

/// <summary>
/// The search and analytics fields observable on a resource.
/// </summary>
public static class Fields
{
    /// <summary>The premium field keys.</summary>
    public const string PremiumSearch = "search.clicks";
    /// <summary>
    /// Both premium constants are reused as the Key of their entries in All, so the constants and
    /// the catalogue keep the same spelling.
    /// </summary>
    public const string PremiumAnalytics = "analytics.views";

    /// <summary>
    /// Every field, search then analytics.
    /// </summary>
    public static readonly IReadOnlyList<Field> All =
    [
        new()
        {
            // Keys must be unique, even ignoring case: ByKey and QueriesByKey are built with
            // ToDictionary, which throws on a duplicate and would fail the type's static
            // initialization.
            Key = PremiumSearch,
            Family = AuxiliaryFamily.Search,
            Synopsis = "SERP clicks",
            Kind = FieldKind.Count,
            Read = static auxiliary => auxiliary.SearchClicks,
            Public = true,
            Sort = new FieldSort(ResourceSortField.SearchClicks, "Search Clicks"),
            Query = FieldQuery.Compare(SearchField.SearchClicks, "SearchClicks")
        },
        new()
        {
            Key = "search.impressions",
            Family = AuxiliaryFamily.Search,
            Synopsis = "SERP impressions",
            Kind = FieldKind.Count,
            Read = static auxiliary => auxiliary.SearchImpressions,
            Public = true,
            Sort = new FieldSort(ResourceSortField.SearchImpressions, "Search Impressions"),
            Query = FieldQuery.Compare(SearchField.SearchImpressions, "SearchImpressions")
        },
        new()
        {
            Key = "search.ctr",
            Family = AuxiliaryFamily.Search,
            Synopsis = "search click-through rate",
            Kind = FieldKind.Rate,
            Read = static auxiliary => auxiliary.SearchCtr,
            Public = true,
            Sort = new FieldSort(ResourceSortField.SearchCtr, "Search CTR"),
            Query = FieldQuery.Compare(SearchField.SearchCtr, "SearchCtr")
        },
        new()
        {
            Key = "search.position",
            Family = AuxiliaryFamily.Search,
            Synopsis = "avg search position",
            Kind = FieldKind.Position,
            Read = static auxiliary => auxiliary.SearchPosition,
            Public = true,
            Sort = new FieldSort(ResourceSortField.SearchPosition, "Search Position"),
            Query = FieldQuery.Compare(SearchField.SearchPosition, "SearchPosition")
        },
        new()
        {
            Key = "search.indexed",
            Family = AuxiliaryFamily.Search,
            Synopsis = "indexed when inspected",
            Kind = FieldKind.Bool,
            Read = static auxiliary => auxiliary.SearchIndexed,
            Query = FieldQuery.Indexed
        },
        new()
        {
            Key = "search.coverage",
            Family = AuxiliaryFamily.Search,
            Synopsis = "index coverage",
            Kind = FieldKind.Text,
            Read = static auxiliary => auxiliary.SearchCoverage
        },
        new()
        {
            Key = "search.canonical",
            Family = AuxiliaryFamily.Search,
            Synopsis = "canonical URL",
            Kind = FieldKind.Url,
            Read = static auxiliary => auxiliary.SearchCanonical,
            Query = FieldQuery.CanonicalSelfOrOther
        },
        new()
        {
            Key = "search.crawled",
            Family = AuxiliaryFamily.Search,
            Synopsis = "datetime crawled",
            Kind = FieldKind.Date,
            Read = static auxiliary => auxiliary.SearchCrawled
        },
        new()
        {
            Key = "search.inspected",
            Family = AuxiliaryFamily.Search,
            Synopsis = "date inspected",
            Kind = FieldKind.Date,
            Read = static auxiliary => auxiliary.Inspected,
            Query = FieldQuery.Inspected
        },
        new()
        {
            Key = PremiumAnalytics,
            Family = AuxiliaryFamily.Analytics,
            Synopsis = "page views",
            Kind = FieldKind.Count,
            Read = static auxiliary => auxiliary.AnalyticsViews,
            Public = true,
            Sort = new FieldSort(ResourceSortField.AnalyticsViews, "Analytics Views"),
            Query = FieldQuery.Compare(SearchField.AnalyticsViews, "AnalyticsViews")
        },
        new()
        {
            Key = "analytics.visits",
            Family = AuxiliaryFamily.Analytics,
            Synopsis = "session visits",
            Kind = FieldKind.Count,
            Read = static auxiliary => auxiliary.AnalyticsVisits,
            Public = true,
            Sort = new FieldSort(ResourceSortField.AnalyticsVisits, "Analytics Visits"),
            Query = FieldQuery.Compare(SearchField.AnalyticsVisits, "AnalyticsVisits")
        },
        new()
        {
            Key = "analytics.users",
            Family = AuxiliaryFamily.Analytics,
            Synopsis = "unique users",
            Kind = FieldKind.Count,
            Read = static auxiliary => auxiliary.AnalyticsUsers,
            Public = true,
            Sort = new FieldSort(ResourceSortField.AnalyticsUsers, "Analytics Users"),
            Query = FieldQuery.Compare(SearchField.AnalyticsUsers, "AnalyticsUsers")
        },
        new()
        {
            Key = "analytics.bounce",
            Family = AuxiliaryFamily.Analytics,
            Synopsis = "bounce rate",
            Kind = FieldKind.Rate,
            Read = static auxiliary => auxiliary.AnalyticsBounce
        },
        new()
        {
            Key = "analytics.duration",
            Family = AuxiliaryFamily.Analytics,
            Synopsis = "engaged seconds/visit",
            Kind = FieldKind.Seconds,
            Read = static auxiliary => auxiliary.AnalyticsDuration
        }
    ];

    /// <summary>
    /// The "has data" query words of each service, beside the per-field ones.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, FieldQuery> QueryWords = new Dictionary<string, FieldQuery>
    {
        ["search.data"] = FieldQuery.HasData(SearchField.SearchData, "SearchService"),
        ["analytics.data"] = FieldQuery.HasData(SearchField.AnalyticsData, "AnalyticsService")
    };

    /// <summary>Per-key metadata, shared by every method below.</summary>
    static readonly Dictionary<string, Field> ByKey = All.ToDictionary(static field => field.Key);

    /// <summary>Sortable fields keyed by their column sort, shared by <see cref="ForSort" />.</summary>
    static readonly Dictionary<ResourceSortField, Field> BySortField = All.Where(static field => field.Sort != null)
        .ToDictionary(static field => field.Sort!.Field);

    /// <summary>Query words keyed case-insensitively, shared by <see cref="QueryFor(string)" />.</summary>
    static readonly Dictionary<string, FieldQuery> QueriesByKey = All.Where(static field => field.Query != null)
        .Select(static field => KeyValuePair.Create(field.Key, field.Query!))
        .Concat(QueryWords)
        .ToDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>Query words keyed by their <see cref="SearchField" />, shared by <see cref="QueryFor(SearchField)" />.</summary>
    static readonly Dictionary<SearchField, FieldQuery> QueriesBySearchField = QueriesByKey.Values
        .ToDictionary(static query => query.Field);

    /// <summary>
    /// The public fields, those selectable and shown per resource.
    /// </summary>
    public static readonly IReadOnlyList<Field> Public = [.. All.Where(static field => field.Public)];

    /// <summary>The word selecting every public field of a family.</summary>
    public const string SearchWildcard = "search.*";
    /// <summary>
    /// ExpandWildcards matches these with ordinal ==, so a variant such as "Search.*" is not a
    /// wildcard and passes through as a literal key.
    /// </summary>
    public const string AnalyticsWildcard = "analytics.*";

    /// <summary>The premium column headings.</summary>
    public const string PremiumSearchHeading = "CLICKS";
    /// <summary>
    /// Headings are plain words, separate from the field keys.
    /// </summary>
    public const string PremiumAnalyticsHeading = "VIEWS";
    /// <summary>
    /// The set ignores case, so "clicks" or "Views" count as premium headings.
    /// </summary>
    public static readonly IReadOnlySet<string> PremiumHeadings =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { PremiumSearchHeading, PremiumAnalyticsHeading };

    /// <summary>
    /// True for any catalogued key, public or not. The lookup is ordinal and case-sensitive, unlike
    /// QueryFor(string).
    /// </summary>
    public static bool IsAuxiliary(string key) => ByKey.ContainsKey(key);

    /// <summary>Whether a key is a public field.</summary>
    public static bool IsPublic(string key) => ByKey.TryGetValue(key, out var field) && field.Public;

    /// <summary>The field's short description, empty for an unknown key.</summary>
    public static string Synopsis(string key) => ByKey.TryGetValue(key, out var field) ? field.Synopsis : string.Empty;

    /// <summary>
    /// An unknown key gives false rather than throwing.
    /// </summary>
    public static bool IsNumeric(string key) => ByKey.TryGetValue(key, out var field) && field.Numeric;

    /// <summary>
    /// The fields of the enabled families.
    /// </summary>
    public static List<Field> Available(bool search, bool analytics) =>
        [.. All.Where(field => field.Search ? search : analytics)];

    /// <summary>
    /// The per-resource fields a key expands to: a wildcard is every public field of its family,
    /// everything else stands for itself. Distinct, in order of first appearance.
    /// </summary>
    public static List<string> ExpandWildcards(IEnumerable<string> keys)
    {
        // Example: ["search.ctr", "search.*"] first collects search.ctr, then the four public
        // search fields in catalogue order, giving search.ctr, search.clicks, search.impressions,
        // search.ctr, search.position. Distinct then drops the second search.ctr.
        var expanded = new List<string>();

        // Non-wildcard keys are not checked against the catalogue, so unknown keys come back
        // unchanged.
        foreach (var key in keys)
            if (key == SearchWildcard || key == AnalyticsWildcard)
            {
                // A wildcard that is not the search one must be the analytics one, so one flag
                // picks the family.
                var search = key == SearchWildcard;

                // Only Public fields are added, so search.indexed, search.coverage,
                // analytics.bounce and the other non-public fields never come from a wildcard.
                expanded.AddRange(
                    Public.Where(field => field.Search == search)
                        .Select(static field => field.Key));
            }

            else
                expanded.Add(key);

        // Distinct compares with the default case-sensitive comparer, so keys that differ only in
        // case both remain.
        return [.. expanded.Distinct()];
    }

    /// <summary>The field sorting a results column, if any.</summary>
    public static Field? ForSort(ResourceSortField sortField) =>
        BySortField.GetValueOrDefault(sortField);

    /// <summary>Every query key, the "has data" words included.</summary>
    public static IEnumerable<string> QueryKeys => QueriesByKey.Keys;

    /// <summary>The query keys compared by value.</summary>
    public static IEnumerable<string> ComparatorKeys =>
        QueriesByKey.Where(static entry => entry.Value.Comparators).Select(static entry => entry.Key);

    /// <summary>The query answering a key, if any.</summary>
    public static FieldQuery? QueryFor(string key) => QueriesByKey.GetValueOrDefault(key);

    /// <summary>The query answering a search field, if any.</summary>
    public static FieldQuery? QueryFor(SearchField field) => QueriesBySearchField.GetValueOrDefault(field);

    /// <summary>The observed value of a field on a resource, "" when unobserved.</summary>
    public static string GetValue(ResourceAuxiliary? auxiliary, string key)
    {
        // A null auxiliary and an unknown key both give the same empty string as an unobserved
        // value, so callers cannot tell these cases apart.
        if (auxiliary is null || !ByKey.TryGetValue(key, out var field))
            return string.Empty;

        // Formatting uses the invariant culture, so decimals always use '.'. Rates keep up to four
        // decimals and other doubles one: 0.123456 gives "0.1235" as a rate and 3.14159 gives
        // "3.1" as a position. Dates become UTC ISO text with milliseconds and a trailing Z. Any
        // other type goes through Convert.ToString.
        return field.Read(auxiliary) switch
        {
            null                      => string.Empty,
            long value                => value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            double number             => number.ToString(field.Kind == FieldKind.Rate ? "0.####" : "0.#", System.Globalization.CultureInfo.InvariantCulture),
            bool flag                 => flag ? "true" : "false",
            DateTimeOffset date       => date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
            string text               => text,
            var other                 => Convert.ToString(other, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    /// <summary>The observed value as a JSON node: native JSON types, null when unobserved.</summary>
    public static JsonNode? GetJson(ResourceAuxiliary? auxiliary, string key)
    {
        // As in GetValue, a null auxiliary and an unknown key both read as unobserved, here as
        // null.
        if (auxiliary is null || !ByKey.TryGetValue(key, out var field))
            return null;

        // JSON has no date type, so a date reuses GetValue's UTC ISO string, which calls the
        // field's reader a second time. Unlike GetValue, an unexpected value type gives null
        // rather than converted text.
        return field.Read(auxiliary) switch
        {
            null          => null,
            long value    => JsonValue.Create(value),
            double number => JsonValue.Create(number),
            bool flag     => JsonValue.Create(flag),
            DateTimeOffset => JsonValue.Create(GetValue(auxiliary, key)),
            string text   => JsonValue.Create(text),
            _             => null
        };
    }

    /// <summary>
    /// Indexes ByKey directly, so an unknown key throws KeyNotFoundException, unlike the forgiving
    /// lookups above. A URL column takes the caller's average URL length, and Count, like any kind
    /// not listed, gets 6.
    /// </summary>
    public static long ExportWidth(string key, long urlAverage) => ByKey[key].Kind switch
    {
        FieldKind.Url                                      => urlAverage,
        FieldKind.Bool or FieldKind.Date                   => 25,
        FieldKind.Text                                     => 24,
        FieldKind.Rate or FieldKind.Position or FieldKind.Seconds => 8,
        _ => 6
    };
}
