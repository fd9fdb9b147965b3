/*
 * Reads and creates rows of the Crawls table for a project and hands them back as Crawl objects.
 * Each query selects Id followed by Crawl.SqlOrderedColumns, the order in which the Crawl
 * constructor reads them. When logs are not wanted, it drops ", Log", so the constructor leaves
 * Log empty. Connections and commands are borrowed from Database.Instance: the older methods
 * return them with PutPooledConnection and PutPooledCommand, while the paged and counting ones
 * dispose them through using. CompleteSql supplies the same completion filter to paging and
 * counting, so both see the same rows.
 */
using Humanizer;
using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

public class Crawls : BaseModelObjects
{
	public Crawls() : base()
	{
	}


	public override string ToString() => $"{{ crawls }}";


	/// <summary>
	/// Returns only completed crawls, newest Modified first, at most 100 rows; includeLogs decides
	/// whether the Log column is read.
	/// </summary>
	public async Task<List<Crawl>> FilterByProject(uint id, bool includeLogs)
	{
		List<Crawl> crawls = new();

		SqliteConnection connection = await Database.Instance.GetPooledConnection();
		string allColumns = Crawl.SqlOrderedColumns();
		string columns = Crawl.SqlOrderedColumns().Replace(", Log", string.Empty);
		string requestedColumns = includeLogs ? allColumns : columns;
		string queryCommandText = @"
                SELECT Id, " + requestedColumns + @"
                FROM Crawls
                WHERE 
                    Project = @project AND
                    Complete = @complete
                ORDER BY Modified DESC
                LIMIT 100
            ;";
		SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
		queryCommand.Parameters.AddWithValue("@project", id);
		queryCommand.Parameters.AddWithValue("@complete", 1);
		using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
		{
			if (reader.HasRows)
			{
				while (await reader.ReadAsync())
				{
					crawls.Add(new Crawl(reader));
				}
			}

			reader.Close();
		}
		Database.Instance.PutPooledConnection(connection);
		Database.Instance.PutPooledCommand(queryCommand);

		return crawls;
	}

	/// <summary>
	/// Up to 100 crawls of the project in the given state, newest Modified first.
	/// </summary>
	public async Task<List<Crawl>> FilterByProject(uint id, CrawlCompleteStatus complete, bool includeLogs)
	{
		return await FilterByProject(id, complete, includeLogs, 0, 100, CrawlSortField.Modified, CrawlSortDirection.Descending);
	}

	/// <summary>
	/// One page of the project's crawls in the given state, in the order asked for, the crawl id
	/// breaking ties.
	/// </summary>
	public async Task<List<Crawl>> FilterByProject(uint id, CrawlCompleteStatus complete, bool includeLogs, uint offset, uint perpage,
		CrawlSortField sortField, CrawlSortDirection sortDirection)
	{
		// Column and direction names come only from the fixed switch values, never from caller
		// text, and an unmatched sort field falls back to Id.
		List<Crawl> crawls = new();
		// Timer is the sort's name for the Time column.
		string sortColumn = sortField switch
		{
			CrawlSortField.Created => "Created",
			CrawlSortField.Modified => "Modified",
			CrawlSortField.Complete => "Complete",
			CrawlSortField.Timer => "Time",
			_ => "Id"
		};
		// Id is appended as a second sort key in the same direction, so rows with equal sort
		// values keep a fixed order across pages; offset 20 with perpage 10 returns rows 21 to 30.
		string direction = sortDirection == CrawlSortDirection.Descending ? "DESC" : "ASC";
		string columns = includeLogs ? Crawl.SqlOrderedColumns() : Crawl.SqlOrderedColumns().Replace(", Log", string.Empty);

		// Connection and command are disposed at the end of the method through using, instead of
		// being handed back with PutPooledConnection or PutPooledCommand.
		using var connection = await Database.Instance.GetPooledConnection();
		using var queryCommand = Database.Instance.GetPooledCommand(connection, @"
                SELECT Id, " + columns + @"
                FROM Crawls
                WHERE Project = @project " + CompleteSql(complete) + @"
                ORDER BY " + sortColumn + " " + direction + @", Id " + direction + @"
                LIMIT @limit OFFSET @offset
            ;");
		queryCommand.Parameters.AddWithValue("@project", id);
		queryCommand.Parameters.AddWithValue("@limit", perpage);
		queryCommand.Parameters.AddWithValue("@offset", offset);
		using SqliteDataReader reader = await queryCommand.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			crawls.Add(new Crawl(reader));
		}

		return crawls;
	}

