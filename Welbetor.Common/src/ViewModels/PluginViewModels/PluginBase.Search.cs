using Welbetor.Models;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// The search the content reports read the crawl through: the same query language, collections
/// and stored fields as the Search page.
/// </summary>
public abstract partial class PluginBase
{
    /// <summary>Results fetched per search while paging through all of them.</summary>
    private const uint PaginatePageSize = 100;

    /// <summary>
    /// One page of the project's resources matching <paramref name="query"/> in the collection
    /// named by <paramref name="type"/> ("page", "asset" or "any"), in id order, with the stored
    /// <paramref name="fields"/> ("content", "headers", "links", "assets") attached.
    /// </summary>
    protected async Task<SearchResults> QueryResources(string query, string type, bool external, bool norobots,
        string[] fields, int offset, int limit)
    {
        Project project = await new Models.Projects().GetById(ProjectId)
            ?? throw new InvalidOperationException($"No project has the id {ProjectId}.");

        var search = new Search();
        search.SetProject(project);
        search.SetSearchLimits((uint)limit, (uint)offset);
        return await search.GetResults(query, Api.GetCollectionFromInput(type), external, norobots,
            ResourceSortField.Id, ResourceSortDirection.Ascending, [.. fields]);
    }

    /// <summary>
    /// Every resource matching <paramref name="query"/>, page by page in id order, handed to
    /// <paramref name="callback"/> one at a time.
    /// </summary>
    protected async Task PaginateAll(string query, string type, bool external, bool norobots, List<string> fields,
        Func<SearchResult, Task> callback)
    {
        for (uint offset = 0; ; offset += PaginatePageSize)
        {
            SearchResults results = await QueryResources(query, type, external, norobots, [.. fields], (int)offset, (int)PaginatePageSize);

            foreach (SearchResult result in results.Items)
                await callback(result);

            if (results.Items.Count < PaginatePageSize || offset + PaginatePageSize >= results.Count)
                return;
        }
    }

    /// <summary>
    /// As the other form, with each result's stored resource row alongside it.
    /// </summary>
    protected async Task PaginateAll(string query, string type, bool external, bool norobots, List<string> fields,
        Action<SearchResult, Models.Resource> callback)
    {
        var resources = new Resources();

        for (uint offset = 0; ; offset += PaginatePageSize)
        {
            SearchResults results = await QueryResources(query, type, external, norobots, [.. fields], (int)offset, (int)PaginatePageSize);
            Dictionary<uint, Models.Resource> rows = await resources.FilterByIds([.. results.Items.Select(item => item.Id)]);

            foreach (SearchResult result in results.Items)
            {
                if (rows.TryGetValue(result.Id, out Models.Resource? resource))
                    callback(result, resource);
            }

            if (results.Items.Count < PaginatePageSize || offset + PaginatePageSize >= results.Count)
                return;
        }
    }
}
