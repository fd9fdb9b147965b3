/*
 * Maps one row of the Crawls table to an object, supplies the SQL that creates that table and its
 * index, and writes a crawl's timing, log, completion flag and JSON report back to the database.
 * The constructor reads columns by position, so a query must return Id first and then the columns
 * in the order SqlOrderedColumns gives. GetReport scans the project's Resource rows, sorts each
 * measurement into page or asset and internal or external buckets, summarises each bucket through
 * CrawlStat and adds project-level totals from ProjectCounts. Completed acts only once
 * ProjectCounts shows nothing queued; it then stores the report, stamps the crawl and the project
 * with one shared time, and blanks the logs of the project's other crawls.
 */
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;

namespace Welbetor.Models;

/// <summary>
/// One crawl of a project. Its Time, Log, Complete, Modified and Report columns are filled in later
/// by Commit and Completed.
/// </summary>
public class Crawl : BaseModel
{
    /// <summary>
    /// Reads columns 0 to 7 by position, so the SELECT must keep the table order. Id and Project
    /// are read as Int32 and then cast to uint.
    /// </summary>
    public Crawl(SqliteDataReader reader)
    {
        Id = (uint)reader.GetInt32(0);
        Project = (uint)reader.GetInt32(1);
        UniqueId = Guid.Parse(reader.GetString(2));
        Created = BaseModel.Iso8601ToDateTime(reader.GetString(3));
        Modified = BaseModel.Iso8601ToDateTime(reader.GetString(4));
        // Complete is stored as an integer, and any positive value reads as true.
        Complete = reader.GetInt32(5) > 0;
        Time = reader.GetInt64(6);
        Report = reader.GetString(7);
        // Log is column 8 and is optional. A query that leaves it out still builds a Crawl, with
        // Log set to empty.
        if(reader.FieldCount > 8)
        {
            Log = reader.GetString(8);
        }
        else
        {
            Log = string.Empty;
        }
    }
    public uint Id { get; set; }
    public uint Project { get; set; }
    public Guid UniqueId { get; set; }
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset Modified { get; set; }
    public bool Complete { get; set; }
    /// <summary>
    /// Holds the duration in milliseconds. Elapsed below is only a view over this value.
    /// </summary>
    public long Time { get; set; }
    /// <summary>
    /// The setter casts to long, which drops fractions: an elapsed time of 1.9 ms is stored as 1.
    /// </summary>
    public TimeSpan Elapsed { get => TimeSpan.FromMilliseconds(Time); set => Time = (long)value.TotalMilliseconds; }
    public string Report { get; set; }
    public string Log { get; set; }
    public static string SqlTableCreateCommand()
    {
        // ON CONFLICT REPLACE means that inserting a second row with the same Project and UniqueId
        // deletes the old row and inserts a new one, which gets a fresh autoincrement Id. ON
        // DELETE CASCADE removes a project's crawls when the project is deleted, but only while
        // SQLite foreign key enforcement is on.
        return @"CREATE TABLE IF NOT EXISTS Crawls
            (
                Id INTEGER Primary Key Autoincrement NOT NULL,
                Project INTEGER NOT NULL,
                UniqueId VARCHAR(64) NOT NULL,
                Created VARCHAR(32) NOT NULL,
                Modified VARCHAR(32) NOT NULL,
                Complete INTEGER NOT NULL,
                Time INTEGER NOT NULL,
                Report TEXT NOT NULL,                
                Log TEXT NOT NULL,
                UNIQUE(Project, UniqueId) ON CONFLICT REPLACE,
                FOREIGN KEY (Project) REFERENCES Projects(Id) ON DELETE CASCADE
            );";
    }
    public static List<string> SqlIndexCreateCommands()
    {
        // The composite index serves queries that select a project's crawls and filter or sort
        // them by Modified.
        return ["CREATE INDEX IF NOT EXISTS IndexCrawlsProjectModified ON Crawls (Project, Modified);"];
    }
    public static string SqlOrderedColumns()
    {
        // Lists every column except the autoincrement Id, in the same order the constructor reads
        // positions 1 to 8.
        return "Project, UniqueId, Created, Modified, Complete, Time, Report, Log";
    }
    public override string ToString()
    {
        return $"{{ Crawl {UniqueId} }}";
    }
    /// <summary>
    /// Sets Elapsed first, so the Time bound below already holds the new millisecond value. Only
    /// Time and Log are written to the row with this Id. The in-memory Log property keeps its old
    /// value.
    /// </summary>
    public async Task Commit(TimeSpan elapsed, string completeLog)
    {
        Elapsed = elapsed;
        const string updateCommandText = @"UPDATE Crawls SET Time = @time, Log = @log WHERE Id = @id";
        using var connection = await Database.Instance.GetPooledConnection();
        using var updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText);
        updateCommand.Parameters.AddWithValue("@time", Time);
        updateCommand.Parameters.AddWithValue("@log", completeLog);
        updateCommand.Parameters.AddWithValue("@id", Id);
        await updateCommand.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Builds the report JSON in a single pass over the resources. It fills per-bucket lists and
    /// counters, turns each list into a CrawlStat, and then assembles the counts, sizes and timings
    /// objects under "detail", with generation metadata under "__meta__".
    /// </summary>
    public async Task<JsonObject> GetReport()
    {
        Projects projects = new Projects();
        Project p = await projects.GetById(Project);

        // Each key is (collection, external). The tuple order is (times, sizes, statuses), and
        // both deconstructions below rely on that order.
        Dictionary<(ResourceCollection, bool), (List<double>, List<double>, List<double>)> buckets = new()
        {
            { (ResourceCollection.Page, false), (new List<double>(), new List<double>(), new List<double>()) },
            { (ResourceCollection.Page, true), (new List<double>(), new List<double>(), new List<double>()) },
            { (ResourceCollection.Asset, false), (new List<double>(), new List<double>(), new List<double>()) },
            { (ResourceCollection.Asset, true), (new List<double>(), new List<double>(), new List<double>()) }
        };

        // Both counter maps are incremented for every row, including no-robots rows, which are
        // left out of the measurement buckets.
        Dictionary<(ResourceCollection, bool), int> sslCounts = new()
        {
            { (ResourceCollection.Page, false), 0 },
            { (ResourceCollection.Page, true), 0 },
            { (ResourceCollection.Asset, false), 0 },
            { (ResourceCollection.Asset, true), 0 }
        };

        Dictionary<(ResourceCollection, bool), int> redirectCounts = new()
        {
            { (ResourceCollection.Page, false), 0 },
            { (ResourceCollection.Page, true), 0 },
            { (ResourceCollection.Asset, false), 0 },
            { (ResourceCollection.Asset, true), 0 }
        };

        double resourceCountNoRobots = 0;

        // Started before the query, so the reported "time" covers the resource scan, the CrawlStat
        // work and ProjectCounts.Get.
        Stopwatch sw = Stopwatch.StartNew();
        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, string.Empty);
        // Rows are selected by project only, not by this crawl's Id, so every resource stored for
        // the project is included.
        queryCommand.CommandText = @"
                SELECT Resources.Href, Resources.Collection, Resources.Status, Resources.External, 
                    Resources.Redirect, Resources.NoRobots, Resources.Size, Resources.Time
                FROM Resources
		        WHERE Resources.Project = @project
                ORDER BY Created ASC
            ;";
        queryCommand.Parameters.AddWithValue("@project", Project);
        using(var reader = await queryCommand.ExecuteReaderAsync())
        {
            // When there are no rows, all twelve lists stay empty, and CrawlStat is built from
            // empty lists.
            if (reader.HasRows)
            {
                while (await reader.ReadAsync())
                {
                    string url = reader.GetString(0);
                    ResourceCollection resourceCollection = (ResourceCollection)reader.GetInt32(1);
                    // Status, size and time are read as Int32 and widened to double, because
                    // CrawlStat takes lists of double.
                    double status = reader.GetInt32(2);
                    bool external = reader.GetInt32(3) == 1;
                    bool redirect = reader.GetInt32(4) == 1;
                    bool noRobots = reader.GetInt32(5) == 1;
                    double size = reader.GetInt32(6);
                    double time = reader.GetInt32(7);

                    bool ssl = url.StartsWith("https://");
                    // Folds every collection other than Page into Asset, so the key always matches
                    // one of the four prepared entries. Any other key would make the dictionary
                    // indexers throw KeyNotFoundException.
                    if(resourceCollection != ResourceCollection.Page) resourceCollection = ResourceCollection.Asset;
                    (ResourceCollection, bool) key = (resourceCollection, external);
                    // Redirect and SSL are counted before the no-robots check, so excluded rows
                    // still show up in these counts.
                    if (redirect) redirectCounts[key]++;
                    if (ssl) sslCounts[key]++;
                    // No-robots resources add nothing to the time, size or status statistics.
                    if (noRobots) 
                    {
                        resourceCountNoRobots++; 
                        continue; 
                    }

                    // The lists are mutated in place through the tuple, so the additions land in
                    // the dictionary's own lists.
                    var (timesList, sizesList, statusCodesList) = buckets[key];

                    statusCodesList.Add(status);
                    sizesList.Add(size);
                    timesList.Add(time);
                }
            }
        }
        // Each measurement gets three summaries: the combined list (internal values followed by
        // external) plus each half alone. For example, 3 internal and 2 external page times give a
        // combined pageTimes list of 5.
        var (pageIntTimes, pageIntSizes, pageIntStatuses) = buckets[(ResourceCollection.Page, false)];
        var (pageExtTimes, pageExtSizes, pageExtStatuses) = buckets[(ResourceCollection.Page, true)];
        var (assetIntTimes, assetIntSizes, assetIntStatuses) = buckets[(ResourceCollection.Asset, false)];
        var (assetExtTimes, assetExtSizes, assetExtStatuses) = buckets[(ResourceCollection.Asset, true)];
        var pageStatuses = new List<double>(pageIntStatuses.Count + pageExtStatuses.Count);
        pageStatuses.AddRange(pageIntStatuses);
        pageStatuses.AddRange(pageExtStatuses);
        CrawlStat pageStatusesCodeStats = new CrawlStat(pageStatuses);
        CrawlStat pageIntStatusesCodeStats = new CrawlStat(pageIntStatuses);
        CrawlStat pageExtStatusesCodeStats = new CrawlStat(pageExtStatuses);
        var assetStatuses = new List<double>(assetIntStatuses.Count + assetExtStatuses.Count);
        assetStatuses.AddRange(assetIntStatuses);
        assetStatuses.AddRange(assetExtStatuses);
        CrawlStat assetStatusesCodeStats = new CrawlStat(assetStatuses);
        CrawlStat assetIntStatusesCodeStats = new CrawlStat(assetIntStatuses);
        CrawlStat assetExtStatusesCodeStats = new CrawlStat(assetExtStatuses);

