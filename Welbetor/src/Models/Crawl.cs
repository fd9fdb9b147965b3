/*
 * Maps one row of the Crawls table to an object and turns a finished crawl into a scored JSON
 * report. The constructor reads columns by position: Id first, then the order given by
 * SqlOrderedColumns, which the SQL builders in Crawls also follow. Finalize copies the running
 * stopwatch and log lines from Crawler.Instance into the row. Completed waits until the project
 * has nothing left queued, then builds the report with GetReport and stores it. GetReport reads
 * every resource of the project, derives rates, percentiles and bonuses, and adds counts from
 * ProjectCounts and host addresses from DNS. Each database step borrows a connection and command
 * from Database.Instance and hands them back afterwards.
 */
using Humanizer;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Net;

namespace Welbetor.Models;

public class Crawl : BaseModel
{
	/// <summary>
	/// Column 0 is Id and columns 1 to 8 follow SqlOrderedColumns, so a query must select Id first
	/// and then those columns in exactly that order.
	/// </summary>
	public Crawl(SqliteDataReader reader) : base()
	{
		Id = (uint)reader.GetInt32(0);
		Project = (uint)reader.GetInt32(1);
		UniqueId = Guid.Parse(reader.GetString(2));
		Created = Iso8601ToDateTime(reader.GetString(3));
		Modified = Iso8601ToDateTime(reader.GetString(4));
		// Any positive stored value counts as complete; 0 means the crawl is still running.
		Complete = reader.GetInt32(5) > 0;
		Timer = (uint)reader.GetInt32(6);
		Report = reader.GetString(7);

		// Queries that strip Log from the column list return only 8 fields, and then Log is set to
		// an empty string instead of being read.
		if (reader.FieldCount > 8)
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
	public uint Timer { get; set; }
	public string Report { get; set; }
	public string Log { get; set; }


	/// <summary>
	/// Project and UniqueId together are unique, and an insert that repeats the pair replaces the
	/// existing row; the Projects foreign key declares that a project's crawls are deleted along
	/// with it.
	/// </summary>
	public static string SqlTableCreateCommand() => @"CREATE TABLE IF NOT EXISTS Crawls
            (
                Id INTEGER Primary Key Autoincrement NOT NULL,
                Project INTEGER NOT NULL,
                UniqueId VARCHAR(64) NOT NULL,
                Created VARCHAR(32) NOT NULL,
                Modified VARCHAR(32) NOT NULL,
                Complete INTEGER NOT NULL,
                Timer INTEGER NOT NULL,
                Report TEXT NOT NULL,                
                Log TEXT NOT NULL,
                UNIQUE(Project, UniqueId) ON CONFLICT REPLACE,
                FOREIGN KEY (Project) REFERENCES Projects(Id) ON DELETE CASCADE
            );";
	public static List<string> SqlIndexCreateCommands() => new()
	{
		"CREATE INDEX IF NOT EXISTS IndexCrawlsId ON Crawls (Id);",
		"CREATE INDEX IF NOT EXISTS IndexCrawlsProject ON Crawls (Project);",
		"CREATE INDEX IF NOT EXISTS IndexCrawlsCreated ON Resources (Created);",
		"CREATE INDEX IF NOT EXISTS IndexCrawlsModified ON Resources (Modified);",
		"CREATE INDEX IF NOT EXISTS IndexCrawlsUniqueId ON Crawls (UniqueId);"
	};

	/// <summary>
	/// Id is left out because it is autoincremented on insert, so readers prepend "Id, "
	/// themselves. Log comes last, so removing ", Log" yields the 8-field list the constructor also
	/// accepts.
	/// </summary>
	public static string SqlOrderedColumns() => "Project, UniqueId, Created, Modified, Complete, Timer, Report, Log";
	public override string ToString() => $"{{ Crawl {UniqueId} }}";


	/// <summary>
	/// Writes the elapsed seconds and the whole log, one entry per line, from the shared
	/// Crawler.Instance into this row; the Timer and Log properties of this object are not updated.
	/// </summary>
	public async Task Finalize()
	{
		uint totalSecondsOnTimer = (uint)Crawler.Instance.GetWatchSeconds();
		string completeLog = string.Join("\n", Crawler.Instance.GetCrawlLogEntriesList());
		string updateCommandText = "UPDATE Crawls SET Timer = @seconds, Log = @log WHERE Id = @id";
		SqliteConnection connection = await Database.Instance.GetPooledConnection();
		SqliteCommand updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText);
		updateCommand.Parameters.AddWithValue("@seconds", totalSecondsOnTimer);
		updateCommand.Parameters.AddWithValue("@log", completeLog);
		updateCommand.Parameters.AddWithValue("@id", Id);
		int queryResult = await updateCommand.ExecuteNonQueryAsync();
		Database.Instance.PutPooledConnection(connection);
		Database.Instance.PutPooledCommand(updateCommand);
	}

