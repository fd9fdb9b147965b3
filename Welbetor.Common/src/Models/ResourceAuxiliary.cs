using Welbetor.Auxiliary;
using System.Data;

namespace Welbetor.Models;

/// <summary>
/// One indexer's (Search Console / InspectionIndex) contribution for one
/// ResourcesAuxiliary row. Database-backed reads use the constructor, which
/// expects the <see cref="SqlReadColumns"/> layout: the join of ResourcesAuxiliary
/// with the inspection table.
/// </summary>
public class ResourceAuxiliary : BaseModel
{
    /// <summary>
    /// Search-indexer column list for database reads. Flat inline alternative
    /// for callers that don't want the record's identity columns.
    /// </summary>
    public const string SqlSearchColumns = "SearchClicks, SearchImpressions, SearchCtr, SearchPosition, SearchService, SearchUpdated";
    /// <summary>Analytics-indexer column list for database reads.</summary>
    public const string SqlAnalyticsColumns = "AnalyticsViews, AnalyticsVisits, AnalyticsUsers, AnalyticsBounce, AnalyticsDuration, AnalyticsService, AnalyticsUpdated";

    /// <summary>Construct from a SqliteDataReader with the SqlReadColumns layout
    /// (ResourcesAuxiliary joined with the inspection table).</summary>
    public ResourceAuxiliary(Microsoft.Data.Sqlite.SqliteDataReader reader)
    {
        // Column ordinals follow SqlReadColumns, not the table order: search and analytics stats
        // come first at 6 to 16, the inspection columns at 17 to 22, and the two Updated stamps
        // last at 23 and 24. Adding or moving a column in that SELECT shifts every ordinal after
        // it here.
        Id = reader.IsDBNull(0) ? 0 : (uint)reader.GetInt32(0);
        // Project and Url are read without a NULL check, so the SELECT must always produce values
        // for them; a NULL there throws on read.
        Project = (uint)reader.GetInt32(1);
        // NULL stays null rather than zero, which keeps orphan rows (no crawled resource)
        // distinguishable from resource id zero.
        Resource = reader.IsDBNull(2) ? null : (uint)reader.GetInt32(2);
        // Timestamps are stored as text, so a NULL Created or Modified becomes
        // DateTimeOffset.MinValue instead of failing the whole read.
        Created = reader.IsDBNull(3) ? DateTimeOffset.MinValue : Iso8601ToDateTime(reader.GetString(3));
        Modified = reader.IsDBNull(4) ? DateTimeOffset.MinValue : Iso8601ToDateTime(reader.GetString(4));
        Url = reader.GetString(5);
        SearchClicks = reader.IsDBNull(6) ? null : reader.GetInt64(6);
        SearchImpressions = reader.IsDBNull(7) ? null : reader.GetInt64(7);
        SearchCtr = reader.IsDBNull(8) ? null : reader.GetDouble(8);
        SearchPosition = reader.IsDBNull(9) ? null : reader.GetDouble(9);
        // A NULL service maps to zero, which HasSearch treats as "no search write has landed"; the
        // stats columns keep their own nulls independently.
        SearchService = reader.IsDBNull(10) ? 0 : (SearchType)reader.GetInt32(10);
        AnalyticsViews = reader.IsDBNull(11) ? null : reader.GetInt64(11);
        AnalyticsVisits = reader.IsDBNull(12) ? null : reader.GetInt64(12);
        AnalyticsUsers = reader.IsDBNull(13) ? null : reader.GetInt64(13);
        AnalyticsBounce = reader.IsDBNull(14) ? null : reader.GetDouble(14);
        AnalyticsDuration = reader.IsDBNull(15) ? null : reader.GetDouble(15);
        // Zero here means no analytics write, as read by HasAnalytics.
        AnalyticsService = reader.IsDBNull(16) ? 0 : (AnalyticsType)reader.GetInt32(16);

        // Comes from the joined inspection row; zero covers both an inspection row with a NULL
        // service and no matching inspection row at all under an outer join.
        InspectionService = reader.IsDBNull(17) ? 0 : (SearchType)reader.GetInt32(17);
        Inspected = reader.IsDBNull(18) ? null : Iso8601ToDateTime(reader.GetString(18));
        // Any positive stored integer counts as indexed and zero or below as not indexed; NULL
        // stays null, meaning no inspection result.
        SearchIndexed = reader.IsDBNull(19) ? null : reader.GetInt32(19) > 0;
        SearchCoverage = reader.IsDBNull(20) ? null : reader.GetString(20);
        SearchCanonical = reader.IsDBNull(21) ? null : reader.GetString(21);
        SearchCrawled = reader.IsDBNull(22) ? null : Iso8601ToDateTime(reader.GetString(22));
        // SearchUpdated is in the table's column order next to SearchService, but the read layout
        // puts it near the end at ordinal 23.
        SearchUpdated = reader.IsDBNull(23) ? null : Iso8601ToDateTime(reader.GetString(23));
        AnalyticsUpdated = reader.IsDBNull(24) ? null : Iso8601ToDateTime(reader.GetString(24));
    }