        var pageTimes = new List<double>(pageIntTimes.Count + pageExtTimes.Count);
        pageTimes.AddRange(pageIntTimes);
        pageTimes.AddRange(pageExtTimes);
        CrawlStat pageTimesStats = new CrawlStat(pageTimes);
        CrawlStat pageInternalTimesStats = new CrawlStat(pageIntTimes);
        CrawlStat pageExternalTimesStats = new CrawlStat(pageExtTimes);
        var assetTimes = new List<double>(assetIntTimes.Count + assetExtTimes.Count);
        assetTimes.AddRange(assetIntTimes);
        assetTimes.AddRange(assetExtTimes);
        CrawlStat assetTimesStats = new CrawlStat(assetTimes);
        CrawlStat assetInternalTimesStats = new CrawlStat(assetIntTimes);
        CrawlStat assetExternalTimesStats = new CrawlStat(assetExtTimes);
        
        var pageSizes = new List<double>(pageIntSizes.Count + pageExtSizes.Count);
        pageSizes.AddRange(pageIntSizes);
        pageSizes.AddRange(pageExtSizes);
        CrawlStat pageSizesStats = new CrawlStat(pageSizes);
        CrawlStat pageInternalSizesStats = new CrawlStat(pageIntSizes);
        CrawlStat pageExternalSizesStats = new CrawlStat(pageExtSizes);
        var assetSizes = new List<double>(assetIntSizes.Count + assetExtSizes.Count);
        assetSizes.AddRange(assetIntSizes);
        assetSizes.AddRange(assetExtSizes);
        CrawlStat assetSizesStats = new CrawlStat(assetSizes);
        CrawlStat assetInternalSizesStats = new CrawlStat(assetIntSizes);
        CrawlStat assetExternalSizesStats = new CrawlStat(assetExtSizes);

