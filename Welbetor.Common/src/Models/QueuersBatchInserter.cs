using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

/// <summary>
/// Collects queuers in memory and writes them in one transaction. URLs already queued for the
/// project are ignored by the table; the project's queue tally moves by the rows really added.
/// </summary>
public class QueuersBatchInserter : IDisposable
{
    private readonly List<(uint Project, uint Crawl, Uri Url, QueuerTypes Type, bool External)> pending = [];

    /// <summary>
    /// The resource type is what the caller expects to find; the queue keeps only its lane.
    /// </summary>
    public void AddQueuer(uint project, uint crawl, Uri url, QueuerTypes type, bool external, ResourceType resourceType = ResourceType.Unknown)
    {
        pending.Add((project, crawl, url, type, external));
    }

    public async Task BatchInsert()
    {
        if (pending.Count == 0)
        {
            return;
        }

        string insertCommandText = "INSERT OR IGNORE INTO Queuers (" + Queuer.SqlOrderedColumns() + @")
                VALUES (@project, @crawl, @now, @now, @url, @type, @external);";
        Dictionary<uint, int> added = [];
        await Database.Instance.Write(async (SqliteConnection connection, SqliteTransaction transaction) =>
        {
            // Write may run this again, so the counts start over each time.
            added.Clear();
            string now = DateTime.UtcNow.ToString("o");
            foreach (var queuer in pending)
            {
                using var insertCommand = Database.Instance.GetPooledCommand(connection, insertCommandText, transaction);
                insertCommand.Parameters.AddWithValue("@project", queuer.Project);
                insertCommand.Parameters.AddWithValue("@crawl", queuer.Crawl);
                insertCommand.Parameters.AddWithValue("@now", now);
                insertCommand.Parameters.AddWithValue("@url", queuer.Url.AbsoluteUri);
                insertCommand.Parameters.AddWithValue("@type", (int)queuer.Type);
                insertCommand.Parameters.AddWithValue("@external", queuer.External ? 1 : 0);
                int rows = await insertCommand.ExecuteNonQueryAsync();
                added[queuer.Project] = added.GetValueOrDefault(queuer.Project) + rows;
            }
        });

        foreach ((uint project, int rows) in added)
        {
            ProjectCounts.Tally.For(project)?.Queue(rows);
        }
        pending.Clear();
    }

    public void Dispose()
    {
        pending.Clear();
        GC.SuppressFinalize(this);
    }
}