    /// <summary>Maps to the ResourcesAuxiliary table's INTEGER PRIMARY KEY. Zero when unset.</summary>
    public uint Id { get; }
    /// <summary>Mutable. The project this record belongs to.</summary>
    public uint Project { get; set; }
    /// <summary>NULL for orphan records whose URL has not been crawled.</summary>
    public uint? Resource { get; set; }
    /// <summary>Mutable. Creation timestamp.</summary>
    public DateTimeOffset Created { get; set; }
    /// <summary>Mutable. Modification timestamp.</summary>
    public DateTimeOffset Modified { get; set; }
    /// <summary>Mutable. The URL (or Analytics page path) this snapshot stats.</summary>
    public string Url { get; set; }

    /// <summary>Search-indexer columns. NULL when the record was not seen by the SC indexer at fetch time.</summary>
    public long? SearchClicks { get; set; }
    /// <summary>NULL when the record was not seen by the SC indexer at fetch time. See <see cref="SearchClicks"/>.</summary>
    public long? SearchImpressions { get; set; }
    /// <summary>NULL when the record was not seen by the SC indexer at fetch time. See <see cref="SearchClicks"/>.</summary>
    public double? SearchCtr { get; set; }
    /// <summary>NULL when the record was not seen by the SC indexer at fetch time. See <see cref="SearchClicks"/>.</summary>
    public double? SearchPosition { get; set; }
    /// <summary>Mutable. 0 = row exists but search-side stats are absent.</summary>
    public SearchType SearchService { get; set; }

    /// <summary>Analytics-indexer columns. NULL when the record was not seen by the Analytics indexer at fetch time.</summary>
    public long? AnalyticsViews { get; set; }
    /// <summary>NULL when the record was not seen by the Analytics indexer at fetch time. See <see cref="AnalyticsViews"/>.</summary>
    public long? AnalyticsVisits { get; set; }
    /// <summary>NULL when the record was not seen by the Analytics indexer at fetch time. See <see cref="AnalyticsViews"/>.</summary>
    public long? AnalyticsUsers { get; set; }
    /// <summary>NULL when the record was not seen by the Analytics indexer at fetch time. See <see cref="AnalyticsViews"/>.</summary>
    public double? AnalyticsBounce { get; set; }
    /// <summary>NULL when the record was not seen by the Analytics indexer at fetch time. See <see cref="AnalyticsViews"/>.</summary>
    public double? AnalyticsDuration { get; set; }
    /// <summary>Mutable. 0 = row exists but analytics-side stats are absent.</summary>
    public AnalyticsType AnalyticsService { get; set; }

    /// <summary>Inspection-side 'service'. 0 when no InspectionIndex enrichment has landed.</summary>
    public SearchType InspectionService { get; set; }
    /// <summary>Inspection-side 'modified'. Null when no InspectionIndex enrichment has landed.</summary>
    public DateTimeOffset? Inspected { get; set; }

    /// <summary>Mutable. InspectionIndex-side. Null when no InspectionIndex enrichment has landed.</summary>
    public bool? SearchIndexed { get; set; }
    /// <summary>InspectionIndex-side. Null when no InspectionIndex enrichment has landed.</summary>
    public string? SearchCoverage { get; set; }
    /// <summary>InspectionIndex-side. Null when no InspectionIndex enrichment has landed.</summary>
    public string? SearchCanonical { get; set; }
    /// <summary>InspectionIndex-side. Null when no InspectionIndex enrichment has landed.</summary>
    public DateTimeOffset? SearchCrawled { get; set; }
    /// <summary>Mutable. Time of the last Search indexer write.</summary>
    public DateTimeOffset? SearchUpdated { get; set; }
    /// <summary>Mutable. Time of the last Analytics indexer write.</summary>
    public DateTimeOffset? AnalyticsUpdated { get; set; }


