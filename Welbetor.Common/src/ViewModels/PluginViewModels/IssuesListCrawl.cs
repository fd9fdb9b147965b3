/*
 * Builds the resource list the Issues list checks use, from two queries per project: Resources
 * gives the stored fields, and ResourcesFullText gives the headers and the link and asset lists.
 * Inlink counts from the second query are joined back to resources by Href. Redirect hops come
 * from ResourcesRedirects for the rows flagged as redirects. ReadBodies is a separate streaming
 * pass that hands each stored body to a callback while the reader stays open.
 */
using Welbetor.Models;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// Reads a project's stored crawl for <see cref="IssuesListPlugin"/>: the resources with their
/// redirect hops and inlinks, then the stored bodies one at a time, so no more than one document
/// is held at once.
/// </summary>
internal static class IssuesListCrawl
{
    /// <summary>
    /// Every resource of the project, in the order the crawl stored them, with its headers,
    /// redirect hops, and how many crawled pages link to it or load it.
    /// </summary>
    public static async Task<List<ResourceInfo>> LoadResources(Project project)
    {
        // Rows are buffered as plain tuples, because a ResourceInfo can only be built once inlinks
        // and hops are known, at the end.
        List<(uint Id, string Name, string Href, string Url, int Status, ResourceCollection Collection, ResourceType Type,
            bool External, bool Redirect, uint Size, uint Transferred, uint Time)> rows = [];

        const string resourcesCommandText = @"
                SELECT Id, Name, Href, Url, Status, Collection, Type, External, Redirect, Size, Transferred, Time
                FROM Resources
                WHERE Project = @project
                ORDER BY Id
            ;";

        using (var connection = await Database.Instance.GetPooledConnection())
        using (var queryCommand = Database.Instance.GetPooledCommand(connection, resourcesCommandText))
        {
            queryCommand.Command.Parameters.AddWithValue("@project", project.Id);
            using var reader = await queryCommand.Command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Integer columns are read with GetInt32 and cast to uint; the External and
                // Redirect flags are true for any positive value.
                rows.Add(((uint)reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.GetInt32(4), (ResourceCollection)reader.GetInt32(5), (ResourceType)reader.GetInt32(6),
                    reader.GetInt32(7) > 0, reader.GetInt32(8) > 0, (uint)reader.GetInt32(9), (uint)reader.GetInt32(10),
                    (uint)reader.GetInt32(11)));
            }
        }

        // Maps each Id to its final Url, which names the referring page in the inlink pass;
        // ToDictionary throws if an Id repeats.
        Dictionary<uint, string> urlsById = rows.ToDictionary(row => row.Id, row => row.Url);

        // Each page counts once for each address it links to or loads, whatever the number of
        // links; the first page by crawl order is the one a detail line names.
        Dictionary<uint, string> headersById = [];
        Dictionary<string, (int Count, string First)> inlinks = new(StringComparer.Ordinal);
        // Keyed and sorted by source id, so the first source to reach a target is the one with the
        // lowest id, in line with the ORDER BY Id above.
        SortedDictionary<uint, HashSet<string>> targetsBySource = [];

        const string fulltextCommandText = @"
                SELECT Id, Headers, Links, Assets
                FROM ResourcesFullText
                WHERE Project = @project
            ;";

        using (var connection = await Database.Instance.GetPooledConnection())
        using (var queryCommand = Database.Instance.GetPooledCommand(connection, fulltextCommandText))
        {
            queryCommand.Command.Parameters.AddWithValue("@project", project.Id);
            using var reader = await queryCommand.Command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var id = (uint)reader.GetInt32(0);
                // A NULL Headers column becomes empty, and a resource with no full-text row gets
                // empty headers further down.
                headersById[id] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);

                HashSet<string> targets = new(StringComparer.Ordinal);
                // Links and Assets are merged into one set per page, so an address that is linked
                // twice, or both linked and loaded, counts once for that page.
                foreach (string target in Models.Resource.CleanFulltextList(reader.IsDBNull(2) ? string.Empty : reader.GetString(2))
                    .Concat(Models.Resource.CleanFulltextList(reader.IsDBNull(3) ? string.Empty : reader.GetString(3))))
                {
                    // Absolute addresses pass through WithoutFragment; text that does not parse as
                    // absolute is kept trimmed as written, and it only matches a resource whose
                    // Href is that exact text.
                    targets.Add(Uri.TryCreate(target.Trim(), UriKind.Absolute, out Uri? uri)
                        ? IssuesListChecks.WithoutFragment(uri)
                        : target.Trim());
                }

                // Pages with no targets are left out, so they can never become a first referrer.
                if (targets.Count > 0)
                    targetsBySource[id] = targets;
            }
        }

        foreach (var (source, targets) in targetsBySource)
        {
            // A full-text row with no matching Resources row adds no inlinks.
            if (!urlsById.TryGetValue(source, out string? sourceUrl))
                continue;

            foreach (string target in targets)
            {
                // Example: page 3 links to an address twice and page 7 links to it once. Page 3's
                // set holds it once, giving (1, page 3's Url), and page 7 then makes it (2, page
                // 3's Url).
                inlinks[target] = inlinks.TryGetValue(target, out var known)
                    ? (known.Count + 1, known.First)
                    : (1, sourceUrl);
            }
        }

        List<uint> redirected = [.. rows.Where(row => row.Redirect).Select(row => row.Id)];
        // Only resources flagged as redirects are looked up; every other resource gets an empty
        // hop list below.
        Dictionary<uint, List<ResourceRedirect>> hops = await new ResourcesRedirects().FilterByResources(redirected);

        List<ResourceInfo> resources = new(rows.Count);
        foreach (var row in rows)
        {
            // When the Href has no entry, linked stays at its default, giving Inlinks 0 and a null
            // FirstReferrer.
            inlinks.TryGetValue(row.Href, out var linked);

            // Hops are sorted by Step and given as absolute URIs.
            resources.Add(new ResourceInfo
            {
                Id = row.Id,
                Name = row.Name,
                Href = row.Href,
                Url = row.Url,
                Status = row.Status,
                Collection = row.Collection,
                Type = row.Type,
                External = row.External,
                Redirect = row.Redirect,
                Headers = headersById.GetValueOrDefault(row.Id, string.Empty),
                Size = row.Size,
                Transferred = row.Transferred,
                Time = row.Time,
                Hops = hops.TryGetValue(row.Id, out var steps)
                    ? [.. steps.OrderBy(step => step.Step).Select(step => step.Url.AbsoluteUri)]
                    : [],
                Inlinks = linked.Count,
                FirstReferrer = linked.First,
            });
        }

        return resources;
    }

    /// <summary>
    /// Hands every stored body of the project to <paramref name="read"/> with its resource id,
    /// one at a time.
    /// </summary>
    public static async Task ReadBodies(uint project, Action<uint, string> read)
    {
        // There is no ORDER BY, so bodies arrive in whatever order the database returns them, and
        // callers match them by id.
        const string bodiesCommandText = @"
                SELECT Id, Content
                FROM ResourcesFullText
                WHERE Project = @project
            ;";

        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, bodiesCommandText);
        queryCommand.Command.Parameters.AddWithValue("@project", project);
        using var reader = await queryCommand.Command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The callback runs synchronously inside the read loop while the connection is open; a
            // NULL Content is passed as an empty string.
            read((uint)reader.GetInt32(0), reader.IsDBNull(1) ? string.Empty : reader.GetString(1));
        }
    }
}
