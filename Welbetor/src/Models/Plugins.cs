/*
 * Runs the SQL for the Plugins table as a whole: listing every row, deleting by Id, counting,
 * finding by source, and an upsert keyed on Src. Each method takes a pooled connection and pooled
 * commands from Database.Instance and hands them back when done. Rows are built with the Plugin
 * reader constructor, which relies on the Id-then-SqlOrderedColumns order used in every SELECT
 * here. CreateOrIgnoreOrUpdate builds one parameter set and copies it into a lookup, an INSERT OR
 * IGNORE and, for an existing row, an UPDATE that overwrites it.
 */
using System.Threading.Tasks;
using HtmlAgilityPack;
using Welbetor.ViewModels;

namespace Welbetor.Models;

public class Plugins : BaseModelObjects
{
    public Plugins()
    {
    }

    public override string ToString()
    {
        return "{{ Plugins }}";
    }

    // STATE
    public async Task<List<Plugin>> GetThirdPartyInstalled()
    {
        // There is no WHERE clause, so this returns every row in Plugins; an empty table gives an
        // empty list.
        List<Plugin> result = [];
        string cols = Plugin.SqlOrderedColumns();
        string queryCommandText = $"""
                SELECT Id, {cols}
                FROM Plugins
            ;
            """;

        var connection = await Database.Instance.GetPooledConnection();
        var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);

        using (var reader = await queryCommand.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                result.Add(new Plugin(reader));
            }
            reader.Close();
        }
        // The reader is disposed before the connection and command are returned to the pool.
        Database.Instance.PutPooledConnection(connection);
        Database.Instance.PutPooledCommand(queryCommand);

        return result;
    }

    public async Task Delete(uint id)
    {
        string deleteCommandText = $"""
                DELETE FROM Plugins WHERE Id=@id
            ;
            """;

        var connection = await Database.Instance.GetPooledConnection();
        var deleteCommand = Database.Instance.GetPooledCommand(connection, deleteCommandText);
        // An id with no matching row deletes nothing and raises no error.
        deleteCommand.Parameters.AddWithValue("@id", id);
        await deleteCommand.ExecuteNonQueryAsync();
        Database.Instance.PutPooledConnection(connection);
        Database.Instance.PutPooledCommand(deleteCommand);
    }

    public async Task<uint> PluginCount()
    {
        var connection = await Database.Instance.GetPooledConnection();
        string queryCommandText = $"""
                SELECT COUNT(*)
                FROM Plugins
            ;
            """;
        var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        // CountGeneric runs the COUNT(*) query on this connection, and its value is returned as
        // is.
        uint result = await CountGeneric(connection, queryCommand);
        Database.Instance.PutPooledConnection(connection);
        Database.Instance.PutPooledCommand(queryCommand);
        return result;
    }

    public async Task CreateOrIgnoreOrUpdate(ApiPluginSource src, string data)
    {
        // these plugins are saved.
        var connection = await Database.Instance.GetPooledConnection();
        // This command's text is never executed here; it only carries the shared parameter values,
        // which the loops below copy into the commands that do run.
        var dummyCommand = Database.Instance.GetPooledCommand(connection, "@now, @src, @type, @data");
        // One UTC timestamp in round-trip "o" format is used for Created and Modified on insert
        // and for Modified on overwrite.
        dummyCommand.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
        dummyCommand.Parameters.AddWithValue("@src", src.GetPluginSrc());
        dummyCommand.Parameters.AddWithValue("@type", src.GetPluginType());
        dummyCommand.Parameters.AddWithValue("@data", data);

        string cols = Plugin.SqlOrderedColumns();
        string queryCommandText = $"""
                SELECT Id, {cols}
                FROM Plugins
                WHERE Src = @src
            ;
            """;
        var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        // Every carrier parameter is copied, including ones the lookup text does not use; only
        // @src filters the SELECT.
        foreach (Microsoft.Data.Sqlite.SqliteParameter p in dummyCommand.Parameters)
        {
            queryCommand.Parameters.AddWithValue(p.ParameterName, p.Value);
        }

        string insertCommandText = $"""
                INSERT OR IGNORE INTO Plugins ({cols})
                VALUES (@now, @now, @src, @type, @data)
            ;
            """;
        var insertCommand = Database.Instance.GetPooledCommand(connection, insertCommandText);
        foreach (Microsoft.Data.Sqlite.SqliteParameter p in dummyCommand.Parameters)
        {
            // A parameter is added only when its name appears as a substring of the SQL text, so
            // the INSERT gets @now, @src, @type and @data, and the UPDATE also gets @id.
            if (insertCommandText.Contains(p.ParameterName))
            {
                insertCommand.Parameters.AddWithValue(p.ParameterName, p.Value);
            }
        }

        // Src is UNIQUE, so INSERT OR IGNORE does nothing when the row already exists. IsNewlyInserted is
        // read below to decide whether an overwrite is needed.
        var plugin = await GetOrCreateGeneric<Plugin>(connection, queryCommand, insertCommand);
        // The Id is known only after the lookup or insert, so @id is added to the carrier here,
        // before it is copied into the overwrite command.
        dummyCommand.Parameters.AddWithValue("@id", plugin.Id); 

        Database.Instance.PutPooledCommand(queryCommand);
        Database.Instance.PutPooledCommand(insertCommand);

        // For an existing Src the row keeps its Id and Created value while Modified, Type and Data
        // are replaced; Src is set to the same value it was matched on.
        if (plugin.IsNewlyInserted == false) // overwrite everything
        {
            string updateCommandText = $"""
                    UPDATE Plugins
                    SET Modified = @now, Src = @src, Type = @type, Data = @data
                    WHERE Id = @id;
                """;
            var overwriteCommand = Database.Instance.GetPooledCommand(connection, updateCommandText);
            foreach (Microsoft.Data.Sqlite.SqliteParameter p in dummyCommand.Parameters)
            {
                if (updateCommandText.Contains(p.ParameterName))
                {
                    overwriteCommand.Parameters.AddWithValue(p.ParameterName, p.Value);
                }
            }

            await overwriteCommand.ExecuteNonQueryAsync();
            Database.Instance.PutPooledCommand(overwriteCommand);
        }

        Database.Instance.PutPooledConnection(connection);
        Database.Instance.PutPooledCommand(dummyCommand);
    }

    public async Task<Plugin> GetBySrc(ApiPluginSource src)
    {
        // Returns null when no row has this Src; because Src is UNIQUE, at most one row can match,
        // and the loop stops after the first.
        Plugin? plugin = null;
        var connection = await Database.Instance.GetPooledConnection();
        string cols = Plugin.SqlOrderedColumns();
        string queryCommandText = $"""
                SELECT Id, {cols}
                FROM Plugins
                WHERE Src = @src
            ;
            """;
        var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Parameters.AddWithValue("@src", src.GetPluginSrc());
        using (var reader = await queryCommand.ExecuteReaderAsync())
        {
            if (reader.HasRows)
            {
                while (await reader.ReadAsync())
                {
                    plugin = new Plugin(reader);
                    break;
                }
            }
            reader.Close();
        }
        Database.Instance.PutPooledConnection(connection);
        Database.Instance.PutPooledCommand(queryCommand);
        return plugin;
    }
}