	/// <summary>
	/// Interpolates linearly between ranks, as spreadsheet PERCENTILE does, with rank n = (N-1)·p +
	/// 1 counted from 1. For [10,20,30,40] and p = 0.9: n = 3.7, k = 3 and d = 0.7, giving 30 +
	/// 0.7·(40-30) = 37. An empty sequence yields 0.
	/// </summary>
	public double Percentile(double[] sequence, double excelPercentile)
	{
		if (sequence.Length == 0)
		{
			return 0;
		}

		// Sorts the caller's array in place, so the array passed in stays sorted afterwards.
		Array.Sort(sequence);
		int N = sequence.Length;
		double n = (N - 1) * excelPercentile + 1;
		// p = 0 gives rank 1 and p = 1 gives rank N; both cases return an end value directly,
		// without indexing sequence[k].
		if (n == 1d)
		{
			return sequence[0];
		}

		if (n == N)
		{
			return sequence[N - 1];
		}

		int k = (int)n;
		double d = n - k;
		return sequence[k - 1] + d * (sequence[k] - sequence[k - 1]);
	}

	/// <summary>
	/// Builds the report from every resource stored for the project, not just those of this crawl,
	/// in four steps. It collects per-resource values, computes the base score and its reductions,
	/// adds bonuses, then assembles JSON with counts and IP lists. The query command is borrowed
	/// with empty text and filled in below.
	/// </summary>
	public async Task<JObject> GetReport()
	{
		Projects projectsController = new();
		Project project = await projectsController.GetById(Project);
		SqliteConnection connection = await Database.Instance.GetPooledConnection();
		SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, string.Empty);
		Stopwatch timer = new Stopwatch();
		timer.Start();
		List<double> pageTimes = new List<double>();
		List<double> assetTimes = new List<double>();
		List<double> pageSizes = new List<double>();
		List<double> assetSizes = new List<double>();
		List<double> pageStatus = new List<double>();
		List<double> assetStatus = new List<double>();
		List<string> internalIp = new List<string>();
		List<double> anySsl = new();
		List<double> anyRedirect = new();
		List<double> anyExpires = new();
		bool hasRss = false;
		double pageNoRobots = 0;

