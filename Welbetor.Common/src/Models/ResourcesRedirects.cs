/*
 * Keeps the redirect chain of a resource as numbered steps, one row per hop URL. ResourceRedirect
 * maps a row, and its SqlOrderedColumns list builds both the insert and the select, so column
 * positions line up. ResourcesRedirects replaces one resource's chain inside the caller's
 * transaction. It also reads the chains of many resources in one query, grouped by resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

public class ResourceRedirect : BaseModel
{
    public uint Id { get; }
    public uint Resource { get; set; }
    public uint Step { get; set; }
    public Uri Url { get; set; }

    /// <summary>
    /// Reads by position, so the query must select Id, Resource, Step and Url in that order, as
    /// FilterByResources does.
    /// </summary>
    public ResourceRedirect(SqliteDataReader reader)
    {
        Id = (uint)reader.GetInt32(0);
        Resource = (uint)reader.GetInt32(1);
        Step = (uint)reader.GetInt32(2);
        Url = new Uri(reader.GetString(3));
    }

    public static string SqlTableCreateCommand()
    {
        // ON CONFLICT REPLACE makes an insert for an existing (Resource, Step) overwrite that step
        // instead of failing.
        return @"CREATE TABLE IF NOT EXISTS ResourcesRedirects
            (
                Id INTEGER Primary Key Autoincrement NOT NULL,
                Resource INTEGER NOT NULL,
                Step INTEGER NOT NULL,
                Url VARCHAR(2048) NOT NULL,
                UNIQUE(Resource, Step) ON CONFLICT REPLACE,
                FOREIGN KEY (Resource) REFERENCES Resources(Id) ON DELETE CASCADE
            );";
    }

    public static List<string> SqlIndexCreateCommands()
    {
        return [];
    }

    public static string SqlOrderedColumns()
    {
        return "Resource, Step, Url";
    }

    public override string ToString()
    {
        return $"{{ ResourceRedirect {Step} {Url.AbsoluteUri} }}";
    }
}

public class ResourcesRedirects() : BaseModelObjects()
{
    public override string ToString()
    {
        return "{{ resources redirects }}";
    }

    /// <summary>
    /// fresh = true skips the delete, for a resource with no rows yet. Otherwise the old chain is
    /// removed first, so a shorter new chain leaves no trailing steps behind.
    /// </summary>
    public async Task CreateOrReplace(SqliteConnection connection, SqliteTransaction transaction, uint resource, List<string> redirects, bool fresh = false)
    {
        const string deleteCommandText = @"
                DELETE FROM ResourcesRedirects WHERE Resource = @resource
            ;";
        string insertCommandText = @"
                INSERT INTO ResourcesRedirects (" + ResourceRedirect.SqlOrderedColumns() + @")
                VALUES (@resource, @step, @url)
            ;";

        if (!fresh)
        {
            // Deletes any former redirects of this resource.
            PooledCommand deleteCommand = Database.Instance.GetPooledCommand(connection, deleteCommandText, transaction);

            try
            {
                deleteCommand.Parameters.AddWithValue("@resource", resource);
                await deleteCommand.ExecuteNonQueryAsync();
            }
            finally
            {
                deleteCommand.Dispose();
            }
        }

        // An empty list leaves the resource with no redirects at all, unless fresh skipped the
        // delete.
        if (redirects.Count > 0)
        {
            PooledCommand insertCommand = Database.Instance.GetPooledCommand(connection, insertCommandText, transaction);

            try
            {
                insertCommand.Parameters.AddWithValue("@resource", resource);
                SqliteParameter stepParameter = insertCommand.Parameters.Add("@step", SqliteType.Integer);
                SqliteParameter urlParameter = insertCommand.Parameters.Add("@url", SqliteType.Text);

                for (int i = 0; i < redirects.Count; i++)
                {
                    // Steps start at 1, so ["a", "b"] is stored as step 1 = a and step 2 = b.
                    stepParameter.Value = i + 1;
                    urlParameter.Value = redirects[i];
                    await insertCommand.ExecuteNonQueryAsync();
                }
            }
            finally
            {
                insertCommand.Dispose();
            }
        }
    }

    /// Redirects of some particular resources, grouped by the resource they
    /// belong to and ordered by their step.
    public async Task<Dictionary<uint, List<ResourceRedirect>>> FilterByResources(IReadOnlyList<uint> resources)
    {
        Dictionary<uint, List<ResourceRedirect>> redirectsByResource = [];

        // An empty id list returns an empty dictionary without opening a connection.
        if (resources.Count == 0)
        {
            return redirectsByResource;
        }

        // The ids are uint, so joining them straight into the IN list puts only digits, commas and
        // spaces into the SQL.
        string resourcesInClause = string.Join(", ", resources);
        string queryCommandText = @"
                SELECT Id, " + ResourceRedirect.SqlOrderedColumns() + @"
                FROM ResourcesRedirects
                WHERE Resource IN (" + resourcesInClause + @")
                ORDER BY Resource, Step
            ;";

        using PooledConnection connection = await Database.Instance.GetPooledConnection();
        PooledCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);

        try
        {
            using SqliteDataReader reader = await queryCommand.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                ResourceRedirect redirect = new(reader);

                // ORDER BY Resource, Step fills each list in step order. Resources without
                // redirects get no key at all.
                if (!redirectsByResource.TryGetValue(redirect.Resource, out List<ResourceRedirect>? redirects))
                {
                    redirects = [];
                    redirectsByResource[redirect.Resource] = redirects;
                }

                redirects.Add(redirect);
            }
        }
        finally
        {
            // Disposed in finally, so the command is released even when reading throws.
            queryCommand.Dispose();
        }

        return redirectsByResource;
    }
}
