using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Welbetor.ViewModels;

namespace Welbetor.Cli;

/// <summary>
/// In-process cache for API <c>GetProjects</c> results. Each process starts with an empty cache,
/// giving in-session deduplication for repeated tool calls.
/// </summary>
public static class ApiCache
{
    private static readonly ConcurrentDictionary<string, JsonObject> cache = new ConcurrentDictionary<string, JsonObject>();

    /// <summary>
    /// Returns project list data, using a cached result when available for the same ids/fields query.
    /// An empty <paramref name="ids"/> list requests all projects.
    /// </summary>
    public static async Task<JsonObject> GetProjects(List<uint> ids, List<string> fields, Api? api = null)
    {
        // A fresh Api is built per call when none is supplied; the cached result does not depend
        // on which instance fetched it.
        api ??= new Api();
        var key = BuildKey(ids, fields);
        if (cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Concurrent misses for the same key may both fetch, and the later result overwrites the
        // earlier one.
        var result = await api.GetProjects(ids, fields);
        cache[key] = result;
        return result;
    }

    /// <summary>
    /// Returns the standard project list (created, modified, urls, type fields, all projects).
    /// Populates the cache for subsequent calls.
    /// </summary>
    public static async Task<JsonObject> GetStandardProjects(Api? api = null)
    {
        api ??= new Api();
        return await GetProjects(new List<uint>(), new List<string>(4) { "created", "modified", "urls", "type" }, api);
    }

    /// <summary>
    /// Clears the cache. Useful in tests or long-running processes to avoid stale data.
    /// </summary>
    public static void Clear()
    {
        cache.Clear();
    }

    /// <summary>
    /// Ids and fields are sorted, and fields lower-cased, so argument order and field case do not
    /// change the key; for example ids [3,1] and fields ["Urls"] give "ids:1,3|fields:urls".
    /// </summary>
    private static string BuildKey(List<uint> ids, List<string> fields)
    {
        var idsKey = ids.Count > 0 ? string.Join(',', ids.Order()) : string.Empty;
        var fieldsKey = fields.Count > 0 ? string.Join(',', fields.Select(f => f.ToLowerInvariant()).Order()) : string.Empty;
        return $"ids:{idsKey}|fields:{fieldsKey}";
    }
}
