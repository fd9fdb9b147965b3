/*
 * Wraps a SQLite connection together with the time it was last stamped: the constructor stamps it
 * once, Stamp refreshes the time, and Dispose closes and then disposes the connection.
 */
using System;
using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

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
      System.GC.SuppressFinalize(this);
   }
}