        // These totals come from project-level counts, while the redirect and SSL figures in
        // "counts" come from the scan above.
        ProjectCounts projectCounts = new ProjectCounts(p);
        await projectCounts.Get();

        /* Timings */
        JsonObject timings = new JsonObject
        {
            ["assetStd"] = assetTimesStats.StandardDeviation,
            ["asset50"] = Math.Round(assetTimesStats.TimeMedian),
            ["asset90"] = Math.Round(assetTimesStats.Time90),
            ["asset95"] = Math.Round(assetTimesStats.Time95),
            ["assetInternalStd"] = assetInternalTimesStats.StandardDeviation,
            ["assetInternal50"] = Math.Round(assetInternalTimesStats.TimeMedian),
            ["assetInternal90"] = Math.Round(assetInternalTimesStats.Time90),
            ["assetInternal95"] = Math.Round(assetInternalTimesStats.Time95),
            ["assetExternalStd"] = assetExternalTimesStats.StandardDeviation,
            ["assetExternal50"] = Math.Round(assetExternalTimesStats.TimeMedian),
            ["assetExternal90"] = Math.Round(assetExternalTimesStats.Time90),
            ["assetExternal95"] = Math.Round(assetExternalTimesStats.Time95),
            ["pageStd"] = pageTimesStats.StandardDeviation,
            ["page50"] = Math.Round(pageTimesStats.TimeMedian),
            ["page90"] = Math.Round(pageTimesStats.Time90),
            ["page95"] = Math.Round(pageTimesStats.Time95),
            ["pageInternalStd"] = pageInternalTimesStats.StandardDeviation,
            ["pageInternal50"] = Math.Round(pageInternalTimesStats.TimeMedian),
            ["pageInternal90"] = Math.Round(pageInternalTimesStats.Time90),
            ["pageInternal95"] = Math.Round(pageInternalTimesStats.Time95),
            ["pageExternalStd"] = pageExternalTimesStats.StandardDeviation,
            ["pageExternal50"] = Math.Round(pageExternalTimesStats.TimeMedian),
            ["pageExternal90"] = Math.Round(pageExternalTimesStats.Time90),
            ["pageExternal95"] = Math.Round(pageExternalTimesStats.Time95)
        };

