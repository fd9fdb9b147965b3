/*
 * Stores and reads per-URL search and analytics metrics for a project's crawled resources in the
 * ResourcesAuxiliary table, together with the related ResourcesInspections rows. Write paths clear
 * one metric family for the whole project, upsert the new rows keyed by project and URL, then
 * delete rows left with no data. A sync therefore fully replaces that family while the other
 * family survives. Each public entry point either opens its own connection through
 * Database.Instance or takes a caller's connection and transaction, so several operations can run
 * inside one transaction. Read paths join Resources to report per-resource metrics, indexable
 * targets, redirected URLs, summary counts and orphan rows whose Resource is NULL.
 */
using Welbetor.Auxiliary;
using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

/// <summary>
/// Holds no instance state; every method works only through its arguments and the database, so a
/// fresh instance can be created per call, as this class does with ResourcesInspections.
/// </summary>
public class ResourcesAuxiliary : BaseModelObjects
{

    public ResourcesAuxiliary()
    {
    }

    /// <summary>
    /// Returns a fixed label; the string is not interpolated, so the doubled braces appear
    /// literally in the output.
    /// </summary>
    public override string ToString()
    {
        return "{{ resources auxiliary }}";
    }

    // MARK: Mutations

    private static readonly string ByResourceQuery = @"
                SELECT " + ResourceAuxiliary.SqlReadColumns("Resources.Project", "Resources.Id", "Resources.Url") + @"
                FROM Resources
                LEFT JOIN ResourcesAuxiliary AS Auxiliary ON Auxiliary.Resource = Resources.Id
                LEFT JOIN ResourcesInspections AS Inspection ON Inspection.Project = Resources.Project AND Inspection.Url = Resources.Url
                WHERE {0} AND (Auxiliary.Id IS NOT NULL OR Inspection.Id IS NOT NULL)
            ;";

    /// <summary>
    /// Runs the connection-level overload inside Database.Instance.Write, which supplies the
    /// connection and transaction used for every step.
    /// </summary>
    public async Task ReplaceSearch(uint project, SearchType service, IReadOnlyList<ResourceAuxiliarySearch> searchRows)
    {
        await Database.Instance.Write(async (connection, transaction) => await ReplaceSearch(connection, transaction, project, service, searchRows));
    }

    public async Task ReplaceSearch(SqliteConnection connection, SqliteTransaction transaction, uint project, SearchType service, IReadOnlyList<ResourceAuxiliarySearch> searchRows)
    {
        // A service can sync only search rows or only analytics rows. This clears only the search side while leaving analytics data intact.
        var clearCommandText = @"
                UPDATE ResourcesAuxiliary
                SET SearchClicks = NULL, SearchImpressions = NULL, SearchCtr = NULL, SearchPosition = NULL, SearchService = NULL,
                    SearchUpdated = NULL
                WHERE Project = @project
            ;";

        // ON CONFLICT(Project, Url) means an existing row has only Resource, Modified and the
        // search columns rewritten, so Created and every analytics column keep their values.
        var upsertCommandText = @"
                INSERT INTO ResourcesAuxiliary (Project, Resource, Created, Modified, Url, SearchClicks, SearchImpressions, SearchCtr, SearchPosition, SearchService, SearchUpdated)
                VALUES (@project, @resource, @now, @now, @url, @clicks, @impressions, @ctr, @position, @service, @now)
                ON CONFLICT(Project, Url) DO UPDATE SET
                    Resource = excluded.Resource, Modified = excluded.Modified,
                    SearchClicks = excluded.SearchClicks, SearchImpressions = excluded.SearchImpressions,
                    SearchCtr = excluded.SearchCtr, SearchPosition = excluded.SearchPosition,
                    SearchService = excluded.SearchService, SearchUpdated = excluded.SearchUpdated
            ;";

        // Clearing before the upsert matters: a URL absent from searchRows keeps no stale search
        // values, and the later DeleteEmpty removes its row if analytics is also empty. With an
        // empty list, only this step and DeleteEmpty run, which erases the project's search data.
        using (var clearCommand = Database.Instance.GetPooledCommand(connection, clearCommandText, transaction))
        {
            clearCommand.Parameters.AddWithValue("@project", project);
            await clearCommand.ExecuteNonQueryAsync();
        }

        if (searchRows.Count > 0)
        {
            // One command is built and reused for every row; project, timestamp and service are
            // fixed for the batch, so all rows written in one call share the same ISO 8601
            // round-trip timestamp.
            using var upsertCommand = Database.Instance.GetPooledCommand(connection, upsertCommandText, transaction);
            upsertCommand.Parameters.AddWithValue("@project", project);
            upsertCommand.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            upsertCommand.Parameters.AddWithValue("@service", (int)service);

            // Typed parameters are created once, and only their Value is swapped per row below.
            var resourceParameter = upsertCommand.Parameters.Add("@resource", SqliteType.Integer);
            var urlParameter = upsertCommand.Parameters.Add("@url", SqliteType.Text);
            var clicksParameter = upsertCommand.Parameters.Add("@clicks", SqliteType.Integer);
            var impressionsParameter = upsertCommand.Parameters.Add("@impressions", SqliteType.Integer);
            var ctrParameter = upsertCommand.Parameters.Add("@ctr", SqliteType.Real);
            var positionParameter = upsertCommand.Parameters.Add("@position", SqliteType.Real);

            foreach (var searchRow in searchRows)
            {
                // A null Resource binds as NULL, producing an orphan row that FilterOrphans and
                // CountOrphans report.
                resourceParameter.Value = NullableValue(searchRow.Resource);
                urlParameter.Value = searchRow.Url;
                clicksParameter.Value = NullableValue(searchRow.Clicks);
                impressionsParameter.Value = NullableValue(searchRow.Impressions);
                ctrParameter.Value = NullableValue(searchRow.Ctr);
                positionParameter.Value = NullableValue(searchRow.Position);
                await upsertCommand.ExecuteNonQueryAsync();
            }
        }

        // SearchType.None, which ClearSearch passes, skips this step; any other service calls
        // ResourcesInspections.DeleteOtherServices inside the same transaction.
        if (service != SearchType.None)
        {
            await new ResourcesInspections().DeleteOtherServices(connection, transaction, project, service);
        }

        // Runs last, so rows whose search values were just cleared and not re-sent, and which hold
        // no analytics, are deleted.
        await DeleteEmpty(connection, transaction, project);
    }