		queryCommand.CommandText = @"
                SELECT Resources.Id, Resources.Name, Resources.Href, Resources.Collection, Resources.Type, Resources.Status, 
                    Resources.External, Resources.Redirect, Resources.NoRobots, Resources.Ip, ResourcesFullText.Headers, Resources.Size, Resources.Time
                FROM Resources
                INNER JOIN ResourcesFullText ON Resources.Id = ResourcesFullText.Id
		        WHERE Resources.Project = @project
                ORDER BY Created ASC
            ;";
		queryCommand.Parameters.AddWithValue("@project", Project);
		using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
		{
			if (reader.HasRows)
			{
				while (await reader.ReadAsync())
				{
					int resourceId = reader.GetInt32(0);
					string resourceName = reader.GetString(1);
					// resourceId1 holds the Href column; its scheme feeds the SSL ratio.
					string resourceId1 = reader.GetString(2);
					ResourceCollection resourceCollection = (ResourceCollection)reader.GetInt32(3);
					ResourceType resourceType = (ResourceType)reader.GetInt32(4);
					double resourceStatus = reader.GetInt32(5);
					bool resourceExternal = reader.GetInt32(6) == 1;
					bool resourceRedirect = reader.GetInt32(7) == 1;
					bool resourceNoRobots = reader.GetInt32(8) == 1;
					string resourceIp = reader.GetString(9);
					string resourceHeaders = reader.GetString(10);
					double resourceSize = reader.GetInt32(11);
					double resourceTime = reader.GetInt32(12);
					if (resourceType == ResourceType.Rss)
					{
						hasRss = true;
					}
					// These three ratios take every resource, whether page or asset, internal or
					// external, including those marked NoRobots.
					anySsl.Add(resourceId1.StartsWith("https://") ? 1 : 0);
					anyRedirect.Add(resourceRedirect ? 1 : 0);
					anyExpires.Add(resourceHeaders.Contains("Expires:") ? 1 : 0);
					if (resourceCollection == ResourceCollection.Page)
					{
						// Pages marked NoRobots only raise pageNoRobots; every other page gives a
						// status, and only internal ones also give a time, a size and an IP.
						if (!resourceNoRobots)
						{
							pageStatus.Add(resourceStatus);
							if (!resourceExternal && !resourceNoRobots)
							{
								pageTimes.Add(resourceTime);
								pageSizes.Add(resourceSize);
								internalIp.Add(resourceIp);
							}
						}
						else
						{
							pageNoRobots += 1;
						}
					}
					else if (resourceCollection == ResourceCollection.Asset)
					{
						// Assets marked NoRobots are skipped entirely and have no counter of their
						// own.
						if (!resourceNoRobots)
						{
							assetStatus.Add(resourceStatus);
							if (!resourceExternal && !resourceNoRobots)
							{
								assetTimes.Add(resourceTime);
								assetSizes.Add(resourceSize);
								internalIp.Add(resourceIp);
							}
						}
					}
				}
			}
		}

		// Reported as the client in __meta__; nothing in this method changes it.
		string systemId = "unavailable";

		// Base timing score
		double internalPages = pageTimes.Count;
		// Grows with the fifth root of the internal page count, clamped to 1–100000. For example,
		// 0 pages give 10000, 32 pages give 2·10000 = 20000, and 100000 or more give 100000.
		double baseTimeScore = Math.Pow(Math.Max(Math.Min(100000, internalPages), 1), 0.2) * 10000;

		// Adjust for link errors
		double linksTotal = pageStatus.Count;
		// Any status of 400 or above counts as an error; with no statuses the rate is 0 rather
		// than a division by zero.
		double linksErrors = pageStatus.Count(x => x >= 400);
		double linksFailureRate = linksTotal == 0 ? 0 : linksErrors / linksTotal;

		// Adjust for asset errors
		double assetsTotal = assetStatus.Count;
		double assetsErrors = assetStatus.Count(x => x >= 400);
		double assetsFailureRate = assetsTotal == 0 ? 0 : assetsErrors / assetsTotal;

		// Adjust for speed
		double ptSd = pageTimes.Count > 1 ? StandardDeviation(pageTimes) : 0;
		// StandardDeviation needs at least two samples, hence 0 for fewer. Percentile sorts
		// a_ptValues in place, and since ToArray made a copy, pageTimes keeps its order.
		double[] a_ptValues = pageTimes.ToArray();
		double ptMedian = Percentile(a_ptValues, 0.5);
		double pt90 = Percentile(a_ptValues, 0.9);
		double pt95 = Percentile(a_ptValues, 0.95);
		// The four timing figures are summed and divided by 4000. If they total 4000 or more, for
		// example 1000 each, this factor reaches 1 and alone drives the adjusted score to 0.
		double byTimingFactors = (ptSd + ptMedian + pt90 + pt95) / 4000; // Reduction

		// Adjust for robots.txt use
		double penaltyForNoRobots = pageNoRobots > linksTotal ? 0.1 : 0;

