/*
 * Inserts, reads, counts and deletes rows of the Queuers table, each holding a project, crawl, two
 * timestamps, an absolute URL, a type and an external flag. Each method borrows a pooled
 * connection and pooled commands from Database.Instance, runs its SQL, and hands the connection
 * back before the commands. The insert paths write the current UTC time as round-trip "o" text
 * into both timestamp slots. GetNext sorts on that text to pick the oldest row of a project, and
 * Delete removes a row by Id.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welbetor.Models
{
    public class Queuers : BaseModelObjects
    {
        private readonly List<SqliteCommand> batchCreateOrIgnoreCommands = new List<SqliteCommand>();

        public Queuers()
        {

        }

        public override string ToString()
        {
            return "{{ queuers }}";
        }

        /// <summary>
        /// Looks up a row by absolute URL and project alone, so a URL already present under another
        /// crawl, type or external flag counts as existing. Both the lookup and a prepared insert
        /// go to CreateIfNotExistsGeneric, and its bool is returned unchanged.
        /// </summary>
        public async Task<bool> CreateIfNotExists(uint project, uint crawl, Uri url, QueuerTypes type, bool external)
        {
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            string queryCommandText = @"
                SELECT Id
                FROM Queuers
                WHERE Url=@url
                AND Project=@project
            ;";
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            // Lookup and insert both use url.AbsoluteUri, so they compare the same normalized text
            // rather than whatever form the caller typed.
            queryCommand.Parameters.AddWithValue("@url", url.AbsoluteUri);
            queryCommand.Parameters.AddWithValue("@project", project);

            // The VALUES order must line up with the column list from Queuer.SqlOrderedColumns;
            // @now fills the third and fourth slots, so both get the identical timestamp.
            string insertCommandText = @"
                INSERT INTO Queuers (" + Queuer.SqlOrderedColumns() + @")
                VALUES (@project, @crawl, @now, @now, @url, @type, @external)
            ;";
            SqliteCommand insertCommand = Database.Instance.GetPooledCommand(connection, insertCommandText);
            insertCommand.Parameters.AddWithValue("@project", project);
            insertCommand.Parameters.AddWithValue("@crawl", crawl);
            // Round-trip "o" text of a UTC time has a fixed width, so ordering the strings orders
            // the times; GetNext's ORDER BY Created depends on this.
            insertCommand.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            insertCommand.Parameters.AddWithValue("@url", url.AbsoluteUri);
            insertCommand.Parameters.AddWithValue("@type", (uint)type);
            // Stored as 1 or 0, which is the value QueueCount filters on.
            insertCommand.Parameters.AddWithValue("@external", external ? 1 : 0);

            var result = await CreateIfNotExistsGeneric(connection, queryCommand, insertCommand);

            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);
            Database.Instance.PutPooledCommand(insertCommand);

            return result;
        }

        /// <summary>
        /// Skips the lookup that CreateIfNotExists does: SQLite's INSERT OR IGNORE silently drops a
        /// row that would break a constraint on Queuers, so a duplicate costs one statement and
        /// reports nothing.
        /// </summary>
        public async Task CreateOrIgnore(uint project, uint crawl, Uri url, QueuerTypes type, bool external)
        {
            string insertCommandText = @"
                INSERT OR IGNORE INTO Queuers (" + Queuer.SqlOrderedColumns() + @")
                VALUES (@project, @crawl, @now, @now, @url, @type, @external)
            ;";
            SqliteConnection connection = await Database.Instance.GetPooledConnection();
            SqliteCommand insertCommand = Database.Instance.GetPooledCommand(connection, insertCommandText);
            insertCommand.Parameters.AddWithValue("@project", project);
            insertCommand.Parameters.AddWithValue("@crawl", crawl);
            insertCommand.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            insertCommand.Parameters.AddWithValue("@url", url.AbsoluteUri);
            insertCommand.Parameters.AddWithValue("@type", (uint)type);
            insertCommand.Parameters.AddWithValue("@external", external ? 1 : 0);
            await CreateOrIgnoreGeneric(connection, insertCommand);
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(insertCommand);
        }

        /// <summary>
        /// Removes the row with this Id; an unknown Id affects no rows and raises nothing.
        /// </summary>
        public async Task Delete(uint id)
        {
            string deleteCommandText = @"
                DELETE FROM Queuers WHERE Id=@id
            ;";
            SqliteConnection connection = await Database.Instance.GetPooledConnection();
            SqliteCommand deleteCommand = Database.Instance.GetPooledCommand(connection, deleteCommandText);
            deleteCommand.Parameters.AddWithValue("@id", id);
            await deleteCommand.ExecuteNonQueryAsync();
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(deleteCommand);
        }

        /// <summary>
        /// Returns the project's row with the earliest Created text, or null when the project has
        /// none. Reading does not remove the row, so repeated calls return the same row until it is
        /// deleted.
        /// </summary>
        public async Task<Queuer?> GetNext(uint project)
        {
            Queuer? queuer = null;
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            // Id comes first, ahead of the Queuer.SqlOrderedColumns list, which is the layout
            // handed to the Queuer reader constructor.
            string queryCommandText = @"
                SELECT Id, " + Queuer.SqlOrderedColumns() + @"
                FROM Queuers
                WHERE Project=@project
                ORDER BY Created ASC
                LIMIT 1
            ;";
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            queryCommand.Parameters.AddWithValue("@project", project);
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    // The break and LIMIT 1 both cap this at a single row.
                    while (await reader.ReadAsync())
                    {
                        queuer = new Queuer(reader);
                        break;
                    }
                }

                reader.Close();
            }

            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            return queuer;
        }

        public async Task<uint> QueueCount(uint project, bool includeExternal, QueuerTypes type)
        {
            string limit = includeExternal ? string.Empty : "AND External=@external";

            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            string queryCommandText = @"
                SELECT COUNT(*)
                FROM Queuers
                WHERE Project=@project
                AND Type=@type
                " + limit + @"
            ;";
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            queryCommand.Parameters.AddWithValue("@project", project);
            // Bound every time, though the SQL only refers to it when the External filter text was
            // appended.
            queryCommand.Parameters.AddWithValue("@external", 0);
            queryCommand.Parameters.AddWithValue("@type", (int)type);
            uint count = await CountGeneric(connection, queryCommand);

            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            return count;
        }
    }
}
