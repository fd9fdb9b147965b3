/*
 * Maps one row of the Options key/value table and supplies that table's DDL, indexes and column
 * list for other code to build queries from. The reader constructor expects Id, Key and Value at
 * positions 0 to 2, the order produced by selecting Id followed by SqlOrderedColumns. UpdateValue
 * writes a new value through a cached connection and a pooled command.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Data.Common;

namespace Welbetor.Models
{
    public class Option : BaseModel
    {
        public Option(SqliteDataReader reader)
        {
            Id = (uint)reader.GetInt32(0);
            Key = reader.GetString(1);
            Value = reader.GetString(2);
        }

        public uint Id { get; private set; }
        public string Key { get; private set; }
        public string Value { get; private set; }

        public static string SqlTableCreateCommand()
        {
            // UNIQUE(Key) ON CONFLICT REPLACE means that inserting an existing key deletes the old
            // row and adds a new one with a fresh autoincrement Id. An Option already held in
            // memory can then carry an Id that no longer exists.
            return @"CREATE TABLE IF NOT EXISTS Options
            (
                Id INTEGER Primary Key Autoincrement NOT NULL,
                Key VARCHAR(32) NOT NULL,
                Value VARCHAR(255) NOT NULL,
                UNIQUE(Key) ON CONFLICT REPLACE
            );";
        }

        public static List<string> SqlIndexCreateCommands()
        {
            return new List<string> {
                "CREATE INDEX IF NOT EXISTS IndexOptionsId ON Options (Id);",
                "CREATE INDEX IF NOT EXISTS IndexOptionsKey ON Options (Key);"
            };
        }

        /// <summary>
        /// Leaves out Id, so the same list works for SELECT (after Id) and for INSERT, where SQLite
        /// assigns the Id.
        /// </summary>
        public static string SqlOrderedColumns()
        {
            return "Key, Value";
        }

        public override string ToString()
        {
            return $"{{ Setting {Key} }}";
        }

        /// <summary>
        /// Updates by Id, so if the row was replaced in the meantime, no row changes and no error
        /// is raised. The Value property on this object is refreshed once the update completes.
        /// </summary>
        public async Task UpdateValue(string fieldValue)
        {
            string updateCommandText = "UPDATE Options SET Value = @fieldValue WHERE Id = @id";
            SqliteConnection connection = await Database.Instance.GetPooledConnection();
            SqliteCommand updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText);
            updateCommand.Parameters.AddWithValue("@fieldValue", fieldValue);
            updateCommand.Parameters.AddWithValue("@id", Id);
            await updateCommand.ExecuteNonQueryAsync();
            Value = fieldValue;
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(updateCommand);
        }
    }
}
