/*
 * Builds a table of broken URLs for one project and the pages that reference them. Process reads
 * every resource with a status of 400 or more into a list and maps each href to its position, then
 * loads every resource URL by id. It then scans each page's stored links and assets, gathering
 * referring page ids per broken entry, and emits one row per referrer. RunAsync only copies the
 * arguments into the properties before calling Process, so callers can also set them directly.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Welbetor.Models;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// Lists the broken links of a crawl: every URL that answered with an error, internal or
/// external, once for each crawled page that links to it or loads it.
/// </summary>
public class LinkCheckPlugin : PluginBase
{
    public override string Name => "linkcheck";
    public override string PluginUrl => "/reports/linkcheck/";
    public override string Title => "Link Check";
    public override string Category => "Utility";
    public override string Version => "2.0.0";
    public override string Author => "WelbeTor";
    public override string Synopsis => "Clean up link rot for a better end-user experience.";
    public override string Description =>
        """
        Broken links frustrate visitors and waste the time search engines spend on your site. Link Check lists every internal and external URL the crawl found broken, with its HTTP status and the page that links to it, so you know exactly where to fix it.

        Choose distinct to see each broken URL once, with the first page found linking to it.

        Recrawl the project to pick up fixes. This plugin works on both complete and incomplete crawls.
        """;

    /// <summary>One row per broken URL instead of one per referencing page.</summary>
    public bool Distinct { get; set; }

    public uint PerPage { get; set; } = 20;

    /// <summary>
    /// Raised once, before the first query, with a status message.
    /// </summary>
    public event Action<string>? OnProgress;

    public override async Task<PluginResult> RunAsync(JsonObject arguments)
    {
        SetIfPresent<uint>(arguments, "project", v => ProjectId = v);
        SetIfPresent<uint>(arguments, "perpage", v => PerPage = v);
        SetIfPresent<bool>(arguments, "distinct", v => Distinct = v);
        return await Process();
    }

    public async Task<PluginResult> Process()
    {
        OnProgress?.Invoke("Checking links…");

        var result = new PluginResult
        {
            Headings = ["ID", "STATUS", "URL", "REFERENCE"],
            NumericHeadings = ["ID"],
        };

        // A 4xx or 5xx status, including the failures the crawler records as 52x placeholders;
        // the negative statuses of URLs it chose not to fetch are not breakage.
        const string brokenCommandText = @"
                SELECT Id, Href, Status
                FROM Resources
                WHERE Project = @project AND Status >= 400
                ORDER BY Id
            ;";

        List<(uint Id, string Href, int Status)> broken = [];
        Dictionary<string, int> brokenByHref = new(StringComparer.Ordinal);
        Dictionary<uint, string> urlsById = [];

        using (var connection = await Database.Instance.GetPooledConnection())
        {
            using (var queryCommand = Database.Instance.GetPooledCommand(connection, brokenCommandText))
            {
                queryCommand.Command.Parameters.AddWithValue("@project", ProjectId);
                using var reader = await queryCommand.Command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The index is taken before the tuple is added, so it equals the tuple's
                    // position: the first broken row maps to 0. When two broken rows share an
                    // href, TryAdd keeps the first, so referrers are gathered only for that one
                    // and the later one gets a single row with an empty reference.
                    brokenByHref.TryAdd(reader.GetString(1), broken.Count);
                    broken.Add(((uint)reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2)));
                }
            }

            // With nothing broken the result keeps its headings, has no rows and leaves Total
            // unset, and the URL query is skipped.
            if (broken.Count == 0)
                return result;

            using (var queryCommand = Database.Instance.GetPooledCommand(connection,
                "SELECT Id, Url FROM Resources WHERE Project = @project;"))
            {
                queryCommand.Command.Parameters.AddWithValue("@project", ProjectId);
                using var reader = await queryCommand.Command.ExecuteReaderAsync();
                // Every resource of the project is loaded, not only referrers, because any of them
                // can turn out to be a referring page.
                while (await reader.ReadAsync())
                    urlsById[(uint)reader.GetInt32(0)] = reader.GetString(1);
            }
        }

        // The pages referencing each broken URL, in crawl order.
        List<SortedSet<uint>> referrers = [.. broken.Select(_ => new SortedSet<uint>())];

        const string linksCommandText = @"
                SELECT Id, Links, Assets
                FROM ResourcesFullText
                WHERE Project = @project
            ;";

        // A fresh connection is taken because the first one was disposed with its block.
        using (var connection = await Database.Instance.GetPooledConnection())
        using (var queryCommand = Database.Instance.GetPooledCommand(connection, linksCommandText))
        {
            queryCommand.Command.Parameters.AddWithValue("@project", ProjectId);
            using var reader = await queryCommand.Command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var source = (uint)reader.GetInt32(0);
                // A null Links or Assets column counts as an empty list. A page that both links to
                // and loads the same broken URL is still counted once, because a SortedSet ignores
                // the repeated id.
                var targets = Models.Resource.CleanFulltextList(reader.IsDBNull(1) ? string.Empty : reader.GetString(1))
                    .Concat(Models.Resource.CleanFulltextList(reader.IsDBNull(2) ? string.Empty : reader.GetString(2)));

                foreach (string target in targets)
                {
                    // Targets are trimmed and matched ordinally and exactly against the stored
                    // Href, so a difference in case or form is not a match.
                    if (brokenByHref.TryGetValue(target.Trim(), out int index))
                        referrers[index].Add(source);
                }
            }
        }

        for (int i = 0; i < broken.Count; i++)
        {
            var (id, href, status) = broken[i];
            // A referring id with no known URL gives an empty reference.
            List<string> references = [.. referrers[i].Select(source => urlsById.GetValueOrDefault(source, string.Empty))];

            // A broken URL nothing links to, such as a start URL, still gets its row.
            if (references.Count == 0)
                references.Add(string.Empty);

            // With Distinct set, only the lowest referring id is kept: referrers {7, 3} sort to
            // {3, 7}, giving one row for page 3 instead of two rows.
            foreach (string reference in Distinct ? references.Take(1) : references)
            {
                result.Rows.Add([id.ToString(CultureInfo.InvariantCulture), status.ToString(CultureInfo.InvariantCulture), href, reference]);
            }
        }

        // Total counts rows rather than broken URLs, so one URL with three referrers adds 3 when
        // Distinct is off.
        result.Total = (uint)result.Rows.Count;
        return result;
    }
}
