using Microsoft.Data.Sqlite;

namespace Welbetor.Models;


/// <summary>
/// Collection-level queries over the Options table.
/// </summary>
public class Options : BaseModelObjects
{
	private readonly List<SqliteCommand> batchCreateOrIgnoreCommands = new List<SqliteCommand>();

    public Options()
    {
	}

	//
	// Custom overrides or additions

	public override string ToString()
	{
		return "{{ options }}";
	}

	/// <summary>
	/// Reads all Option objects.
	/// </summary>
	public async Task<List<Option>> All()
	{   
		var options = new List<Option>();
		var orderedColumns = Option.SqlOrderedColumns();

		// Column order must match what the Option reader constructor expects.
		var queryCommandText = $"""

			SELECT Id, {orderedColumns}
			FROM Options
		;
		""";

		// Use pooled commands for better performance
		using var connection = await Database.Instance.GetPooledConnection();
		// Declaration order makes the reader dispose before the command and connection return to
		// the pool.
		using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
		using var reader = await queryCommand.ExecuteReaderAsync();
		
		while (await reader.ReadAsync())
		{
			options.Add(new Option(reader));
		}
		
		return options;
	}

	/// <summary>
	/// Reads or, if not found, insert the Option object given by the supplied key.
	/// </summary>
	public async Task<Option> GetOrCreate(string key)
	{
        // Key is unique in the table, so at most one row matches.
        var queryCommandText = $"""

			SELECT Id, {Option.SqlOrderedColumns()}
			FROM Options
			WHERE {nameof(Option.Key)}=@key
		;
		""";

        // A newly created option starts with an empty string Value, since the column is NOT NULL.
        var insertCommandText = $"""

			INSERT INTO Options ({Option.SqlOrderedColumns()})
			VALUES (@key, @value)
		;
		""";

        // Use pooled commands for better performance
        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Parameters.AddWithValue("@key", key);
        // Both commands are prepared on the same pooled connection so the shared helper can run
        // them together.
        using var insertCommand = Database.Instance.GetPooledCommand(connection, insertCommandText);
        insertCommand.Parameters.AddWithValue("@key", key);
        insertCommand.Parameters.AddWithValue("@value", "");

        // Use the shared implementation, passing both command objects
        return await base.GetOrCreateGeneric<Option>(connection.Connection, queryCommand.Command, insertCommand.Command);
	}

}
