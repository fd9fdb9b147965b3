using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

/// <summary>
/// Wraps the thread's cached SqliteConnection so that disposing hands it back to the database
/// instead of closing it; the twin of PooledCommand.
/// </summary>
public class PooledConnection : IDisposable, IAsyncDisposable
{
    private SqliteConnection? _connection;
    private readonly Database _database;

    internal PooledConnection(SqliteConnection connection, Database database)
    {
        _connection = connection;
        _database = database;
    }

    /// <summary>
    /// Throws after Dispose, since the connection then belongs to the pool again.
    /// </summary>
    public SqliteConnection Connection => _connection ?? throw new ObjectDisposedException(nameof(PooledConnection));

    public static implicit operator SqliteConnection(PooledConnection pooled) => pooled.Connection;

    public void Dispose()
    {
        if (_connection != null)
        {
            _database.PutPooledConnection(_connection);
            _connection = null;
        }

        GC.SuppressFinalize(this);
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
