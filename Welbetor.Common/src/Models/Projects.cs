using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

/// <summary>
/// Data access for the Projects table.
/// </summary>
public class Projects : BaseModelObjects
{
    public Projects() : base() { }

    public override string ToString() => "{{ projects }}";

    /// <summary>
    /// Every project, oldest first.
    /// </summary>
    public async Task<List<Project>> All()
    {
        return await Query("SELECT Id, " + Project.SqlOrderedColumns() + " FROM Projects ORDER BY Id ASC;", _ => { });
    }

    /// <summary>
    /// The projects with these ids, in id order; ids that don't exist are left out.
    /// </summary>
    public async Task<List<Project>> FilterByIds(List<uint> ids)
    {
        if (ids.Count == 0)
        {
            return [];
        }

        return await Query("SELECT Id, " + Project.SqlOrderedColumns() + " FROM Projects WHERE Id IN (" + string.Join(", ", ids.Select((_, i) => "@id" + i)) + ") ORDER BY Id ASC;",
            command =>
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    command.Parameters.AddWithValue("@id" + i, ids[i]);
                }
            });
    }

    /// <summary>
    /// Null when no project has this id.
    /// </summary>
    public async Task<Project?> GetById(uint id)
    {
        List<Project> found = await Query("SELECT Id, " + Project.SqlOrderedColumns() + " FROM Projects WHERE Id = @id;",
            command => command.Parameters.AddWithValue("@id", id));
        return found.FirstOrDefault();
    }

    /// <summary>
    /// The site project for this URL, created with the name taken from the URL when none exists.
    /// </summary>
    public async Task<Project?> GetOrCreate(Uri url)
    {
        return await GetOrCreate(Project.GetNameFromUrls(url.AbsoluteUri), ProjectType.CrawledUrl, url.AbsoluteUri);
    }

    /// <summary>
    /// Returns the project that already has these URLs, else creates one, under this name or, when
    /// another project has it, the name with the first free " (n)" after it. Callers tell a new
    /// project from an existing one by its Created time.
    /// </summary>
    public async Task<Project?> GetOrCreate(string name, ProjectType type, string urls)
    {
        List<string> lines = urls.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        string normalizedUrls = string.Join('\n', lines);
        Uri? first = lines.Select(line => Uri.TryCreate(line, UriKind.Absolute, out Uri? uri) ? uri : null).FirstOrDefault(uri => uri != null);
        if (first == null)
        {
            return null;
        }

        List<Project> existing = await Query("SELECT Id, " + Project.SqlOrderedColumns() + " FROM Projects WHERE Urls = @urls ORDER BY Id ASC LIMIT 1;",
            command => command.Parameters.AddWithValue("@urls", normalizedUrls));
        if (existing.Count > 0)
        {
            return existing[0];
        }

        HashSet<string> taken = [.. (await All()).Select(project => project.Name)];
        string given = name;
        for (int n = 2; taken.Contains(name); n++)
        {
            name = $"{given} ({n})";
        }

        string now = DateTime.UtcNow.ToString("o");
        long id = 0;
        await Database.Instance.Write(async (connection, transaction) =>
        {
            using var insertCommand = Database.Instance.GetPooledCommand(connection,
                "INSERT INTO Projects (" + Project.SqlOrderedColumns() + @")
                VALUES (0, @now, @now, @url, @status, @icon, '', @never, '', '', @name, @type, @urls)
                RETURNING Id;", transaction);
            insertCommand.Parameters.AddWithValue("@now", now);
            insertCommand.Parameters.AddWithValue("@url", first.AbsoluteUri);
            insertCommand.Parameters.AddWithValue("@status", (int)ProjectState.Uninitialized);
            insertCommand.Parameters.AddWithValue("@icon", Array.Empty<byte>());
            insertCommand.Parameters.AddWithValue("@never", DateTimeOffset.MinValue.ToString("o"));
            insertCommand.Parameters.AddWithValue("@name", name);
            insertCommand.Parameters.AddWithValue("@type", (int)type);
            insertCommand.Parameters.AddWithValue("@urls", normalizedUrls);
            id = (long)(await insertCommand.ExecuteScalarAsync())!;
        });

        return await GetById((uint)id);
    }

    private static async Task<List<Project>> Query(string queryCommandText, Action<PooledCommand> bind)
    {
        List<Project> projects = [];
        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        bind(queryCommand);
        using SqliteDataReader reader = await queryCommand.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            projects.Add(new Project(reader));
        }

        return projects;
    }
}