    /// <summary>True when at least one Search indexer write has landed for this row.</summary>
    public bool HasSearch => SearchService != 0;
    /// <summary>True when at least one Analytics indexer write has landed for this row.</summary>
    public bool HasAnalytics => AnalyticsService != 0;
    /// <summary>True when InspectionService is set (an InspectionIndex enrichment has landed).</summary>
    public bool HasInspection => InspectionService != 0;
    /// <summary>
    /// The search-family service the page was last seen through. Returns
    /// <see cref="SearchService"/> when search stats have been recorded;
    /// falls back to <see cref="InspectionService"/> otherwise.
    /// </summary>
    public SearchType SearchFamilyService => HasSearch ? SearchService : InspectionService;


    /// <summary>Table-creation DDL for the ResourcesAuxiliary table.</summary>
    public static string SqlTableCreateCommand() => @"CREATE TABLE IF NOT EXISTS ResourcesAuxiliary
            (
                Id INTEGER Primary Key Autoincrement NOT NULL,
                Project INTEGER NOT NULL,
                Resource INTEGER DEFAULT NULL,
                Created VARCHAR(32) NOT NULL,
                Modified VARCHAR(32) NOT NULL,
                Url VARCHAR(2048) NOT NULL,
                SearchClicks INTEGER DEFAULT NULL,
                SearchImpressions INTEGER DEFAULT NULL,
                SearchCtr REAL DEFAULT NULL,
                SearchPosition REAL DEFAULT NULL,
                SearchService INTEGER DEFAULT NULL,
                SearchUpdated VARCHAR(32) DEFAULT NULL,
                AnalyticsViews INTEGER DEFAULT NULL,
                AnalyticsVisits INTEGER DEFAULT NULL,
                AnalyticsUsers INTEGER DEFAULT NULL,
                AnalyticsBounce REAL DEFAULT NULL,
                AnalyticsDuration REAL DEFAULT NULL,
                AnalyticsService INTEGER DEFAULT NULL,
                AnalyticsUpdated VARCHAR(32) DEFAULT NULL,
                UNIQUE(Project, Url),
                FOREIGN KEY (Project) REFERENCES Projects(Id) ON DELETE CASCADE,
                FOREIGN KEY (Resource) REFERENCES Resources(Id) ON DELETE CASCADE
            );";

    /// <summary>Index DDL recommended after table creation.</summary>
    public static List<string> SqlIndexCreateCommands() => new([@"CREATE INDEX IF NOT EXISTS IndexResourceAuxiliaryResource ON ResourcesAuxiliary (Resource);"]);

    /// <summary>Table columns in order, without Id.</summary>
    public static string SqlOrderedColumns() => "Project, Resource, Created, Modified, Url, SearchClicks, SearchImpressions, SearchCtr, SearchPosition, SearchService, SearchUpdated, AnalyticsViews, AnalyticsVisits, AnalyticsUsers, AnalyticsBounce, AnalyticsDuration, AnalyticsService, AnalyticsUpdated";

    /// <summary>SELECT clause for the indexer-read join (ResourcesAuxiliary + inspection).</summary>
    public static string SqlReadColumns(string project, string resource, string url) => $@"Auxiliary.Id, {project}, {resource}, Auxiliary.Created, Auxiliary.Modified, {url},
            Auxiliary.SearchClicks, Auxiliary.SearchImpressions, Auxiliary.SearchCtr, Auxiliary.SearchPosition, Auxiliary.SearchService,
            Auxiliary.AnalyticsViews, Auxiliary.AnalyticsVisits, Auxiliary.AnalyticsUsers, Auxiliary.AnalyticsBounce,
            Auxiliary.AnalyticsDuration, Auxiliary.AnalyticsService,
            Inspection.Service, Inspection.Modified, Inspection.Indexed, Inspection.Coverage, Inspection.Canonical, Inspection.Crawled,
            Auxiliary.SearchUpdated, Auxiliary.AnalyticsUpdated";

    /// <summary>Human-readable label.</summary>
    public override string ToString() => "{ ResourceAuxiliary " + Url + " }";
}