		// Combine factors to construct score adjusted by slowness and error rates
		double adjustedScore = baseTimeScore * Math.Max(0, 1 - (penaltyForNoRobots + assetsFailureRate + linksFailureRate + byTimingFactors));
		// Bonuses for RSS, SSL, caching and few redirects
		double baseBonus = 21500;
		// The 0.1 penalty above applies only when NoRobots pages outnumber the other pages. The
		// combined reductions are floored at 0, so the adjusted score never turns negative. RSS
		// earns the full 21500 if any resource is of type Rss.
		int bonusRss = (int)(hasRss ? baseBonus : 0);
		// SSL and caching bonuses scale 21500 by the share of resources with an https Href, or
		// with an Expires header; an empty list averages to 0.
		int bonusSsl = (int)Math.Round(anySsl.DefaultIfEmpty(0).Average() * baseBonus);
		int bonusCaching = (int)Math.Round(anyExpires.DefaultIfEmpty(0).Average() * baseBonus);
		// Each 1% of redirecting resources removes a tenth of the bonus: 5% gives (1-0.5)·21500 =
		// 10750, and 10% or more gives 0. With no resources, DefaultIfEmpty(1) makes the share 1,
		// so the bonus is 0.
		int bonusRedirect = (int)Math.Round(Math.Max(0, (1 - anyRedirect.DefaultIfEmpty(1).Average() * 10) * baseBonus));
		// Final counts
		ProjectCounts counts = new ProjectCounts(project);
		await counts.Get();
		// With every bonus at its maximum, the total can reach 100000 + 4·21500 = 186000.
		adjustedScore += bonusRss + bonusSsl + bonusCaching + bonusRedirect;
		adjustedScore = Math.Round(adjustedScore);

		IPAddress[] hostIps = new IPAddress[0];
		try
		{
			// A failed lookup of the project host leaves hostIps empty so the report still builds;
			// only SocketException is caught.
			hostIps = Dns.GetHostEntry(project.Url.Host.ToString()).AddressList;
		}
		catch (System.Net.Sockets.SocketException) { }

		// crawledIps lists the distinct IPs of internal pages and assets, next to the distinct
		// addresses the host resolves to now, so the two can be compared.
		JObject report = new JObject(
			new JProperty("__meta__", new JObject(
				new JProperty("algorithm", "1.0.0"),
				new JProperty("client", systemId),
				new JProperty("crawl", UniqueId),
				new JProperty("url", project.Url)
			)),
			new JProperty("score", new JObject(
				new JProperty("total", (int)adjustedScore),
				new JProperty("base", new JObject(
					new JProperty("pages", (int)internalPages),
					new JProperty("norobots", (int)pageNoRobots),
					new JProperty("links", new JObject(new JProperty("total", (int)linksTotal), new JProperty("errors", (int)linksErrors))),
					new JProperty("assets", new JObject(new JProperty("total", (int)assetsTotal), new JProperty("errors", (int)assetsErrors))),
					new JProperty("speed", new JObject(new JProperty("sd", ptSd), new JProperty("median", ptMedian), new JProperty("ninety", pt90), new JProperty("ninetyfive", pt95)))
				)),
				new JProperty("bonus", new JObject(
					new JProperty("rss", bonusRss),
					new JProperty("ssl", bonusSsl),
					new JProperty("cache", bonusCaching),
					new JProperty("redirect", bonusRedirect)
				)),
				new JProperty("counts", new JObject(
					new JProperty("pages", counts.InternalPagesIndexed + counts.ExternalPagesIndexed),
					new JProperty("pagesInternal", counts.InternalPagesIndexed),
					new JProperty("pagesInternalOk", counts.PagesInternalOk),
					new JProperty("pagesInternalError", counts.PagesInternalError),
					new JProperty("pagesInternalNoRobots", counts.PagesInternalNoRobots),
					new JProperty("pagesExternal", counts.ExternalPagesIndexed),
					new JProperty("pagesExternalOk", counts.PagesExternalOk),
					new JProperty("pagesExternalError", counts.PagesExternalError),
					new JProperty("pagesExternalNoRobots", counts.PagesExternalNoRobots),
					new JProperty("assets", counts.InternalAssetsIndexed + counts.ExternalAssetsIndexed),
					new JProperty("assetsInternal", counts.InternalAssetsIndexed),
					new JProperty("assetsInternalOk", counts.AssetsInternalOk),
					new JProperty("assetsInternalError", counts.AssetsInternalError),
					new JProperty("assetsInternalNoRobots", counts.AssetsInternalNoRobots),
					new JProperty("assetsExternal", counts.ExternalAssetsIndexed),
					new JProperty("assetsExternalOk", counts.AssetsExternalOk),
					new JProperty("assetsExternalError", counts.AssetsExternalError),
					new JProperty("assetsExternalNoRobots", counts.AssetsExternalNoRobots)
				))
			)),
			new JProperty("validation", new JObject(
				new JProperty("crawledIps", new JArray(internalIp.Distinct().ToList())),
				new JProperty("hostIps", new JArray(hostIps.Distinct().Select(ip => { return ip.ToString(); }).ToList()))
			))
		);