        /* Sizes */
        JsonObject sizes = new JsonObject
        {
            ["assetStd"] = assetSizesStats.StandardDeviation,
            ["asset50"] = Math.Round(assetSizesStats.TimeMedian),
            ["asset90"] = Math.Round(assetSizesStats.Time90),
            ["asset95"] = Math.Round(assetSizesStats.Time95),
            ["assetInternalStd"] = assetInternalSizesStats.StandardDeviation,
            ["assetInternal50"] = Math.Round(assetInternalSizesStats.TimeMedian),
            ["assetInternal90"] = Math.Round(assetInternalSizesStats.Time90),
            ["assetInternal95"] = Math.Round(assetInternalSizesStats.Time95),
            ["assetExternalStd"] = assetExternalSizesStats.StandardDeviation,
            ["assetExternal50"] = Math.Round(assetExternalSizesStats.TimeMedian),
            ["assetExternal90"] = Math.Round(assetExternalSizesStats.Time90),
            ["assetExternal95"] = Math.Round(assetExternalSizesStats.Time95),
            ["pageStd"] = pageSizesStats.StandardDeviation,
            ["page50"] = Math.Round(pageSizesStats.TimeMedian),
            ["page90"] = Math.Round(pageSizesStats.Time90),
            ["page95"] = Math.Round(pageSizesStats.Time95),
            ["pageInternalStd"] = pageInternalSizesStats.StandardDeviation,
            ["pageInternal50"] = Math.Round(pageInternalSizesStats.TimeMedian),
            ["pageInternal90"] = Math.Round(pageInternalSizesStats.Time90),
            ["pageInternal95"] = Math.Round(pageInternalSizesStats.Time95),
            ["pageExternalStd"] = pageExternalSizesStats.StandardDeviation,
            ["pageExternal50"] = Math.Round(pageExternalSizesStats.TimeMedian),
            ["pageExternal90"] = Math.Round(pageExternalSizesStats.Time90),
            ["pageExternal95"] = Math.Round(pageExternalSizesStats.Time95)
        };

