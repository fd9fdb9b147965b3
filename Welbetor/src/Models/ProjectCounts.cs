/*
 * Loads crawl statistics for one project and derives a state from them. Get runs a single
 * aggregate query that counts the project's queued entries and splits its Resources rows into
 * pages and assets, internal and external, and OK, error or excluded by robots rules, storing each
 * count in a property. The computed properties only add those stored counts together.
 * GetProjectState reports Unknown until Get has completed once, and after that combines the counts
 * with the crawler's current project and indexing status.
 */
using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

public class ProjectCounts
{
    private readonly Project project;
    /// <summary>
    /// Set only at the end of Get and never cleared, so later calls to GetProjectState use whatever
    /// counts the last Get stored.
    /// </summary>
    private bool loaded = false;

    public ProjectCounts(Project project)
    {
        this.project = project;
    }

    public uint TotalQueuerQueued { get; set; } = 0;
    public uint PagesInternalOk { get; set; } = 0;
    public uint PagesInternalError { get; set; } = 0;
    public uint PagesInternalNoRobots { get; set; } = 0;

    public uint PagesExternalOk { get; set; } = 0;
    public uint PagesExternalError { get; set; } = 0;
    public uint PagesExternalNoRobots { get; set; } = 0;

    public uint AssetsInternalOk { get; set; } = 0;
    public uint AssetsInternalError { get; set; } = 0;
    public uint AssetsInternalNoRobots { get; set; } = 0;

    public uint AssetsExternalOk { get; set; } = 0;
    public uint AssetsExternalError { get; set; } = 0;
    public uint AssetsExternalNoRobots { get; set; } = 0;

    /// <summary>
    /// These sums read only the stored counts and never query the database; all of them are 0 until
    /// Get runs.
    /// </summary>
    public uint InternalPagesIndexed { get { return PagesInternalOk + PagesInternalError + PagesInternalNoRobots; } }
    public uint InternalAssetsIndexed { get { return AssetsInternalOk + AssetsInternalError + AssetsInternalNoRobots; } }
    public uint ExternalPagesIndexed { get { return PagesExternalOk + PagesExternalError + PagesExternalNoRobots; } }
    public uint ExternalAssetsIndexed { get { return AssetsExternalOk + AssetsExternalError + AssetsExternalNoRobots; } }

    /// <summary>
    /// Resources with a status from 300 to 399, or below 200, with NoRobots = 0 fall into none of
    /// the OK or error buckets, so they are left out of these totals.
    /// </summary>
    public uint TotalPagesIndexed { get { return PagesInternalOk + PagesInternalError + PagesInternalNoRobots + PagesExternalOk + PagesExternalError + PagesExternalNoRobots; } }
    public uint TotalPagesNoRobots { get { return PagesInternalNoRobots + PagesExternalNoRobots; } }
    public uint TotalPagesOk { get { return PagesInternalOk + PagesExternalOk; } }
    public uint TotalPagesError { get { return PagesInternalError + PagesExternalError; } }

    public uint TotalAssetsIndexed { get { return AssetsInternalOk + AssetsInternalError + AssetsInternalNoRobots + AssetsExternalOk + AssetsExternalError + AssetsExternalNoRobots; } }
    public uint TotalAssetsNoRobots { get { return AssetsInternalNoRobots + AssetsExternalNoRobots; } }
    public uint TotalAssetsOk { get { return AssetsInternalOk + AssetsExternalOk; } }
    public uint TotalAssetsError { get { return AssetsInternalError + AssetsExternalError; } }

    /// <summary>
    /// Sum of all twelve stored page and asset counts; the queue count is not included.
    /// </summary>
    public uint TotalPagesOrAssetsIndexed { get { return (PagesInternalOk + PagesInternalError + PagesInternalNoRobots + PagesExternalOk + PagesExternalError + PagesExternalNoRobots + AssetsInternalOk + AssetsInternalError + AssetsInternalNoRobots + AssetsExternalOk + AssetsExternalError + AssetsExternalNoRobots); } }

    public ProjectState GetProjectState()
    {
        // Before Get completes, every count is zero, so Unknown is returned instead of
        // Uninitialized. After that the checks run in order and the first match wins: with the
        // crawler idle, 5 queued entries and 100 indexed resources the state is Paused, not
        // Completed; with nothing queued and nothing indexed it is Uninitialized.
        if (!loaded) 
        { 
            return ProjectState.Unknown; 
        }
        // Active only while the crawler is indexing this project.
        if (Crawler.Instance.Project?.Id == project.Id && Crawler.Instance.IsIndexing())
        {
            return ProjectState.Active;
        }
        else if (TotalQueuerQueued > 0)
        {
            return ProjectState.Paused;
        }
        else if (TotalPagesOrAssetsIndexed > 0)
        {
            return ProjectState.Completed;
        }
        return ProjectState.Uninitialized;
    }