		// The reader is already closed here, so the borrowed command and connection go back to the
		// pool.
		Database.Instance.PutPooledCommand(queryCommand);
		Database.Instance.PutPooledConnection(connection);

		return report;
	}

	/*
	 * When a queue is marked Completed, run the report
	 */
	public async Task Completed()
	{
		// While the project still has queued requests, this returns without changing anything, so
		// it can be called again later; once the queue is empty it stores the report and marks the
		// crawl complete.
		Projects projectsController = new();
		Project project = await projectsController.GetById(Project);
		ProjectCounts counts = new(project);
		await counts.Get();

		// Don't mark as complete until all queued requests are processed
		if (counts.TotalQueuerQueued > 0)
		{
			return;
		}

		// Generate the report
		JObject newReport = await GetReport();

		// Update the crawl to mark it as complete and with the new report
		DateTime now = DateTime.UtcNow;
		// The in-memory fields are set before the row is updated, and the same UTC timestamp,
		// written as a round-trip "o" string, also goes into the project's Modified.
		Modified = now;
		Complete = true;
		Report = newReport.ToString();
		string updateCommandText = "UPDATE Crawls SET Complete = @complete, Modified = @now, Report = @report WHERE Id = @id";
		SqliteConnection connection = await Database.Instance.GetPooledConnection();
		SqliteCommand updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText);
		updateCommand.Parameters.AddWithValue("@complete", 1);
		updateCommand.Parameters.AddWithValue("@report", Report);
		updateCommand.Parameters.AddWithValue("@now", now.ToString("o"));
		updateCommand.Parameters.AddWithValue("@id", Id);
		int queryResult = await updateCommand.ExecuteNonQueryAsync();
		Database.Instance.PutPooledCommand(updateCommand);

		// Update the project reference on modification
		updateCommandText = "UPDATE Projects SET Modified = @now WHERE Id == @project";
		updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText);
		updateCommand.Parameters.AddWithValue("@project", Project);
		updateCommand.Parameters.AddWithValue("@now", now.ToString("o"));
		queryResult = await updateCommand.ExecuteNonQueryAsync();
		Database.Instance.PutPooledCommand(updateCommand);

		// Clear any other existing crawl logs
		updateCommandText = "UPDATE Crawls SET Log = @empty WHERE Id != @id AND Project = @project";
		// Empties Log on every other crawl of the project, so only this crawl keeps its log. One
		// connection serves all three updates and goes back to the pool at the end.
		updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText);
		updateCommand.Parameters.AddWithValue("@empty", string.Empty);
		updateCommand.Parameters.AddWithValue("@project", Project);
		updateCommand.Parameters.AddWithValue("@id", Id);
		queryResult = await updateCommand.ExecuteNonQueryAsync();
		Database.Instance.PutPooledCommand(updateCommand);
		Database.Instance.PutPooledConnection(connection);
	}


	/// <summary>
	/// Computes the sample standard deviation, dividing by count minus one. For [2, 4]: the mean is
	/// 3, the squared deviations sum to 2, and the result is sqrt(2/1) ≈ 1.414.
	/// </summary>
	private double StandardDeviation(IEnumerable<double> values)
	{
		double ret = 0;
		if (values.Count() > 0)
		{
			double avg = values.Average();
			ret = Math.Sqrt(values.Sum(d => Math.Pow(d - avg, 2)) / (values.Count() - 1));
		}
		return ret;
	}
}