        // The "asset" and "page" totals are the sums of their internal and external indexed
        // counts.
        JsonObject counts = new JsonObject
        {
            ["asset"] = projectCounts.InternalAssetsIndexed + projectCounts.ExternalAssetsIndexed,
            ["assetInternal"] = projectCounts.InternalAssetsIndexed,
            ["assetInternalOk"] = projectCounts.AssetsInternalOk,
            ["assetInternalError"] = projectCounts.AssetsInternalError,
            ["assetInternalNoRobots"] = projectCounts.AssetsInternalNoRobots,
            ["assetInternalRedirect"] = redirectCounts[(ResourceCollection.Asset, false)],
            ["assetInternalSsl"] = sslCounts[(ResourceCollection.Asset, false)],
            ["assetExternal"] = projectCounts.ExternalAssetsIndexed,
            ["assetExternalOk"] = projectCounts.AssetsExternalOk,
            ["assetExternalError"] = projectCounts.AssetsExternalError,
            ["assetExternalNoRobots"] = projectCounts.AssetsExternalNoRobots,
            ["assetExternalRedirect"] = redirectCounts[(ResourceCollection.Asset, true)],
            ["assetExternalSsl"] = sslCounts[(ResourceCollection.Asset, true)],
            ["page"] = projectCounts.InternalPagesIndexed + projectCounts.ExternalPagesIndexed,
            ["pageInternal"] = projectCounts.InternalPagesIndexed,
            ["pageInternalOk"] = projectCounts.PagesInternalOk,
            ["pageInternalError"] = projectCounts.PagesInternalError,
            ["pageInternalNoRobots"] = projectCounts.PagesInternalNoRobots,
            ["pageInternalRedirect"] = redirectCounts[(ResourceCollection.Page, false)],
            ["pageInternalSsl"] = sslCounts[(ResourceCollection.Page, false)],
            ["pageExternal"] = projectCounts.ExternalPagesIndexed,
            ["pageExternalOk"] = projectCounts.PagesExternalOk,
            ["pageExternalError"] = projectCounts.PagesExternalError,
            ["pageExternalNoRobots"] = projectCounts.PagesExternalNoRobots,
            ["pageExternalRedirect"] = redirectCounts[(ResourceCollection.Page, true)],
            ["pageExternalSsl"] = sslCounts[(ResourceCollection.Page, true)]
        };
        // The version appears only inside the "generator" string.
        string welbetorVersion = Utils.Settings.ApplicationVersion;
        // "generated" uses the round-trip "o" format in UTC. "time" is the stopwatch reading
        // rounded to whole milliseconds, taken at the moment this object is built.
        JsonObject metadata = new JsonObject
        {
            ["generator"] = $"welbetor v{welbetorVersion}",
            ["generated"] = DateTime.UtcNow.ToString("o"),
            ["format"] = "2.0.0",
            ["crawl"] = UniqueId,
            ["time"] = Math.Round(sw.Elapsed.TotalMilliseconds)
        };