    public async Task ClearSearch(uint project)
    {
        await Database.Instance.Write(async (connection, transaction) => await ClearSearch(connection, transaction, project));
    }

    /// <summary>
    /// Reuses ReplaceSearch with no rows and SearchType.None to null the search columns and delete
    /// emptied rows. It then removes every inspection for the project in the same transaction,
    /// since GetFamilies treats inspections as part of the search family.
    /// </summary>
    public async Task ClearSearch(SqliteConnection connection, SqliteTransaction transaction, uint project)
    {
        await ReplaceSearch(connection, transaction, project, SearchType.None, Array.Empty<ResourceAuxiliarySearch>());
        await new ResourcesInspections().Delete(connection, transaction, project);
    }

    public async Task ReplaceAnalytics(uint project, AnalyticsType service, IReadOnlyList<ResourceAuxiliaryAnalytics> analyticsRows)
    {
        await Database.Instance.Write(async (connection, transaction) => await ReplaceAnalytics(connection, transaction, project, service, analyticsRows));
    }

    public async Task ReplaceAnalytics(SqliteConnection connection, SqliteTransaction transaction, uint project, AnalyticsType service, IReadOnlyList<ResourceAuxiliaryAnalytics> analyticsRows)
    {
        // Mirrors ReplaceSearch for the analytics columns: clear for the whole project, upsert per
        // URL, then DeleteEmpty. The conflict update leaves search columns untouched, and unlike
        // the search side no inspection rows are changed.
        var clearCommandText = @"
                UPDATE ResourcesAuxiliary
                SET AnalyticsViews = NULL, AnalyticsVisits = NULL, AnalyticsUsers = NULL,
                    AnalyticsBounce = NULL, AnalyticsDuration = NULL, AnalyticsService = NULL, AnalyticsUpdated = NULL
                WHERE Project = @project
            ;";

        var upsertCommandText = @"
                INSERT INTO ResourcesAuxiliary (Project, Resource, Created, Modified, Url, AnalyticsViews, AnalyticsVisits, AnalyticsUsers, AnalyticsBounce, AnalyticsDuration, AnalyticsService, AnalyticsUpdated)
                VALUES (@project, @resource, @now, @now, @url, @views, @visits, @users, @bounce, @duration, @service, @now)
                ON CONFLICT(Project, Url) DO UPDATE SET
                    Resource = excluded.Resource, Modified = excluded.Modified,
                    AnalyticsViews = excluded.AnalyticsViews, AnalyticsVisits = excluded.AnalyticsVisits,
                    AnalyticsUsers = excluded.AnalyticsUsers, AnalyticsBounce = excluded.AnalyticsBounce,
                    AnalyticsDuration = excluded.AnalyticsDuration, AnalyticsService = excluded.AnalyticsService,
                    AnalyticsUpdated = excluded.AnalyticsUpdated
            ;";

        using (var clearCommand = Database.Instance.GetPooledCommand(connection, clearCommandText, transaction))
        {
            clearCommand.Parameters.AddWithValue("@project", project);
            await clearCommand.ExecuteNonQueryAsync();
        }

        if (analyticsRows.Count > 0)
        {
            using var upsertCommand = Database.Instance.GetPooledCommand(connection, upsertCommandText, transaction);
            upsertCommand.Parameters.AddWithValue("@project", project);
            upsertCommand.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            upsertCommand.Parameters.AddWithValue("@service", (int)service);

            var resourceParameter = upsertCommand.Parameters.Add("@resource", SqliteType.Integer);
            var urlParameter = upsertCommand.Parameters.Add("@url", SqliteType.Text);
            var viewsParameter = upsertCommand.Parameters.Add("@views", SqliteType.Integer);
            var visitsParameter = upsertCommand.Parameters.Add("@visits", SqliteType.Integer);
            var usersParameter = upsertCommand.Parameters.Add("@users", SqliteType.Integer);
            var bounceParameter = upsertCommand.Parameters.Add("@bounce", SqliteType.Real);
            var durationParameter = upsertCommand.Parameters.Add("@duration", SqliteType.Real);

            foreach (var analyticsRow in analyticsRows)
            {
                resourceParameter.Value = NullableValue(analyticsRow.Resource);
                urlParameter.Value = analyticsRow.Url;
                // Views and Visits are assigned directly rather than through NullableValue, unlike
                // the other metrics.
                viewsParameter.Value = analyticsRow.Views;
                visitsParameter.Value = analyticsRow.Visits;
                usersParameter.Value = NullableValue(analyticsRow.Users);
                bounceParameter.Value = NullableValue(analyticsRow.Bounce);
                durationParameter.Value = NullableValue(analyticsRow.Duration);
                await upsertCommand.ExecuteNonQueryAsync();
            }
        }

        await DeleteEmpty(connection, transaction, project);
    }

