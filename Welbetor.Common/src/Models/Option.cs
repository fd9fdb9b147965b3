using Microsoft.Data.Sqlite;

namespace Welbetor.Models;


/// <summary>
/// One key/value setting row from the Options table; only Value is meant to change after loading.
/// </summary>
public class Option : BaseModel
{
    /// <summary>
    /// Expects columns in the order Id, Key, Value, matching SELECT Id plus SqlOrderedColumns.
    /// </summary>
    public Option(SqliteDataReader reader)
    {
        Id = (uint)reader.GetInt32(0);
        Key = reader.GetString(1);
        Value = reader.GetString(2);
    }

    public uint Id { get; private set; }
    public string Key { get; private set; }
    public string Value { get; private set; }

    //
    // Utility methods for this type of model

	public static string SqlTableCreateCommand()
	{
        // ON CONFLICT REPLACE means inserting an existing Key deletes the old row and gets a new
        // Id.
        return $@"CREATE TABLE IF NOT EXISTS Options
            (
                {nameof(Id)} INTEGER Primary Key Autoincrement NOT NULL,
                {nameof(Key)} VARCHAR(32) NOT NULL,
                {nameof(Value)} VARCHAR(255) NOT NULL,
                UNIQUE(Key) ON CONFLICT REPLACE
            );";
	}

	public static List<string> SqlIndexCreateCommands() 
	{ 
		// default - no index
		return new List<string>();
	}

	public static string SqlOrderedColumns()
	{
        // Excludes Id so the same list works for INSERT column lists and follows Id in SELECTs.
        return $"{nameof(Key)}, {nameof(Value)}";
	}

	//
	// Custom overrides or additions

	public override string ToString()
	{
		return $"{{ Setting {Key} }}";
	}

    /// <summary>
    /// Update the Value field. Only this specific field should be considered writable!
    /// </summary>
    /// <param name="fieldValue"></param>
    public async Task UpdateValue(string fieldValue)
    {
        // The in-memory Value is refreshed once the database update completes.
        var updateCommandText = $"UPDATE Options SET {nameof(Value)} = @{nameof(fieldValue)} WHERE {nameof(Id)} = @id";

        // Use pooled commands for better performance
        using var connection = await Database.Instance.GetPooledConnection();
        using var updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText);
        
        // Note: supplied paramater field name must be prefixed with "@"
        updateCommand.Parameters.AddWithValue($"@{nameof(fieldValue)}", fieldValue);
        updateCommand.Parameters.AddWithValue("@id", Id);

        await updateCommand.ExecuteNonQueryAsync();
        Value = fieldValue;
    }
}
