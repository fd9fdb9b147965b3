/*
 * Pairs a SQLite connection with when it was last handed out. Database stamps it on reuse and
 * disposes it once it is idle past the TTL, and Dispose closes and disposes the wrapped
 * connection.
 */
using Microsoft.Data.Sqlite;

namespace Welbetor.Models
{
    public class TimeStampedConnection : IDisposable
    {
        public TimeStampedConnection(SqliteConnection connection)
        {
            Connection = connection;
            Stamp();
        }

        public SqliteConnection Connection { get; private set; }

        public DateTimeOffset Accessed { get; private set; }

        public void Stamp()
        {
            Accessed = DateTimeOffset.Now;
        }

        public void Dispose()
        {
            Connection.Close();
            Connection.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
