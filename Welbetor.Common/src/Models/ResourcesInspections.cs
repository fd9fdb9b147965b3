/*
 * Stores one inspection per project and URL, holding the index verdict, coverage, canonical and
 * crawl time that a search service reported for a page. ResourceInspection gives the table schema.
 * Its unique (Project, Url) pair lets Upsert overwrite a page's earlier inspection instead of
 * adding a second row. ResourcesInspections writes batches, either inside a transaction the caller
 * holds or through a write of its own. It counts how many indexable pages are due for a fresh
 * inspection by comparing each row's Modified with a cutoff. It also deletes a project's rows,
 * either all of them or those of every other service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welbetor.Auxiliary;
using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

public static class ResourceInspection
{
    public static string SqlTableCreateCommand()
    {
        // Created, Modified and Crawled hold UTC times as round-trip "o" text, so comparing them
        // as strings, as CountDue does, follows time order. Indexed is 1, 0 or NULL when the
        // service gave no verdict.
        return @"CREATE TABLE IF NOT EXISTS ResourcesInspections
            (
                Id INTEGER Primary Key Autoincrement NOT NULL,
                Project INTEGER NOT NULL,
                Created VARCHAR(32) NOT NULL,
                Modified VARCHAR(32) NOT NULL,
                Url VARCHAR(2048) NOT NULL,
                Service INTEGER NOT NULL,
                Indexed INTEGER DEFAULT NULL,
                Coverage VARCHAR(255) DEFAULT NULL,
                Canonical VARCHAR(2048) DEFAULT NULL,
                Crawled VARCHAR(32) DEFAULT NULL,
                UNIQUE(Project, Url),
                FOREIGN KEY (Project) REFERENCES Projects(Id) ON DELETE CASCADE
            );";
    }

    public static List<string> SqlIndexCreateCommands()
    {
        return [];
    }
}

public class ResourcesInspections() : BaseModelObjects()
{
    public override string ToString()
    {
        return "{{ resources inspections }}";
    }

    /// <summary>
    /// Asks Database.Instance.Write for a connection and transaction and runs the batch overload
    /// inside it. An empty list returns before any write is requested.
    /// </summary>
    public async Task Upsert(uint project, SearchType service, IReadOnlyList<ResourceAuxiliarySearch> inspections)
    {
        if (inspections.Count == 0)
        {
            // Nothing to write.
            return;
        }

        await Database.Instance.Write(async (connection, transaction) =>
        {
            await Upsert(connection, transaction, project, service, inspections);
        });
    }

    /// <summary>
    /// On a conflict on (Project, Url), the existing row keeps its Id and Created and takes the new
    /// Modified, service and results. inspectedAt stamps the batch with the time the inspection
    /// happened; without it, the current UTC time is used. Every row of one call gets the same
    /// stamp.
    /// </summary>
    public async Task Upsert(SqliteConnection connection, SqliteTransaction transaction, uint project, SearchType service, IReadOnlyList<ResourceAuxiliarySearch> inspections, DateTimeOffset? inspectedAt = null)
    {
        string upsertCommandText = @"
                INSERT INTO ResourcesInspections (Project, Created, Modified, Url, Service, Indexed, Coverage, Canonical, Crawled)
                VALUES (@project, @now, @now, @url, @service, @indexed, @coverage, @canonical, @crawled)
                ON CONFLICT(Project, Url) DO UPDATE SET
                    Modified = excluded.Modified, Service = excluded.Service,
                    Indexed = excluded.Indexed, Coverage = excluded.Coverage,
                    Canonical = excluded.Canonical, Crawled = excluded.Crawled
            ;";

        // Command and parameters are created once for all pages.
        PooledCommand upsertCommand = Database.Instance.GetPooledCommand(connection, upsertCommandText, transaction);

        try
        {
            upsertCommand.Parameters.AddWithValue("@project", project);
            // @now fills both Created and Modified on insert, but only Modified on update, so
            // Created stays the time the URL was first recorded.
            upsertCommand.Parameters.AddWithValue("@now", (inspectedAt ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("o"));
            upsertCommand.Parameters.AddWithValue("@service", (int)service);

            // The per-row parameters are added once with their types, and only their values change
            // in the loop, so one command serves each inspection.
            SqliteParameter urlParameter = upsertCommand.Parameters.Add("@url", SqliteType.Text);
            SqliteParameter indexedParameter = upsertCommand.Parameters.Add("@indexed", SqliteType.Integer);
            SqliteParameter coverageParameter = upsertCommand.Parameters.Add("@coverage", SqliteType.Text);
            SqliteParameter canonicalParameter = upsertCommand.Parameters.Add("@canonical", SqliteType.Text);
            SqliteParameter crawledParameter = upsertCommand.Parameters.Add("@crawled", SqliteType.Text);

            foreach (ResourceAuxiliarySearch inspection in inspections)
            {
                urlParameter.Value = inspection.Url;
                // A null verdict is stored as NULL, kept apart from 0 for not indexed.
                indexedParameter.Value = inspection.Indexed == null ? DBNull.Value : (inspection.Indexed.Value ? 1 : 0);
                coverageParameter.Value = inspection.Coverage ?? (object)DBNull.Value;
                canonicalParameter.Value = inspection.Canonical ?? (object)DBNull.Value;
                // Crawled uses the same UTC round-trip text as Modified, so it sorts the same way.
                crawledParameter.Value = inspection.Crawled == null ? DBNull.Value : inspection.Crawled.Value.UtcDateTime.ToString("o");
                await upsertCommand.ExecuteNonQueryAsync();
            }
        }
        finally
        {
            // Disposed in finally, so the command is released even when a row throws. The
            // transaction is left for its owner to roll back.
            upsertCommand.Dispose();
        }
    }

    /// The number of indexable pages of a project, and how many of them have
    /// no inspection at all or one last checked before the given instant.
    /// The check date is its stored `Modified`, set when it was first
    /// recorded or last refreshed.
    public async Task<(int size, int stale)> CountDue(uint project, DateTimeOffset inspectedAfter)
    {
        using PooledConnection connection = await Database.Instance.GetPooledConnection();
        // The pooled connection is released when this method returns, after the count has been
        // read.
        return await CountDue(connection.Connection, project, inspectedAfter);
    }

    /// Same as the other CountDue method, on a connection the caller holds.
    public async Task<(int size, int stale)> CountDue(SqliteConnection connection, uint project, DateTimeOffset inspectedAfter)
    {
        // One count of the project's indexable pages, and how many of them
        // have no inspection newer than allowed.
        string countCommandText = @"
                SELECT COUNT(*), IFNULL(SUM(NOT EXISTS (
                    SELECT 1 FROM ResourcesInspections AS Inspection
                    WHERE Inspection.Project = Pages.Project AND Inspection.Url = Pages.Url AND Inspection.Modified >= @after)), 0)
                FROM (
                    SELECT DISTINCT Project, Url FROM Resources
                    WHERE Project = @project AND External = 0 AND Type = @page AND Status = 200 AND NoRobots = 0
                ) AS Pages
            ;";
        using SqliteCommand queryCommand = connection.CreateCommand();
        queryCommand.CommandText = countCommandText;
        queryCommand.Parameters.AddWithValue("@project", project);
        // Only the project's internal resources of type Page with status 200 and NoRobots 0 count.
        // DISTINCT counts a URL once even when several Resources rows share it.
        queryCommand.Parameters.AddWithValue("@page", (int)ResourceType.Page);
        // The cutoff is formatted like Modified, so the >= in the query compares text in time
        // order.
        queryCommand.Parameters.AddWithValue("@after", inspectedAfter.UtcDateTime.ToString("o"));
        using SqliteDataReader queryReader = await queryCommand.ExecuteReaderAsync();
        // The aggregate yields one row. IFNULL turns the NULL that SUM gives over no pages into 0,
        // so a project with no indexable pages returns (0, 0). Example: 10 pages, where 3 have no
        // row and 2 were modified before the cutoff, gives (10, 5).
        return await queryReader.ReadAsync() ? (queryReader.GetInt32(0), queryReader.GetInt32(1)) : (0, 0);
    }

    /// Deletes all inspections of a project.
    public async Task Delete(SqliteConnection connection, SqliteTransaction transaction, uint project)
    {
        const string deleteCommandText = "DELETE FROM ResourcesInspections WHERE Project = @project;";
        PooledCommand deleteCommand = Database.Instance.GetPooledCommand(connection, deleteCommandText, transaction);
        try
        {
            deleteCommand.Parameters.AddWithValue("@project", project);
            await deleteCommand.ExecuteNonQueryAsync();
        }
        finally
        {
            deleteCommand.Dispose();
        }
    }

    /// Deletes the inspections of a project that were for another service.
    public async Task DeleteOtherServices(SqliteConnection connection, SqliteTransaction transaction, uint project, SearchType service)
    {
        // Rows with the given service stay, so afterwards the project's inspections are only that
        // service's.
        const string deleteCommandText = "DELETE FROM ResourcesInspections WHERE Project = @project AND Service <> @service;";
        PooledCommand deleteCommand = Database.Instance.GetPooledCommand(connection, deleteCommandText, transaction);
        try
        {
            deleteCommand.Parameters.AddWithValue("@project", project);
            deleteCommand.Parameters.AddWithValue("@service", (int)service);
            await deleteCommand.ExecuteNonQueryAsync();
        }
        finally
        {
            deleteCommand.Dispose();
        }
    }
}