        // The report has two top-level keys, "__meta__" and "detail".
        JsonObject report = new JsonObject
        {
            ["__meta__"] = metadata
        };
        JsonObject detail = new JsonObject
        {
            { "counts", counts },
            { "sizes", sizes },
            { "timings", timings }
        };
        report["detail"] = detail;

        return report;
    }
    /// <summary>
    /// Finalises the crawl only when ProjectCounts shows no queued items. Otherwise it returns
    /// without writing anything, so calling it repeatedly while work remains has no effect.
    /// </summary>
    public async Task Completed()
    {
        Project p = await (new Projects()).GetById(Project);
        ProjectCounts projectCounts = new ProjectCounts(p);
        await projectCounts.Get();

        if(projectCounts.TotalQueuerQueued > 0) return;

        // A single timestamp is shared by the crawl's Modified value and the project's update, so
        // the two match. It is taken before GetReport, so it is earlier than the report's
        // "generated" value.
        DateTime now = DateTime.UtcNow;
        JsonObject report = await GetReport();
        // The in-memory fields are set before the database write. If the UPDATE fails, the object
        // still shows Complete as true.
        Modified = now;
        Complete = true;
        Report = report.ToJsonString();

        using var connection = await Database.Instance.GetPooledConnection();
        const string updateString = @"UPDATE Crawls SET Complete = @complete, Modified = @now, Report = @report WHERE Id = @id";
        // The same variable holds three commands in turn. Each using block disposes the current
        // command before the variable is reassigned.
        PooledCommand updateCrawl = Database.Instance.GetPooledCommand(connection, updateString);
        using (updateCrawl)
        {
            updateCrawl.Parameters.AddWithValue("@complete", 1);
            updateCrawl.Parameters.AddWithValue("@report", Report);
            // Modified is written as round-trip ISO 8601 text into the VARCHAR column.
            updateCrawl.Parameters.AddWithValue("@now", now.ToString("o"));
            updateCrawl.Parameters.AddWithValue("@id", Id);

            await updateCrawl.ExecuteNonQueryAsync();
        }

        // In SQLite, == is the same equality test as =.
        const string updateProject = @"UPDATE Projects SET Modified = @now WHERE Id == @project";
        updateCrawl = Database.Instance.GetPooledCommand(connection, updateProject);
        using (updateCrawl)
        {
            updateCrawl.Parameters.AddWithValue("@project", Project);
            updateCrawl.Parameters.AddWithValue("@now", now.ToString("o"));
            await updateCrawl.ExecuteNonQueryAsync();
        }

        // Clears the Log of every other crawl in the same project, so only this crawl keeps its
        // log text. It runs last, after this crawl's report and the project's Modified value are
        // saved.
        const string emptyLog = @"UPDATE Crawls SET Log = @empty WHERE Id != @id AND Project = @project";
        updateCrawl = Database.Instance.GetPooledCommand(connection, emptyLog);
        using (updateCrawl)
        {
            updateCrawl.Parameters.AddWithValue("@empty", string.Empty);
            updateCrawl.Parameters.AddWithValue("@project", Project);
            updateCrawl.Parameters.AddWithValue("@id", Id);
            await updateCrawl.ExecuteNonQueryAsync();
        }
    }
}