    // Rows keyed by resource id for resources that are in the auxiliary or inspections tables; resources in neither are omitted, they have no data.
    public async Task<Dictionary<uint, ResourceAuxiliary>> FilterByResources(IReadOnlyList<uint> resources)
    {
        // An empty id list returns an empty dictionary without opening a connection or building
        // the IN list.
        if (resources.Count == 0)
        {
            return new Dictionary<uint, ResourceAuxiliary>();
        }

        // Resource ids are uints from the database, so inlining them is safe and avoids one parameter per id.
        var queryCommandText = string.Format(ByResourceQuery, "Resources.Id IN (" + string.Join(", ", resources) + ")");
        // For ids 3 and 7, the predicate Resources.Id IN (3, 7) is substituted for {0} in
        // ByResourceQuery.
        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        // The pooled command exposes its SqliteCommand through Command, which is what
        // ReadByResource takes.
        return await ReadByResource(queryCommand.Command);
    }

    public async Task<Dictionary<string, ResourceAuxiliaryTarget>> GetTargets(uint project)
    {
        // URLs mapped to the resource id and whether each is an indexable page: HTML, returns 200, not noindex. Rows iterate Redirect-then-Id so the lowest non-redirect id wins when duplicates collide.
        var targetsByUrl = new Dictionary<string, ResourceAuxiliaryTarget>();
        // External = 0 restricts targets to the project's own resources.
        var queryCommandText = @"
                SELECT Id, Url, Type, Status, NoRobots
                FROM Resources
                WHERE Project = @project AND External = 0
                ORDER BY Redirect, Id
            ;";
        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Parameters.AddWithValue("@project", project);
        using var reader = await queryCommand.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var url = reader.GetString(1);
            // Type must equal ResourceType.Page, Status must be exactly 200 and NoRobots must be
            // 0; any other status, such as 301 or 404, marks the URL not indexable.
            var indexable = reader.GetInt32(2) == (int)ResourceType.Page && reader.GetInt32(3) == 200 && reader.GetInt32(4) == 0;
            // TryAdd keeps the first row per URL string and ignores later ones; URLs are used as
            // stored, without the Uri normalization that GetRedirectedUrls applies.
            targetsByUrl.TryAdd(url, new ResourceAuxiliaryTarget((uint)reader.GetInt32(0), url, indexable));
        }
        return targetsByUrl;
    }

    // URLs that have a stored redirect: a resource row flagged as a redirect or a ResourcesRedirects row for one of the project's resources.
    public async Task<HashSet<string>> GetRedirectedUrls(uint project)
    {
        using var connection = await Database.Instance.GetPooledConnection();
        // Passes the pooled connection's underlying SqliteConnection to the overload, and the
        // connection is released when this method returns.
        return await GetRedirectedUrls(connection.Connection, project);
    }

    public async Task<HashSet<string>> GetRedirectedUrls(SqliteConnection connection, uint project)
    {
        var redirectedUrls = new HashSet<string>();
        // UNION merges both sources and drops duplicate strings before they are parsed.
        var queryCommandText = @"
                SELECT Href
                FROM Resources
                WHERE Project = @project AND Redirect = 1
                UNION
                SELECT ResourcesRedirects.Url
                FROM ResourcesRedirects
                INNER JOIN Resources ON Resources.Id = ResourcesRedirects.Resource
                WHERE Resources.Project = @project
            ;";
        using var queryCommand = connection.CreateCommand();
        queryCommand.CommandText = queryCommandText;
        queryCommand.Parameters.AddWithValue("@project", project);
        using var reader = await queryCommand.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Values that do not parse as absolute URIs are skipped; the rest are stored as
            // AbsoluteUri, so the set holds the Uri-normalized form and lookups must normalize the
            // same way.
            if (Uri.TryCreate(reader.GetString(0), UriKind.Absolute, out var uri))
            {
                redirectedUrls.Add(uri.AbsoluteUri);
            }
        }
        return redirectedUrls;
    }

    public async Task<Dictionary<uint, ResourceAuxiliary>> FilterByProject(uint project)
    {
        using var connection = await Database.Instance.GetPooledConnection();
        return await FilterByProject(connection.Connection, project);
    }

    public async Task<Dictionary<uint, ResourceAuxiliary>> FilterByProject(SqliteConnection connection, uint project)
    {
        using var queryCommand = connection.CreateCommand();
        // Here the {0} slot takes a parameterized predicate, so @project is bound after
        // formatting; only resources with an auxiliary or inspection row come back.
        queryCommand.CommandText = string.Format(ByResourceQuery, "Resources.Project = @project");
        queryCommand.Parameters.AddWithValue("@project", project);
        return await ReadByResource(queryCommand);
    }

    public async Task<(bool hasSearchFamily, bool hasAnalyticsFamily)> GetFamilies(uint project)
    {
        // Search and inspections are one family, so either counts as search.
        var queryCommandText = @"
                SELECT
                    EXISTS (SELECT 1 FROM ResourcesAuxiliary WHERE Project = @project AND Resource IS NOT NULL AND SearchService IS NOT NULL)
                        OR EXISTS (SELECT 1 FROM ResourcesInspections AS Inspection
                            INNER JOIN Resources ON Resources.Project = Inspection.Project AND Resources.Url = Inspection.Url
                            WHERE Inspection.Project = @project),
                    EXISTS (SELECT 1 FROM ResourcesAuxiliary WHERE Project = @project AND Resource IS NOT NULL AND AnalyticsService IS NOT NULL)
            ;";
        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Parameters.AddWithValue("@project", project);
        using var reader = await queryCommand.ExecuteReaderAsync();
        // The SELECT has no FROM, so it yields a single row; the false pair applies only if no row
        // is read.
        return await reader.ReadAsync()
            ? (reader.GetInt32(0) > 0, reader.GetInt32(1) > 0)
            : (false, false);
    }

    // Stored rows regardless of resources, so a project whose only family rows are orphans (or inspections alone) can load its service even though those rows were never nested into Resources.
    public async Task<(bool hasSearch, bool hasAnalytics)> GetStored(uint project)
    {
        var queryCommandText = @"
                SELECT
                    EXISTS (SELECT 1 FROM ResourcesAuxiliary WHERE Project = @project AND SearchService IS NOT NULL)
                        OR EXISTS (SELECT 1 FROM ResourcesInspections WHERE Project = @project),
                    EXISTS (SELECT 1 FROM ResourcesAuxiliary WHERE Project = @project AND AnalyticsService IS NOT NULL)
            ;";
        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Parameters.AddWithValue("@project", project);
        using var reader = await queryCommand.ExecuteReaderAsync();
        return await reader.ReadAsync()
            ? (reader.GetInt32(0) > 0, reader.GetInt32(1) > 0)
            : (false, false);
    }

    public async Task<AuxiliarySynopsis> GetSynopsis(uint project)
    {
        using var connection = await Database.Instance.GetPooledConnection();
        return await GetSynopsis(connection.Connection, project);
    }

    // Indexability is computed at read time from Resources, so the counters move with refreshes without any re-sync.
    public async Task<AuxiliarySynopsis> GetSynopsis(SqliteConnection connection, uint project)
    {
        // Pages holds the distinct URLs of internal indexable pages, so several resource rows for
        // one URL count once. The ten values map by position to AuxiliarySynopsis: linked and
        // orphan search counts and latest SearchUpdated, the same three for analytics, then
        // indexable pages, those with an inspection, those with Indexed = 1, and the latest
        // inspection Modified.
        var queryCommandText = @"
                WITH Pages AS (
                    SELECT DISTINCT Project, Url FROM Resources
                    WHERE Project = @project AND External = 0 AND Type = @page AND Status = 200 AND NoRobots = 0
                )
                SELECT
                    (SELECT COUNT(*) FROM ResourcesAuxiliary WHERE Project = @project AND SearchService IS NOT NULL AND Resource IS NOT NULL),
                    (SELECT COUNT(*) FROM ResourcesAuxiliary WHERE Project = @project AND SearchService IS NOT NULL AND Resource IS NULL),
                    (SELECT MAX(SearchUpdated) FROM ResourcesAuxiliary WHERE Project = @project AND SearchService IS NOT NULL),
                    (SELECT COUNT(*) FROM ResourcesAuxiliary WHERE Project = @project AND AnalyticsService IS NOT NULL AND Resource IS NOT NULL),
                    (SELECT COUNT(*) FROM ResourcesAuxiliary WHERE Project = @project AND AnalyticsService IS NOT NULL AND Resource IS NULL),
                    (SELECT MAX(AnalyticsUpdated) FROM ResourcesAuxiliary WHERE Project = @project AND AnalyticsService IS NOT NULL),
                    (SELECT COUNT(*) FROM Pages),
                    (SELECT COUNT(*) FROM Pages INNER JOIN ResourcesInspections AS Inspection
                        ON Inspection.Project = Pages.Project AND Inspection.Url = Pages.Url),
                    (SELECT COUNT(*) FROM Pages INNER JOIN ResourcesInspections AS Inspection
                        ON Inspection.Project = Pages.Project AND Inspection.Url = Pages.Url WHERE Inspection.Indexed = 1),
                    (SELECT MAX(Modified) FROM ResourcesInspections WHERE Project = @project)
                ;";
        using var queryCommand = connection.CreateCommand();
        queryCommand.CommandText = queryCommandText;
        queryCommand.Parameters.AddWithValue("@project", project);
        queryCommand.Parameters.AddWithValue("@page", (int)ResourceType.Page);
        using var reader = await queryCommand.ExecuteReaderAsync();
        // COUNT always returns a number, while MAX over no rows returns NULL, which becomes a null
        // date; the other timestamps are parsed with BaseModel.Iso8601ToDateTime.
        return !await reader.ReadAsync()
            ? new AuxiliarySynopsis(0, 0, null, 0, 0, null, 0, 0, 0, null)
            : new AuxiliarySynopsis(
                reader.GetInt32(0),
                reader.GetInt32(1),
                reader.IsDBNull(2) ? null : BaseModel.Iso8601ToDateTime(reader.GetString(2)),
                reader.GetInt32(3),
                reader.GetInt32(4),
                reader.IsDBNull(5) ? null : BaseModel.Iso8601ToDateTime(reader.GetString(5)),
                reader.GetInt32(6),
                reader.GetInt32(7),
                reader.GetInt32(8),
                reader.IsDBNull(9) ? null : BaseModel.Iso8601ToDateTime(reader.GetString(9)));
    }

    // Unlinked reports: rows with no Resource, in one query.
    public async Task<List<ResourceAuxiliary>> FilterOrphans(uint project)
    {
        using var connection = await Database.Instance.GetPooledConnection();
        return await FilterOrphans(connection.Connection, project);
    }

    public async Task<List<ResourceAuxiliary>> FilterOrphans(SqliteConnection connection, uint project)
    {
        var orphans = new List<ResourceAuxiliary>();
        // ON 0 matches no row, so the Inspection alias is present with every column NULL, the same
        // alias ByResourceQuery joins, letting one SqlReadColumns list serve both queries. Rows
        // are ordered by the larger of impressions and views, with NULL as 0: a row with 120
        // impressions and no analytics sorts by 120, ahead of one with 40 views. Ties are ordered
        // by Url.
        var queryCommandText = @"
                SELECT " + ResourceAuxiliary.SqlReadColumns("Auxiliary.Project", "Auxiliary.Resource", "Auxiliary.Url") + @"
                FROM ResourcesAuxiliary AS Auxiliary
                LEFT JOIN ResourcesInspections AS Inspection ON 0
                WHERE Auxiliary.Project = @project AND Auxiliary.Resource IS NULL
                ORDER BY MAX(IFNULL(Auxiliary.SearchImpressions, 0), IFNULL(Auxiliary.AnalyticsViews, 0)) DESC, Auxiliary.Url
            ;";
        using var queryCommand = connection.CreateCommand();
        queryCommand.CommandText = queryCommandText;
        queryCommand.Parameters.AddWithValue("@project", project);
        using var reader = await queryCommand.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            orphans.Add(new ResourceAuxiliary(reader));
        }
        return orphans;
    }

    public async Task<uint> CountOrphans(uint project)
    {
        var queryCommandText = @"
                SELECT COUNT(*) FROM ResourcesAuxiliary WHERE Project = @project AND Resource IS NULL
            ;";
        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Parameters.AddWithValue("@project", project);
        var count = await queryCommand.ExecuteScalarAsync();
        // SQLite returns COUNT as a 64-bit integer boxed as long, so it is unboxed to long before
        // narrowing to uint; a null result yields 0.
        return count != null ? (uint)(long)count : 0;
    }

    // Shared reader for the by-resource dictionary queries; every column comes through ResourceAuxiliary.SqlReadColumns.
    private static async Task<Dictionary<uint, ResourceAuxiliary>> ReadByResource(SqliteCommand queryCommand)
    {
        var auxiliaryByResource = new Dictionary<uint, ResourceAuxiliary>();
        using var reader = await queryCommand.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var resourceAuxiliary = new ResourceAuxiliary(reader);
            // Resource is never null here because both callers pass Resources.Id as the resource
            // column. If the joins yield several rows for one id, the indexer keeps the last one
            // read.
            auxiliaryByResource[resourceAuxiliary.Resource!.Value] = resourceAuxiliary;
        }
        return auxiliaryByResource;
    }

    // MARK: Helpers

    // Removes rows left with no data, so a cleared metric does not leave an empty row behind.
    private async Task DeleteEmpty(SqliteConnection connection, SqliteTransaction? transaction, uint project)
    {
        // COALESCE is NULL only when every listed column is NULL, so a row is deleted only when
        // both families are fully empty; a row holding just AnalyticsViews = 0 survives, since 0
        // is not NULL.
        var deleteCommandText = @"
                DELETE FROM ResourcesAuxiliary
                WHERE Project = @project
                    AND COALESCE(SearchClicks, SearchImpressions, SearchCtr, SearchPosition, SearchService, SearchUpdated) IS NULL
                    AND COALESCE(AnalyticsViews, AnalyticsVisits, AnalyticsUsers, AnalyticsBounce, AnalyticsDuration, AnalyticsService, AnalyticsUpdated) IS NULL
            ;";
        using var deleteCommand = Database.Instance.GetPooledCommand(connection, deleteCommandText, transaction);
        deleteCommand.Parameters.AddWithValue("@project", project);
        await deleteCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Boxes a present value and maps an absent one to DBNull.Value, which the provider binds as
    /// SQL NULL: an int? of 5 binds 5, and null binds NULL.
    /// </summary>
    private static object NullableValue<T>(T? value) where T : struct
        => value.HasValue ? value.Value : DBNull.Value;
}
