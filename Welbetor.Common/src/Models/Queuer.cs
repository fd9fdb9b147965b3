using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

/// <summary>
/// One row of the Queuers table: a URL waiting to be fetched in a project's crawl.
/// </summary>
public class Queuer : BaseModel
{
    public Queuer(SqliteDataReader reader)
    {
        // Id first, then the columns in SqlOrderedColumns order; Url is at ordinal 5.
        Id = (uint)reader.GetInt32(0);
        Project = (uint)reader.GetInt32(1);
        Crawl = (uint)reader.GetInt32(2);
        Created = BaseModel.Iso8601ToDateTime(reader.GetString(3));
        Modified = BaseModel.Iso8601ToDateTime(reader.GetString(4));
        Url = new Uri(reader.GetString(5));
        Type = (QueuerTypes)reader.GetInt32(6);
        External = reader.GetInt32(7) > 0;
    }

    public uint Id { get; set; }
    public uint Project { get; set; }
    public uint Crawl { get; set; }
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset Modified { get; set; }
    public Uri Url { get; set; }
    public QueuerTypes Type { get; set; }
    public bool External { get; set; }

    /// <summary>
    /// A URL is queued once per project: queuing it again is ignored.
    /// </summary>
    public static string SqlTableCreateCommand()
    {
        return @"CREATE TABLE IF NOT EXISTS Queuers
            (
                Id INTEGER Primary Key Autoincrement NOT NULL,
                Project INTEGER NOT NULL,
                Crawl INTEGER NOT NULL,
                Created VARCHAR(32) NOT NULL,
                Modified VARCHAR(32) NOT NULL,
                Url VARCHAR(2048) NOT NULL,
                Type INTEGER NOT NULL,
                External INTEGER NOT NULL,
                UNIQUE(Project, Url) ON CONFLICT IGNORE,
                FOREIGN KEY (Project) REFERENCES Projects(Id) ON DELETE CASCADE
            );";
    }

    public static List<string> SqlIndexCreateCommands()
    {
        return
        [
            "CREATE INDEX IF NOT EXISTS IndexQueuerProjectTypeCreated ON Queuers (Project, Type, Created);",
            "CREATE INDEX IF NOT EXISTS IndexQueuerUrl ON Queuers (Url);"
        ];
    }

    /// <summary>
    /// Id is left out; the order matches the constructor's ordinals 1 to 7.
    /// </summary>
    public static string SqlOrderedColumns()
    {
        return "Project, Crawl, Created, Modified, Url, Type, External";
    }

    public override string ToString() => $"{{ Queuer {Url} }}";
}
