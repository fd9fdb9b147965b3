/*
 * Reads and fills the Options table. All turns every row into an Option. GetOrCreate prepares a
 * lookup by key and an insert with an empty value, then passes both to the inherited
 * GetOrCreateGeneric. Each method borrows a connection and pooled commands from Database.Instance
 * and returns them before it returns its result.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Data.Common;

namespace Welbetor.Models
{
    public class Options : BaseModelObjects
    {
        private readonly List<SqliteCommand> batchCreateOrIgnoreCommands = new List<SqliteCommand>();

        public Options()
        {

        }

        public override string ToString()
        {
            return "{{ options }}";
        }

        public async Task<List<Option>> All()
        {
            List<Option> optionList = new List<Option>();
            string optionColumns = Option.SqlOrderedColumns();
            // Yields Id, Key, Value, the positions the Option reader constructor reads.
            string queryCommandText = $@"
                SELECT Id, {optionColumns}
                FROM Options
            ;";
            SqliteConnection connection = await Database.Instance.GetPooledConnection();
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);

            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    optionList.Add(new Option(reader));
                }

                reader.Close();
            }

            // The connection goes back to the thread cache once the reader is closed, and the
            // command is reset and pooled after it.
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);
            return optionList;
        }

        public async Task<Option> GetOrCreate(string key)
        {
            string queryCommandText = $@"
                SELECT Id, {Option.SqlOrderedColumns()}
                FROM Options
                WHERE Key=@key
            ;";
            SqliteConnection connection = await Database.Instance.GetPooledConnection();
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            queryCommand.Parameters.AddWithValue("@key", key);
            
            string insertCommandText = $@"
                INSERT INTO Options ({Option.SqlOrderedColumns()})
                VALUES (@key, @value)
            ;";
            // Both commands share the one connection and are ready before the lookup runs; a new
            // key starts with an empty string as its value.
            SqliteCommand insertCommand = Database.Instance.GetPooledCommand(connection, insertCommandText);
            insertCommand.Parameters.AddWithValue("@key", key);
            insertCommand.Parameters.AddWithValue("@value", "");
            Option option = await GetOrCreateGeneric<Option>(connection, queryCommand, insertCommand);
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);
            Database.Instance.PutPooledCommand(insertCommand);
            return option;
        }
    }
}
