/*
 * Maps one row of the Plugins table to an object and writes some of its fields back. The
 * constructor reads columns by position, so any SELECT that feeds it must list Id first and then
 * the columns in the order SqlOrderedColumns gives, as the queries in Plugins do. UpdateField
 * changes one permitted column in the database and then copies the new value and timestamp onto
 * the instance. GetTitle parses the stored Data as JSON through PluginDataValidation and
 * PluginDataMeta to read a display title.
 */
using System.Text.Json;
using System.Text;
using Microsoft.Data.Sqlite;
using Welbetor.ViewModels;

namespace Welbetor.Models;

public class Plugin : BaseModel
{
    /// <summary>
    /// Column positions are fixed: 0 Id, 1 Created, 2 Modified, 3 Src, 4 Type, 5 Data; both
    /// timestamps are stored as ISO 8601 text and converted with Iso8601ToDateTime.
    /// </summary>
    public Plugin(SqliteDataReader reader) : base()
    {
        Id = (uint)reader.GetInt32(0);
        Created = Iso8601ToDateTime(reader.GetString(1));
        Modified = Iso8601ToDateTime(reader.GetString(2));
        Src = reader.GetString(3);
        Type = (PluginType)reader.GetInt32(4);
        Data = reader.GetString(5);
    }

    public uint Id { get; set; }
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset Modified { get; set; }
    public string Src { get; set; }
    public PluginType Type { get; set; }
    public string Data { get; set; }

    /// <summary>
    /// Src is UNIQUE, which lets Plugins.CreateOrIgnoreOrUpdate use INSERT OR IGNORE to detect an
    /// existing row for the same source.
    /// </summary>
    public static string SqlTableCreateCommand()
    {
        return """
            CREATE TABLE IF NOT EXISTS Plugins
            (
                Id INTEGER Primary Key Autoincrement NOT NULL,
                Created VARCHAR(32) NOT NULL,
                Modified VARCHAR(32) NOT NULL,
                Src VARCHAR(2048) NOT NULL UNIQUE,
                Type INTEGER NOT NULL,
                Data TEXT NOT NULL
            );
            """;
    }

    public static List<string> SqlIndexCreateCommands()
    {
        return ["CREATE INDEX IF NOT EXISTS IndexPluginsId ON Plugins (Id);",
                "CREATE INDEX IF NOT EXISTS IndexPluginsCreated ON Plugins (Created);",
                "CREATE INDEX IF NOT EXISTS IndexPluginsModified ON Plugins (Modified);",
                "CREATE INDEX IF NOT EXISTS IndexPluginsSrc ON Plugins (Src);",
                "CREATE INDEX IF NOT EXISTS IndexPluginsType ON Plugins (Type);"
            ];
    }

    /// <summary>
    /// Id is left out so the same list serves as the INSERT column list, where the database assigns
    /// Id, and as the tail of SELECT Id, ... whose order matches the constructor.
    /// </summary>
    public static string SqlOrderedColumns()
    {
        return """
            Created, Modified, Src, Type, Data
            """;
    }

    public override string ToString()
    {
        return $"{{ Plugin {Src} }}";
    }


    // STATE
    public async Task UpdateField(string fieldName, object fieldValue)
    {
        // The column name is spliced into the SQL text rather than bound as a parameter, so this
        // list limits which names can reach it; any other name returns with nothing changed.
        List<string> fieldUpdateWhitelist = ["Data"];
        if (!fieldUpdateWhitelist.Contains(fieldName)) // trying to update a field outside the scope of this function
        {
            return;
        }

        // One timestamp is written to the database as round-trip "o" text and then assigned to
        // Modified, so the stored and in-memory values match.
        var now = DateTime.UtcNow;
        string updateCommandText = @$"UPDATE Plugins SET {fieldName} = @fieldValue, modified = @now WHERE Id = @id";

        var connection = await Database.Instance.GetPooledConnection();
        var updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText);
        updateCommand.Parameters.AddWithValue("@fieldValue", fieldValue);
        updateCommand.Parameters.AddWithValue("@id", Id);
        updateCommand.Parameters.AddWithValue("@now", now.ToString("o"));
        await updateCommand.ExecuteNonQueryAsync();
        Database.Instance.PutPooledConnection(connection);
        Database.Instance.PutPooledCommand(updateCommand);

        // The property is set only after the database write completes; if ExecuteNonQueryAsync
        // throws, the instance keeps its old values.
        GetType().GetProperty(fieldName)?.SetValue(this, fieldValue); // reflection, to set the property by name
        Modified = now;
    }

    public string GetSlug()
    {
        // Base64 of the UTF-8 bytes of Src; for example "ab" becomes "YWI=", and results can
        // contain '+', '/' and '=' padding.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(Src));
    }

    public string GetTitle()
    {
        string title = "Untitled Plugin";

        // Falls back to "Untitled Plugin" when Data is empty, is not valid JSON, is the JSON
        // literal null, lacks a meta object, or has a null title; a meta object with no title key
        // yields an empty string, because PluginDataMeta defaults title to string.Empty.
        if (Data != string.Empty)
        {
            try
            {
                // System.Text.Json matches property names case-sensitively by default, so the JSON
                // keys must be the lowercase meta and title to be picked up.
                PluginDataValidation? o = JsonSerializer.Deserialize<PluginDataValidation>(Data);
                title = o?.meta?.title ?? title;
            }
            catch (NullReferenceException)
            {

            }
            catch (JsonException)
            {

            }

        }

        return title;
    }

    public string GetShortDescription()
    {
        return "description!";
    }
}

/// <summary>
/// Shape of the meta object inside a plugin's JSON Data; each field stays an empty string when its
/// key is absent.
/// </summary>
public class PluginDataMeta
{
    public string url { get; set; } = string.Empty;
    public string title { get; set; } = string.Empty;
    public string category { get; set; } = string.Empty;
    public string version { get; set; } = string.Empty;
    public string author { get; set; } = string.Empty;
    public string synopsis { get; set; } = string.Empty;
    public string description { get; set; } = string.Empty;
}

public class PluginDataValidation
{
    // this ain't the complete validation for the data, just a partial one for the js plugin external data.
    public PluginDataMeta meta { get; set; }
}
