/*
 * Runs caller-built SQLite commands and turns the rows into model objects by reflection, handing
 * the reader to each model's constructor. All the count, exists and insert helpers open the
 * connection themselves, while Filter expects it to be open already. Each insert runs in its own
 * transaction and the insert command is disposed after the commit, so callers can't reuse it.
 * Lookups read only the first row, and GetOrCreate runs the same query again after inserting.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Welbetor.Models;

namespace Welbetor.Models;

public class BaseModelObjects : IDisposable
{

    public string LinedUris(List<Uri> uris) {
        
        // Writes one absolute URI per line; an empty list gives an empty string.
        return string.Join("\n", uris.Select(m => { return m.AbsoluteUri; })
        .ToArray());
    }

    public async Task<uint> CountGeneric(SqliteConnection connection, SqliteCommand queryCommand) {

        await connection.OpenAsync();
        uint count = 0;
        using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
        {
            // Read the data returned by the query
            if (reader.HasRows)
            {
                while (await reader.ReadAsync())
                {
                    // Only column 0 of the first row counts; if there are no rows the result stays
                    // 0.
                    count = (uint)reader.GetInt32(0); // first (only?) column
                    break;
                }
            }
            reader.Close();
        }
        return count;
    }


    public async Task<bool> ExistsGeneric(SqliteConnection connection, SqliteCommand queryCommand) {

        bool val = false;
        await connection.OpenAsync();
        using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
        {
            // HasRows alone answers the question, so no row is read.
            val = reader.HasRows; // max one record
            reader.Close(); 
        }
        return val;
    }

    /// <summary>
    /// Reads first and inserts only on a miss, then re-reads so the returned object reflects
    /// database defaults. IsNewlyInserted marks an object that was just inserted. The model type must have a
    /// constructor taking a SqliteDataReader.
    /// </summary>
    public async Task<T?> GetOrCreateGeneric<T>(SqliteConnection connection, SqliteCommand queryCommand, SqliteCommand insertCommand) where T : BaseModel {
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();

        T? instance = null;

        await connection.OpenAsync();

        using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
        {
            // Read the data returned by the query
            if (reader.HasRows)
            {
                while (await reader.ReadAsync())
                {
                    // Reflection calls the model's reader-taking constructor on the current row;
                    // the break keeps only the first match.
                    instance = (T)Activator.CreateInstance(typeof(T), reader)!;
                    break; // idempotent
                }
            }
            reader.Close();
        }

        // The insert runs only when the first query found nothing.
        if (instance == null) {

            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                // Microsoft.Data.Sqlite won't execute a command on a connection with a pending
                // transaction unless the command is assigned to it.
                insertCommand.Transaction = transaction;
                await insertCommand.ExecuteNonQueryAsync();
                transaction.Commit();
                insertCommand.Dispose();
            }

            // The same query command runs again, so its parameters must still select the row just
            // inserted; if they don't, the method returns null.
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                // Read the data returned by the query
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        instance = (T)Activator.CreateInstance(typeof(T), reader)!;
                        
                        if (instance == null) {
                            break;
                        }
                        // Only this path sets the flag, so a row that was found first keeps its
                        // default.
                        instance.IsNewlyInserted = true;
                        break; // idempotent
                    }
                }
                reader.Close();
            }
        }

        return instance;
    }

    /// <summary>
    /// Inserts unconditionally; any conflict is handled only by whatever the caller's SQL does.
    /// </summary>
    public async Task CreateOrIgnoreGeneric(SqliteConnection connection, SqliteCommand insertCommand) {

        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();

        await connection.OpenAsync();

        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            insertCommand.Transaction = transaction;
            await insertCommand.ExecuteNonQueryAsync();
            transaction.Commit();
            insertCommand.Dispose();
        }
        stopwatch.Stop();
    }

    /// <summary>
    /// Returns false if the query already finds a row and true after the insert commits.
    /// </summary>
    public async Task<bool> CreateIfNotExistsGeneric(SqliteConnection connection, SqliteCommand queryCommand, SqliteCommand insertCommand) {

        bool created = false;

        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();

        await connection.OpenAsync();

        using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
        {
            if (reader.HasRows)
            {
                reader.Close();
                // On this early return insertCommand is not disposed, so the caller still owns it.
                return created;
            }
            reader.Close();
        }

        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            insertCommand.Transaction = transaction;
            await insertCommand.ExecuteNonQueryAsync();
            transaction.Commit();
            insertCommand.Dispose();
            created = true;
        }
        stopwatch.Stop();

        return created;
    }

    /// <summary>
    /// Doesn't open the connection, unlike the other helpers, so the caller must open it first.
    /// </summary>
    public async Task<List<T>> Filter<T>(SqliteConnection connection, SqliteCommand queryCommand) where T : BaseModel {

        List<T> results = new List<T>();

        using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
        {
            // Read the data returned by the query
            if (reader.HasRows)
            {
                while (await reader.ReadAsync())
                {
                    // Every row becomes one instance; a query with no rows gives an empty list.
                    T? instance = (T)Activator.CreateInstance(typeof(T), reader)!;
                    if (instance != null) {
                        results.Add(instance);
                    }
                }
            }
            reader.Close();
        }
        return results;
    }

	public void Dispose()
	{
	}
    
}
