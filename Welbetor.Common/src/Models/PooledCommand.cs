/*
 * Wraps a SqliteCommand borrowed from a Database pool and forwards execution calls to it. Dispose
 * clears the parameters and text, hands the command back through PutPooledCommand, and drops the
 * reference, so any later use of Command throws ObjectDisposedException.
 */
using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

public class PooledCommand : IDisposable
{
    private SqliteCommand? _command;
    private readonly Database _database;

    internal PooledCommand(SqliteCommand command, Database database)
    {
        _command = command;
        _database = database;
    }

    /// <summary>
    /// Every forwarding member goes through here, so calling any of them after Dispose throws
    /// instead of touching a command that is back in the pool.
    /// </summary>
    public SqliteCommand Command => _command ?? throw new ObjectDisposedException(nameof(PooledCommand));

    /// <summary>
    /// Lets callers that hand the raw command back through PutPooledCommand keep working with it.
    /// </summary>
    public static implicit operator SqliteCommand(PooledCommand pooled) => pooled.Command;

    public SqliteParameterCollection Parameters => Command.Parameters;

    public string CommandText
    {
        get => Command.CommandText;
        set => Command.CommandText = value;
    }

    public Task<int> ExecuteNonQueryAsync()
    {
        return Command.ExecuteNonQueryAsync();
    }

    public Task<SqliteDataReader> ExecuteReaderAsync()
    {
        return Command.ExecuteReaderAsync();
    }

    public Task<object?> ExecuteScalarAsync()
    {
        return Command.ExecuteScalarAsync();
    }

    public void Dispose()
    {
        // The null check makes a second Dispose a no-op, so the same command is never returned to
        // the pool twice.
        if (_command != null)
        {
            // Clear parameters before returning to pool
            _command.Parameters.Clear();
            _command.CommandText = string.Empty;
            
            _database.PutPooledCommand(_command);
            _command = null;
        }

        GC.SuppressFinalize(this);
    }
}
