using System.Collections.Specialized;
using Welbetor.Models;

namespace Welbetor.ViewModels;

/// <summary>
/// The sort of a resource search as one option value: a field for ascending, "-field" for
/// descending and "?" for random order, as the command line, the MCP tools and the search page
/// all write it. A linked-service sort is named by its field key, "search.clicks".
/// </summary>
public static class SearchSortHelper
{
    private static readonly (ResourceSortField Field, string Value, string Label)[] CoreSortables =
    [
        (ResourceSortField.Id, "id", "Id"),
        (ResourceSortField.Time, "time", "Time"),
        (ResourceSortField.Status, "status", "Status"),
        (ResourceSortField.Url, "url", "URL"),
    ];

    public const string RandomOptionValue = "?";

    /// <summary>
    /// The field and direction an option value names; anything unknown is the default, id
    /// ascending (crawl order).
    /// </summary>
    public static (ResourceSortField field, ResourceSortDirection direction) GetSortableSplitProperties(string value)
    {
        value = (value ?? string.Empty).Trim();
        if (value == RandomOptionValue)
        {
            return (ResourceSortField.Id, ResourceSortDirection.Random);
        }

        ResourceSortDirection direction = value.StartsWith('-') ? ResourceSortDirection.Descending : ResourceSortDirection.Ascending;
        string name = value.TrimStart('-');
        foreach (var sortable in CoreSortables)
        {
            if (string.Equals(sortable.Value, name, StringComparison.OrdinalIgnoreCase))
            {
                return (sortable.Field, direction);
            }
        }

        Auxiliary.Field? auxiliary = Auxiliary.Fields.All.FirstOrDefault(field => field.Sort != null && string.Equals(field.Key, name, StringComparison.OrdinalIgnoreCase));
        return auxiliary != null ? (auxiliary.Sort!.Field, direction) : (ResourceSortField.Id, ResourceSortDirection.Ascending);
    }

    /// <summary>
    /// The option value of a field and direction, "-time" for time descending; null for a field
    /// no option sorts by.
    /// </summary>
    public static string? GetSortableOptionValue(ResourceSortField field, ResourceSortDirection direction)
    {
        if (direction == ResourceSortDirection.Random)
        {
            return RandomOptionValue;
        }

        string? name = CoreSortables.Where(sortable => sortable.Field == field).Select(sortable => sortable.Value).FirstOrDefault()
            ?? Auxiliary.Fields.ForSort(field)?.Key;
        return name == null ? null : (direction == ResourceSortDirection.Descending ? "-" : string.Empty) + name;
    }

    /// <summary>
    /// The options a sort select offers, label to value, each field ascending then descending.
    /// The linked-service sorts come only for the families the project has data of, and random
    /// order only when asked for.
    /// </summary>
    public static OrderedDictionary GetSortableOptions(bool includeRandom, bool search, bool analytics)
    {
        OrderedDictionary options = new();
        foreach (var sortable in CoreSortables)
        {
            AddOptions(options, sortable.Field, sortable.Label);
        }

        foreach (Auxiliary.Field field in Auxiliary.Fields.All.Where(field => field.Sort != null && (field.Search ? search : analytics)))
        {
            AddOptions(options, field.Sort!.Field, field.Sort.Label);
        }

        if (includeRandom)
        {
            options.Add("Random", RandomOptionValue);
        }

        return options;
    }

    public static string GetSortablesDisplayName(ResourceSortField field)
    {
        return CoreSortables.Where(sortable => sortable.Field == field).Select(sortable => sortable.Label).FirstOrDefault()
            ?? Auxiliary.Fields.ForSort(field)?.Sort?.Label
            ?? field.ToString();
    }

    /// <summary>
    /// The collections a search can be limited to, Unknown left out.
    /// </summary>
    public static List<ResourceCollection> GetResourceCollections()
    {
        return Enum.GetValues<ResourceCollection>().Where(collection => collection != ResourceCollection.Unknown).ToList();
    }

    private static void AddOptions(OrderedDictionary options, ResourceSortField field, string label)
    {
        options.Add(label + " ascending", GetSortableOptionValue(field, ResourceSortDirection.Ascending));
        options.Add(label + " descending", GetSortableOptionValue(field, ResourceSortDirection.Descending));
    }
}