	/// <summary>
	/// Counts with the same completion filter as the paged query, so the count is the total those
	/// pages cover.
	/// </summary>
	public async Task<uint> CountByProject(uint id, CrawlCompleteStatus complete)
	{
		using var connection = await Database.Instance.GetPooledConnection();
		using var queryCommand = Database.Instance.GetPooledCommand(connection,
			"SELECT COUNT(*) FROM Crawls WHERE Project = @project " + CompleteSql(complete) + ";");
		queryCommand.Parameters.AddWithValue("@project", id);
		return Convert.ToUInt32(await queryCommand.ExecuteScalarAsync());
	}

	/// <summary>
	/// Complete matches any positive value and Incomplete only 0; any other status adds no filter,
	/// so every crawl of the project counts.
	/// </summary>
	private static string CompleteSql(CrawlCompleteStatus complete) => complete switch
	{
		CrawlCompleteStatus.Complete => "AND Complete > 0",
		CrawlCompleteStatus.Incomplete => "AND Complete = 0",
		_ => string.Empty
	};

	/// <summary>
	/// Creates a crawl with a fresh GUID, Complete and Timer at 0, an empty JSON object as Report
	/// and an empty Log, with Created and Modified set to the same UTC time. The select by that
	/// GUID and the insert are both passed to GetOrCreateGeneric over the shared connection.
	/// </summary>
	public async Task<Crawl> CreateNew(uint project)
	{
		Guid guid = Guid.NewGuid();

		string queryCommandText = @"
                SELECT Id, " + Crawl.SqlOrderedColumns() + @"
                FROM Crawls
                WHERE UniqueId=@guid
            ;";

		SqliteConnection connection = await Database.Instance.GetPooledConnection();

		SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
		queryCommand.Parameters.AddWithValue("@guid", guid.ToString());

		string insertCommandText = @"
                INSERT OR IGNORE INTO Crawls (" + Crawl.SqlOrderedColumns() + @")
                VALUES (@project, @guid, @now, @now, @complete, @timer, @report, @log)
            ;";

		SqliteCommand insertCommand = Database.Instance.GetPooledCommand(connection, insertCommandText);
		insertCommand.Parameters.AddWithValue("@project", project);
		insertCommand.Parameters.AddWithValue("@guid", guid.ToString());
		insertCommand.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
		insertCommand.Parameters.AddWithValue("@complete", 0);
		insertCommand.Parameters.AddWithValue("@timer", 0);
		insertCommand.Parameters.AddWithValue("@report", "{}");
		insertCommand.Parameters.AddWithValue("@log", string.Empty);

		Crawl crawl = await GetOrCreateGeneric<Crawl>(connection, queryCommand, insertCommand);
		Database.Instance.PutPooledConnection(connection);
		Database.Instance.PutPooledCommand(insertCommand);
		Database.Instance.PutPooledCommand(queryCommand);

		return crawl;
	}

	public async Task<Crawl> GetById(uint id)
	{
		// Stays null when no crawl has this id; otherwise the first row is used and the loop
		// stops.
		Crawl crawl = null;

		SqliteConnection connection = await Database.Instance.GetPooledConnection();
		string queryCommandText = @"
                SELECT Id, " + Crawl.SqlOrderedColumns() + @"
                FROM Crawls
                WHERE Id = @id
            ;";
		SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
		queryCommand.Parameters.AddWithValue("@id", id);
		using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
		{
			if (reader.HasRows)
			{
				while (await reader.ReadAsync())
				{
					crawl = new Crawl(reader);
					break;
				}
			}

			reader.Close();
		}
		Database.Instance.PutPooledConnection(connection);
		Database.Instance.PutPooledCommand(queryCommand);

		return crawl;
	}

	/// <summary>
	/// The report of each project's latest crawl, by project id, read in one query. A project
	/// without crawls has no entry; a crawl not complete, which has no report yet, gives one of
	/// what it stored so far.
	/// </summary>
	public async Task<Dictionary<uint, string>> LatestReportsByProject()
	{
		List<Crawl> latest = new();
		// MAX(Id) per project picks the crawl inserted last, since Id is autoincremented. Log is
		// left out, so each Crawl gets an empty Log. The reader and connection close before any
		// report is built.
		using (var connection = await Database.Instance.GetPooledConnection())
		using (var queryCommand = Database.Instance.GetPooledCommand(connection,
			"SELECT Id, " + Crawl.SqlOrderedColumns().Replace(", Log", string.Empty) + " FROM Crawls WHERE Id IN (SELECT MAX(Id) FROM Crawls GROUP BY Project);"))
		using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
		{
			while (await reader.ReadAsync())
			{
				latest.Add(new Crawl(reader));
			}
		}

		Dictionary<uint, string> reports = new();
		foreach (Crawl crawl in latest)
		{
			// A complete crawl gives its stored Report. For any other crawl, GetReport recomputes
			// a report from the project's resources as they are now, borrowing a further
			// connection for each such crawl.
			reports[crawl.Project] = crawl.Complete ? crawl.Report : (await crawl.GetReport()).ToJsonString();
		}

		return reports;
	}
}
