/*
 * Runs SQLite commands built by the caller and maps their rows onto BaseModel subclasses, each
 * built through a public constructor that takes the SqliteDataReader positioned on the current
 * row. Every helper except Filter opens the connection first, and none closes it, so the caller
 * keeps ownership of the connection. Single-row helpers read at most one row and return null or
 * zero when there is none, while list helpers read every row. GetOrCreateGeneric chains a fetch,
 * an insert inside a transaction and a second run of the same query. Readers are disposed before
 * each helper returns, so models must copy what they need in their constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Welbetor.Models
{
    /// <summary>
    /// Useful methods to use in children.
    /// </summary>
    public class BaseModelObjects : IDisposable
    {
        /// <summary>
        /// Nothing is held between calls; this lets callers scope one with using.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Puts a newline between entries and none after the last; an empty list gives an empty
        /// string.
        /// </summary>
        public string LinedUris(List<Uri> uris)
        {
            return String.Join("\n", uris.Select(m => m.AbsoluteUri).ToArray());
        }

        /// <summary>
        /// Returns the first column of the first row as a uint, or 0 when the query yields no rows;
        /// the loop breaks after one read.
        /// </summary>
        public async Task<uint> CountGeneric(SqliteConnection connection, SqliteCommand queryCommand)
        {
            await connection.OpenAsync();
            uint count = 0;

            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        count = (uint)reader.GetInt32(0);
                        break;
                    }
                }

                reader.Close();
            }

            return count;
        }

        /// <summary>
        /// True when the query yields at least one row; no row is read.
        /// </summary>
        public async Task<bool> ExistsGeneric(SqliteConnection connection, SqliteCommand queryCommand)
        {
            bool returnValue = false;

            await connection.OpenAsync();
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                returnValue = reader.HasRows;
                reader.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// Fetches one record with queryCommand. If none comes back, it runs insertCommand inside a
        /// transaction, fetches again and sets IsNewlyInserted on the result. Returns null when the second
        /// fetch also finds nothing.
        /// </summary>
        public async Task<T?> GetOrCreateGeneric<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] T>(
            SqliteConnection connection,
            SqliteCommand queryCommand,
            SqliteCommand insertCommand)
            where T : BaseModel
        {
            T? instance = null;

            await connection.OpenAsync();
            SqliteDataReader reader = await queryCommand.ExecuteReaderAsync();

            // check out the result of our own fetch:
            using (reader)
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        // T needs a public constructor that takes a SqliteDataReader. The
                        // collection expression passes the reader as that constructor's only
                        // argument, and the attribute on T keeps that constructor when the app is
                        // trimmed.
                        instance = (T)Activator.CreateInstance(typeof(T), [reader])!;
                        break;
                    }
                }

                reader.Close();
            }

            // if this is fresh data, see if we have to add it:
            if (instance == null)
            {
                // set it queued up in a transaction
                using (SqliteTransaction? transaction = connection.BeginTransaction())
                {
                    // Microsoft.Data.Sqlite rejects a command on a connection with a pending
                    // transaction unless the command names that transaction, so insertCommand is
                    // bound to it here.
                    insertCommand.Transaction = transaction;
                    await insertCommand.ExecuteNonQueryAsync();
                    // The commit has to come before the refetch, because queryCommand has no
                    // Transaction set and could not run while this transaction is open.
                    transaction.Commit();
                }

                // fetch it again
                reader = await queryCommand.ExecuteReaderAsync();
                using (reader)
                {
                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync())
                        {
                            instance = (T)Activator.CreateInstance(typeof(T), [reader])!;
                            // Only a row that shows up after the insert is flagged; a row found by
                            // the first fetch keeps the default false.
                            instance.IsNewlyInserted = true;
                            break;
                        }
                    }

                    reader.Close();
                }
            }

            return instance;
        }

        public async Task<List<T>> Filter<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] T>(
            SqliteConnection connection,
            SqliteCommand queryCommand)
            where T : BaseModel
        {
            List<T> results = new List<T>();
            // Unlike the other helpers, Filter does not open the connection, so the caller must
            // pass one that is already open.
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        // The reader goes through the params array as a single argument, which
                        // matches the constructor used by the other helpers.
                        T? instance = (T)Activator.CreateInstance(typeof(T), reader)!;
                        if (instance != null)
                        {
                            results.Add(instance);
                        }
                    }
                }

                reader.Close();
            }

            return results;
        }

        /// <summary>
        /// Returns the model built from the first row, or null when the query yields no rows.
        /// </summary>
        public async Task<T?> GetOneGeneric<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] T>(
            SqliteConnection connection,
            SqliteCommand queryCommand)
            where T : BaseModel
        {
            T? instance = null;

            await connection.OpenAsync();
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        instance = (T)Activator.CreateInstance(typeof(T), [reader])!;
                        break;
                    }
                }

                reader.Close();
            }

            return instance;
        }

        /// <summary>
        /// Builds one model per row in reader order; a query with no rows gives an empty list, not
        /// null.
        /// </summary>
        public async Task<List<T>> GetManyGeneric<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] T>(
            SqliteConnection connection,
            SqliteCommand queryCommand)
            where T : BaseModel
        {
            List<T> results = new List<T>();
            await connection.OpenAsync();

            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        T? instance = (T)Activator.CreateInstance(typeof(T), [reader])!;
                        if (instance != null)
                        {
                            results.Add(instance);
                        }
                    }
                }

                reader.Close();
            }

            return results;
        }
    }
}