    public override string ToString()
    {
        // The $$ raw string makes single braces literal and double braces interpolation holes; the
        // OK and error values printed for pages and assets are the internal counts only.
        return $$"""
            { 
                sitePagesIndexed: {{TotalPagesIndexed}}, 
                siteAssetsIndexed: {{TotalAssetsIndexed}}, 
                siteQueuerQueued:{{TotalQueuerQueued}}, 
                pagesTotalOk: {{PagesInternalOk}}, 
                assetsTotalOk: {{AssetsInternalOk}},
                pagesTotalError:{{PagesInternalError}}, 
                assetsTotalError:{{AssetsInternalError}} }
            """;
    }

    public async Task<ProjectCounts> Get()
    {
        // One pass over the project's Resources rows, where each SUM adds 1 for rows matching its
        // CASE, returns thirteen columns in the order the reader indexes below expect. OK means a
        // status of 200 to 299 and error means 400 or above, both with NoRobots = 0, while the
        // NoRobots columns do not test Status at all. The queue count comes from a separate
        // subquery on queuers.
        string queryCommandText = $"""
                SELECT
                (SELECT COUNT(*) FROM queuers WHERE Project = @project) as totalQueuerQueued,

                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 0 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) pagesInternalOk,
                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 0 AND Status >= @notok THEN 1 ELSE 0 END) pagesInternalError,
                SUM(CASE WHEN Collection = @collectionPages AND Collection = 1 AND NoRobots = 1 AND External = 0 THEN 1 ELSE 0 END) pagesInternalNoRobots,

                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 1 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) pagesExternalOk,
                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 1 AND Status >= @notok THEN 1 ELSE 0 END) pagesExternalError,
                SUM(CASE WHEN Collection = @collectionPages AND Collection = 1 AND NoRobots = 1 AND External = 1 THEN 1 ELSE 0 END) pagesExternalNoRobots,

                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 0 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) assetsInternalOk,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 0 AND Status >= @notok THEN 1 ELSE 0 END) assetsInternalError,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 1 AND External = 0 THEN 1 ELSE 0 END) assetsInternalNoRobots,

                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 1 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) assetsExternalOk,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 1 AND Status >= @notok THEN 1 ELSE 0 END) assetsExternalError,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 1 AND External = 1 THEN 1 ELSE 0 END) assetsExternalNoRobots

                FROM Resources WHERE Project = @project;
            ;
            """;

        var connection = await Database.Instance.GetPooledConnection();
        var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Parameters.AddWithValue("@project", project.Id);
        // Collections are compared as the integer values of Resource.ResourceCollection, so
        // Resources.Collection must hold those same integers for rows to be counted.
        queryCommand.Parameters.AddWithValue("@collectionPages", (int)Resource.ResourceCollection.Pages);
        queryCommand.Parameters.AddWithValue("@collectionAssets", (int)Resource.ResourceCollection.Assets);
        // Fixed HTTP status bounds: @ok and @redirection bracket the 2xx range, and @notok starts
        // the error range at 400 with no upper limit.
        queryCommand.Parameters.AddWithValue("@ok", 200);
        queryCommand.Parameters.AddWithValue("@redirection", 300);
        queryCommand.Parameters.AddWithValue("@notok", 400);
        using (var reader = await queryCommand.ExecuteReaderAsync())
        {
            if (reader.HasRows)
            {
                while (await reader.ReadAsync())
                {
                    // With no matching Resources rows SUM yields NULL, so every column except the
                    // COUNT(*) subquery can be DBNull and is read as 0. The aggregate returns a
                    // single row, and the loop breaks after it.
                    TotalQueuerQueued = (uint)(reader.IsDBNull(0) ? 0 : reader.GetInt32(0));

                    PagesInternalOk = (uint)(reader.IsDBNull(1) ? 0 : reader.GetInt32(1));
                    PagesInternalError = (uint)(reader.IsDBNull(2) ? 0 : reader.GetInt32(2));
                    PagesInternalNoRobots = (uint)(reader.IsDBNull(3) ? 0 : reader.GetInt32(3));

                    PagesExternalOk = (uint)(reader.IsDBNull(4) ? 0 : reader.GetInt32(4));
                    PagesExternalError = (uint)(reader.IsDBNull(5) ? 0 : reader.GetInt32(5));
                    PagesExternalNoRobots = (uint)(reader.IsDBNull(6) ? 0 : reader.GetInt32(6));

                    AssetsInternalOk = (uint)(reader.IsDBNull(7) ? 0 : reader.GetInt32(7));
                    AssetsInternalError = (uint)(reader.IsDBNull(8) ? 0 : reader.GetInt32(8));
                    AssetsInternalNoRobots = (uint)(reader.IsDBNull(9) ? 0 : reader.GetInt32(9));

                    AssetsExternalOk = (uint)(reader.IsDBNull(10) ? 0 : reader.GetInt32(10));
                    AssetsExternalError = (uint)(reader.IsDBNull(11) ? 0 : reader.GetInt32(11));
                    AssetsExternalNoRobots = (uint)(reader.IsDBNull(12) ? 0 : reader.GetInt32(12));
                    break;
                }
            }
            reader.Close();
        }
        Database.Instance.PutPooledConnection(connection);
        Database.Instance.PutPooledCommand(queryCommand);
        // Set only after all reads finish; if the query throws on the first load, the flag stays
        // false and GetProjectState keeps returning Unknown.
        loaded = true;
        return this;
    }
}
