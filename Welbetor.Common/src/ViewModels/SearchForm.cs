/*
 * Holds the settings of a resource search: the query, the resource collection, two include flags,
 * the sort field and direction, and the paging offset. The constructor calls `Reset`, so a new
 * form starts with the same defaults as a reset one. The sort option lists, display names and the
 * current sort value all come from `SearchSortHelper`.
 */
using System.Collections.Specialized;
using Welbetor.Models;

namespace Welbetor.ViewModels;

public class SearchForm
{
    public string Query { get; set; } = string.Empty;

    public SearchForm()
    {
        Reset();
    }

    public ResourceCollection ResourceCollection { get; set; }
    public bool IncludeExternal { get; set; }
    public bool IncludeNoRobots { get; set; }
    public ResourceSortField SortField { get; set; }
    public ResourceSortDirection SortDirection { get; set; }
    public uint Offset { get; set; }

    public void Reset()
    {
        // Defaults are pages only, external resources included, no-robots resources excluded,
        // sorted by id ascending, an empty query and offset 0.
        ResourceCollection = ResourceCollection.Page;
        IncludeExternal = true;
        IncludeNoRobots = false;
        SortField = ResourceSortField.Id;
        SortDirection = ResourceSortDirection.Ascending;
        Query = string.Empty;
        Offset = 0;
    }

    public List<ResourceCollection> GetResourceCollections()
    {
        return SearchSortHelper.GetResourceCollections();
    }

    public string GetSortablesDisplayName(ResourceSortField input)
    {
        return SearchSortHelper.GetSortablesDisplayName(input);
    }

    public OrderedDictionary GetSortables()
    {
        return SearchSortHelper.GetSortableOptions(false, false, false);
    }

    public string GetCurrentSortableValue()
    {
        // Looks up the option value for the current SortField and SortDirection pair, so both must
        // be set together.
        return SearchSortHelper.GetSortableOptionValue(SortField, SortDirection)!;
    }
}
