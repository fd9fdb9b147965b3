/*
 * Reads and writes crawled resources for a project in SQLite: a Resources table of per-resource
 * metadata and a ResourcesFullText table holding headers, body and link lists under the same Id.
 * Each query method borrows a pooled connection and command from Database.Instance, binds values
 * as parameters, and maps rows to Resource objects or plain lookups. CreateOrIgnoreOrUpdate strips
 * credential headers, writes both tables inside one Database.Instance.Write delegate, and
 * afterwards moves the project's tally from one count bucket to another. New rows start with link
 * and asset health Unknown, and UpdatePageHealth later grades internal pages by running
 * GetLinkListHealth against the href map built by GetLinkLookup.
 */
using HtmlAgilityPack;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Forms;
using SkiaSharp;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Data.Common;
using Humanizer;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;
using System.Data;

namespace Welbetor.Models;

public class Resources : BaseModelObjects
{
    public Resources() : base() { }

    public override string ToString()
    {
        return "{{ resources }}";
    }

    /// <summary>
    /// Returns the subset of the given hrefs that have a row in the project with NoRobots = 0.
    /// Hrefs that are missing or robots-disallowed are simply absent from the result, and order
    /// follows the database rather than the input.
    /// </summary>
    public async Task<List<string>> ResourcesExistsPublically(uint project, List<string> hrefs)
    {
        // assumed that hrefs.Length > 0
        int maximumHrefs = Database.MaxParameters - 2;
        // The cap is two below the limit because @project and @norobots also take a parameter slot
        // each. Hrefs beyond the cap are dropped, so they can never appear in the result.
        if (hrefs.Count > maximumHrefs)
        {
            hrefs = hrefs.GetRange(0, maximumHrefs);
        }
        var existingHrefs = new List<string>();
        var queryCommandText = string.Empty;

        using var connection = await Database.Instance.GetPooledConnection();
        // The command is created with empty text because the IN list depends on which hrefs are
        // bound; the real text is set once all href parameters exist.
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        var bindParameters = new string[hrefs.Count];
        for (var i = 0; i < hrefs.Count; i++)
        {
            // Blank hrefs leave a null slot in bindParameters. Null slots are skipped when the
            // IN list is joined.
            if (hrefs[i].Trim() != string.Empty)
            {
                // The name keeps the input index even when earlier slots were skipped, so ["a", "
                // ", "c"] binds @href0 and @href2 and the IN list reads "@href0, @href2".
                bindParameters[i] = "@href" + i;
                queryCommand.Command.Parameters.AddWithValue(bindParameters[i], hrefs[i]);
            }
        }

        // find which of the hrefs actually exist publicly in our resources table
        queryCommand.Command.CommandText = @"
                SELECT Href
                FROM Resources
                WHERE Href IN (" + string.Join(", ", bindParameters.Where(p => p != null)) + @")
                AND Project = @project
                AND NoRobots = @norobots
            ;";
        queryCommand.Command.Parameters.AddWithValue("@project", project);
        queryCommand.Command.Parameters.AddWithValue("@norobots", 0);

        using var reader = await queryCommand.Command.ExecuteReaderAsync();

        if (reader.HasRows)
        {
            while (await reader.ReadAsync())
            {
                var href = reader.GetString(0);
                existingHrefs.Add(href);
            }
        }

        return existingHrefs;
    }

    /// <summary>
    /// Counts the project's resources, narrowed by up to three optional clauses that are spliced
    /// into the SQL text. includeExternal = true drops the External filter, ResourceCollection.Any
    /// drops the Collection filter, and the status group picks a range or none.
    /// </summary>
    public async Task<uint> ResourceCount(uint project, ResourceCollection collection, bool includeExternal, RequestStatusGroup status)
    {
        var externalWhereSQL = (includeExternal == true) ? string.Empty : "AND External=@external"; // We ask for "the opposite" of this, because we are querying the count of internal-only
        var collectionWhereSQL = (collection == ResourceCollection.Any) ? string.Empty : "AND Collection=@collection";
        // Ok keeps 200–299 and Error keeps 300 and above, so 1xx codes and a stored status of 0
        // fall into neither group; any other group value adds no status filter.
        var statusWhereSQL =
            status switch
            {
                RequestStatusGroup.Ok => "AND status >= 200 AND status < 300",
                RequestStatusGroup.Error => "AND status >= 300",
                _ => string.Empty,
            };

        var queryCommandText = @"
                SELECT COUNT(*)
                FROM Resources
                WHERE Project=@project
                " + externalWhereSQL + @"
                " + collectionWhereSQL + @"
                " + statusWhereSQL + @"
            ;";

        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Command.Parameters.AddWithValue("@project", project);
        // @external and @collection are bound on every call; when their clause was left out of the
        // text they go unreferenced.
        queryCommand.Command.Parameters.AddWithValue("@external", 0);
        queryCommand.Command.Parameters.AddWithValue("@collection", (uint)collection);
        return await CountGeneric(connection.Connection, queryCommand.Command);
    }

    public async Task<bool> ResourceExists(uint project, string href)
    {
        var queryCommandText = @"
                SELECT Id
                FROM Resources
                WHERE Href = @href
                AND Project = @project
            ;";

        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Command.Parameters.AddWithValue("@href", href);
        queryCommand.Command.Parameters.AddWithValue("@project", project);
        return await ExistsGeneric(connection.Connection, queryCommand.Command);
    }

    // Credential-bearing headers embed the request's own credentials
    // (e.g. a crawl's Auth header), so such headers are not stored with the resource.
    private static readonly HashSet<string> CredentialHeaderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization",
        "Proxy-Authorization",
        "X-Auth-Token"
    };

    /// <summary>
    /// Removes credential headers from a raw header block, along with any continuation lines that
    /// belong to them. Null or empty input is returned unchanged. The block is split on '\n' only,
    /// so a trailing '\r' stays on each kept line and the join restores the original line breaks.
    /// </summary>
    public static string StripCredentialHeaders(string headers)
    {
        if (string.IsNullOrEmpty(headers))
        {
            return headers;
        }
        var kept = new List<string>();
        var omitting = false;
        foreach (var line in headers.Split('\n'))
        {
            // Lines that don't start a header continue the previous one, and follow its omission
            var colon = line.IndexOf(':');
            // A line starts a new header only if a colon after the first character is followed by
            // a space and the name before it has no space, tab, ';' or '='. "Authorization: Bearer
            // x" starts a header, while "  more: text" and "a=b: c" are treated as continuations.
            if (colon > 0 && colon + 1 < line.Length && line[colon + 1] == ' ' && !line.AsSpan(0, colon).ContainsAny(" \t;="))
            {
                omitting = CredentialHeaderNames.Contains(line.Substring(0, colon));
                if (omitting)
                {
                    continue;
                }
            }
            else if (omitting)
            {
                continue;
            }
            kept.Add(line);
        }
        return string.Join('\n', kept);
    }

    // Not actually a create or ignore or update - RawController has different
    // semantics. We assume that the caller has already called ResourceExists
    // to see if this href should be updated.
    public async Task CreateOrIgnoreOrUpdate(uint project, uint crawl, string name, string href, Uri url, ResourceCollection collection, ResourceType type, int status, bool external, bool redirect, bool norobots, IPAddress ip, string headers, string body, uint size, uint transferred, uint time, List<string> links, List<string> assets, List<string> redirects)
    {
        // Both stay -1 when this call inserts or updates nothing. A fresh insert sets only
        // countedTo, while an update sets both.
        var countedFrom = -1;
        var countedTo = -1;

        var insertCommandText = @"
                INSERT OR IGNORE INTO Resources (" + Resource.SqlOrderedColumns() + @")
                VALUES (@project, @crawl, @now, @now, @name, @href, @url, @collection, @type, @status, @external, @redirect, @norobots, @ip, @size, @time, @linksHealth, @assetsHealth, @transferred)
                RETURNING Id
            ;";

        var insertFullTextCommandText = @"
                INSERT INTO ResourcesFullText (Id, Project, Name, NameExploded, Href, HrefExploded, Url, Collection, Type, Status, External, Redirect, NoRobots, Headers, Content, Time, Links, Assets)
                VALUES (@id, @project, @name, @nameExploded, @href, @hrefExploded, @url, @collection, @type, @status, @external, @redirect, @norobots, @headers, @content, @time, @searchlinks, @searchassets)
            ;";

        // A robots-disallowed record is never written over an existing row of any kind. This check
        // runs on its own pooled connection, outside the write transaction used below.
        if (norobots)
        {
            using var connection = await Database.Instance.GetPooledConnection();
            var existingResource = await FindExisting(connection.Connection, null, project, href);
            if (existingResource != null)
            {
                return; // don't update an existing robots resource page (which could have become links/assets)
            }
        }

        // Trimmed comparison, so " /a " counts as a self link of "/a".
        links = links.Where(link => link.Trim() != href.Trim()).ToList(); // don't store self links
        assets = assets.Where(asset => asset.Trim() != href.Trim()).ToList(); // don't store self assets

        // Some servers don't send us Content-Length: header, so parse out body.Length
        if (size == 0 && body != string.Empty)
        {
            // Byte count rather than character count: "héllo" gives 6, not 5.
            size = (uint)Encoding.UTF8.GetByteCount(body);
        }

        // The round-trip "o" format gives an ISO 8601 UTC timestamp, used for both Created and
        // Modified.
        var now = DateTime.UtcNow.ToString("o");

        var nameExploded = BaseModel.IndexSpacer(name);
        var hrefExploded = "< " + BaseModel.IndexSpacer(href) + " >";

        var storedHeaders = StripCredentialHeaders(headers);

        // Lists become "<a>\n<b>" before de-quoting. An empty list yields "<>", which the Replace
        // removes so that an empty string is stored.
        var searchLinks = BaseModel.IndexDeQuote("<" + string.Join(">\n<", links) + ">").Replace("<>", string.Empty);
        var searchAssets = BaseModel.IndexDeQuote("<" + string.Join(">\n<", assets) + ">").Replace("<>", string.Empty);

        // Write pooled resource
        await Database.Instance.Write(async (SqliteConnection connection, SqliteTransaction transaction) =>
        {
            // Reset inside the delegate so the tally reflects only what this delegate actually
            // wrote.
            countedFrom = -1;
            countedTo = -1;

            object? id;
            using (var insertCommand = Database.Instance.GetPooledCommand(connection, insertCommandText, transaction))
            {
                insertCommand.Parameters.AddWithValue("@project", project);
                insertCommand.Parameters.AddWithValue("@name", name); // Keep for human-reading, do not store ()
                insertCommand.Parameters.AddWithValue("@href", href); // Keep for human-reading's sake
                insertCommand.Parameters.AddWithValue("@url", (url != null) ? url.AbsoluteUri : "error://404");
                insertCommand.Parameters.AddWithValue("@collection", (uint)collection);
                insertCommand.Parameters.AddWithValue("@type", (uint)type);
                insertCommand.Parameters.AddWithValue("@status", status);
                insertCommand.Parameters.AddWithValue("@external", external ? 1 : 0);
                insertCommand.Parameters.AddWithValue("@redirect", redirect ? 1 : 0);
                insertCommand.Parameters.AddWithValue("@norobots", norobots ? 1 : 0);
                insertCommand.Parameters.AddWithValue("@time", time);

                insertCommand.Parameters.AddWithValue("@crawl", crawl);
                insertCommand.Parameters.AddWithValue("@now", now);
                insertCommand.Parameters.AddWithValue("@ip", ip.ToString());
                insertCommand.Parameters.AddWithValue("@size", size);
                insertCommand.Parameters.AddWithValue("@transferred", transferred);
                // Both healths start as Unknown, which is what makes the row eligible for grading
                // in UpdatePageHealth.
                insertCommand.Parameters.AddWithValue("@linksHealth", (uint)ResourceHealth.Unknown);
                insertCommand.Parameters.AddWithValue("@assetsHealth", (uint)ResourceHealth.Unknown);

                // With INSERT OR IGNORE, SQLite returns no RETURNING row when a constraint
                // conflict makes it skip the insert, so a null id sends control to the update
                // branch.
                id = await insertCommand.ExecuteScalarAsync();
            }

            if (id != null)
            {
                // Write Id's full-text resource
                var resourceId = Convert.ToUInt32(id);
                using (var insertFullTextCommand = Database.Instance.GetPooledCommand(connection, insertFullTextCommandText, transaction))
                {
                    insertFullTextCommand.Parameters.AddWithValue("@project", project);
                    insertFullTextCommand.Parameters.AddWithValue("@name", name); // Keep for human-reading, do not store ()
                    insertFullTextCommand.Parameters.AddWithValue("@href", href); // Keep for human-reading's sake
                    insertFullTextCommand.Parameters.AddWithValue("@url", (url != null) ? url.AbsoluteUri : "error://404");
                    insertFullTextCommand.Parameters.AddWithValue("@collection", (uint)collection);
                    insertFullTextCommand.Parameters.AddWithValue("@type", (uint)type);
                    insertFullTextCommand.Parameters.AddWithValue("@status", status);
                    insertFullTextCommand.Parameters.AddWithValue("@external", external ? 1 : 0);
                    insertFullTextCommand.Parameters.AddWithValue("@redirect", redirect ? 1 : 0);
                    insertFullTextCommand.Parameters.AddWithValue("@norobots", norobots ? 1 : 0);
                    insertFullTextCommand.Parameters.AddWithValue("@time", time);

                    insertFullTextCommand.Parameters.AddWithValue("@id", resourceId);
                    insertFullTextCommand.Parameters.AddWithValue("@nameExploded", nameExploded); // Doesn't hurt not to de-quote this here
                    insertFullTextCommand.Parameters.AddWithValue("@hrefExploded", hrefExploded); // Doesn't hurt not to de-quote this here
                    insertFullTextCommand.Parameters.AddWithValue("@headers", storedHeaders);
                    insertFullTextCommand.Parameters.AddWithValue("@content", body);
                    insertFullTextCommand.Parameters.AddWithValue("@searchlinks", searchLinks);
                    insertFullTextCommand.Parameters.AddWithValue("@searchassets", searchAssets);
                    await insertFullTextCommand.ExecuteNonQueryAsync();
                }

                // On a fresh insert, redirects are written only when there are some; the update
                // branch below calls CreateOrReplace even with an empty list.
                if (redirects.Count > 0)
                {
                    await new ResourcesRedirects().CreateOrReplace(connection, transaction, resourceId, redirects, true);
                }

                // A fresh insert only adds to a bucket; countedFrom stays -1.
                countedTo = ProjectCounts.Bucket(collection, external, norobots, status);
            }
            else
            {
                // The resource already exists, so now we need to update it
                // Confirm it exists, and needs updating
                var existingResource = await FindExisting(connection, transaction, project, href);
                // This is the only path that rewrites an existing row: a stored robots placeholder
                // upgraded by a fetchable record. Both tables are updated with one multi-statement
                // command, and Created is reset to now as well.
                if (existingResource != null && existingResource.Value.norobots && !norobots && existingResource.Value.id > 0)
                {
                    // Update existing page (was robots.txt before)
                    var updateCommandText = @"
                        UPDATE Resources
                        SET
                            Project = @project,
                            Crawl = @crawl, Created = @now, Modified = @now, Name = @name,
                            Href = @href, Url = @url, Collection = @collection, Type = @type,
                            Status = @status, External = @external, Redirect = @redirect,
                            NoRobots = @norobots, Ip = @ip, Size = @size, Time = @time,
                            LinksHealth = @linksHealth, AssetsHealth = @assetsHealth,
                            Transferred = @transferred
                        WHERE Id = @id;
                        UPDATE ResourcesFullText
                        SET
                            Project = @project, Name = @name, NameExploded = @nameExploded,
                            Href = @href, HrefExploded = @hrefExploded, Url = @url, Collection = @collection,
                            Type = @type, Status = @status, External = @external, Redirect = @redirect,
                            NoRobots = @norobots, Headers = @headers, Content = @content, Time = @time, Links = @searchlinks,
                            Assets = @searchassets
                        WHERE Id = @id;
                    ";

                    using (var updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText, transaction))
                    {
                        updateCommand.Parameters.AddWithValue("@project", project);
                        updateCommand.Parameters.AddWithValue("@name", name); // Keep for human-reading, not stored ()
                        updateCommand.Parameters.AddWithValue("@href", href); // Keep for human-reading-s sake
                        updateCommand.Parameters.AddWithValue("@url", (url != null) ? url.AbsoluteUri : "error://404");
                        updateCommand.Parameters.AddWithValue("@collection", (uint)collection);
                        updateCommand.Parameters.AddWithValue("@type", (uint)type);
                        updateCommand.Parameters.AddWithValue("@status", status);
                        updateCommand.Parameters.AddWithValue("@external", external ? 1 : 0);
                        updateCommand.Parameters.AddWithValue("@redirect", redirect ? 1 : 0);
                        updateCommand.Parameters.AddWithValue("@norobots", norobots ? 1 : 0);
                        updateCommand.Parameters.AddWithValue("@time", time);

                        updateCommand.Parameters.AddWithValue("@crawl", crawl);
                        updateCommand.Parameters.AddWithValue("@now", now);
                        updateCommand.Parameters.AddWithValue("@ip", ip.ToString());
                        updateCommand.Parameters.AddWithValue("@size", size);
                        updateCommand.Parameters.AddWithValue("@transferred", transferred);
                        updateCommand.Parameters.AddWithValue("@linksHealth", (uint)ResourceHealth.Unknown);
                        updateCommand.Parameters.AddWithValue("@assetsHealth", (uint)ResourceHealth.Unknown);

                        updateCommand.Parameters.AddWithValue("@id", existingResource.Value.id);
                        updateCommand.Parameters.AddWithValue("@nameExploded", nameExploded); // Doesn't hurt not de-quote this here
                        updateCommand.Parameters.AddWithValue("@hrefExploded", hrefExploded); // Doesn't hurt not de-quote this here
                        updateCommand.Parameters.AddWithValue("@headers", storedHeaders);
                        updateCommand.Parameters.AddWithValue("@content", body);
                        updateCommand.Parameters.AddWithValue("@searchlinks", searchLinks);
                        updateCommand.Parameters.AddWithValue("@searchassets", searchAssets);
                        await updateCommand.ExecuteNonQueryAsync();
                    }

                    await new ResourcesRedirects().CreateOrReplace(connection, transaction, existingResource.Value.id, redirects, false);

                    // The old bucket is computed as it was tallied for a robots row, from the
                    // stored collection and external flag with norobots true and status 0, so the
                    // count moves out of that bucket into the new one.
                    countedFrom = ProjectCounts.Bucket(existingResource.Value.collection, existingResource.Value.external, true, 0);
                    countedTo = ProjectCounts.Bucket(collection, external, norobots, status);
                }
            }
        });

        // Runs only after Write has returned. If Tally.For yields null for the project, no counts
        // move.
        ProjectCounts.Tally.For(project)?.Move(countedFrom, countedTo);
    }

    /// <summary>
    /// Looks up the Id, NoRobots flag, collection and External flag for project and href, returning
    /// null when no row matches. It uses the caller's connection and transaction, so inside Write
    /// it sees rows written earlier in the same transaction. Flags are read as integers, and any
    /// value above zero counts as true.
    /// </summary>
    private async Task<(uint id, bool norobots, ResourceCollection collection, bool external)?> FindExisting(SqliteConnection? connection, SqliteTransaction? transaction, uint project, string href)
    {
        var selectCommandText = @"
                SELECT Id, NoRobots, Collection, External
                FROM Resources
                WHERE Project = @project
                AND Href = @href
            ;";

        using var queryCommand = Database.Instance.GetPooledCommand(connection, selectCommandText, transaction);
        queryCommand.Parameters.AddWithValue("@project", project);
        queryCommand.Parameters.AddWithValue("@href", href);
        using (var reader = await queryCommand.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                return ((uint)reader.GetInt32(0), reader.GetInt32(1) > 0, (ResourceCollection)reader.GetInt32(2), reader.GetInt32(3) > 0);
            }
        }
        return null;
    }

    // Gets resource by Id. Returns null if not found
    public async Task<Resource?> FindById(uint id)
    {
        try
        {
            return await GetById(id);
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    // Gets resource by Id. Throws KeyNotFoundException if not found
    public async Task<Resource> GetById(uint id)
    {
        // Only the first row is read; the loop breaks after it, since an Id identifies at most one
        // row.
        Resource? resource = null;

        var queryCommandText = @"
            SELECT Id, " + Resource.SqlOrderedColumns() + @"
            FROM Resources
            WHERE Id = @id
        ;";

        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Command.Parameters.AddWithValue("@id", id);
        using var reader = await queryCommand.Command.ExecuteReaderAsync();
        if (reader.HasRows)
        {
            while (await reader.ReadAsync())
            {
                resource = new Resource(reader);
                break;
            }
        }

        if (resource == null)
        {
            throw new KeyNotFoundException("Resource not found (id = " + id + ")");
        }

        return resource;
    }

    // Gets resource by Href. Returns null if not found
    public async Task<Resource?> GetByHref(uint project, string href)
    {
        Resource? resource = null;

        var queryCommandText = @"
                SELECT Id, " + Resource.SqlOrderedColumns() + @"
                FROM Resources
                WHERE Project = @project
                AND Href = @href
            ;";

        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Command.Parameters.AddWithValue("@project", project);
        queryCommand.Command.Parameters.AddWithValue("@href", href);
        using (var reader = await queryCommand.Command.ExecuteReaderAsync())
        {
            if (reader.HasRows)
            {
                while (await reader.ReadAsync())
                {
                    resource = new Resource(reader);
                    break;
                }
            }
        }

        return resource;
    }

    /// <summary>
    /// Loads every resource in the project whose Href is in the list, ordered by Type. Null, empty
    /// and whitespace-only hrefs are dropped, and unknown hrefs just produce no row.
    /// </summary>
    public async Task<List<Resource>> FilterByHrefs(uint project, string[] hrefs)
    {
        List<Resource> resources = new List<Resource>();
        var queryCommandText = string.Empty;
        hrefs = hrefs.Where(x => !String.IsNullOrEmpty(x)).ToArray();

        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        var bindParameters = new string[hrefs.Length];
        var valid = false;
        for (var i = 0; i < hrefs.Length; i++)
        {
            if (hrefs[i].Trim() != string.Empty)
            {
                bindParameters[i] = "@href" + i;
                queryCommand.Command.Parameters.AddWithValue(bindParameters[i], hrefs[i]);
                valid = true; // At least one valid parameter to bind against
            }
        }

        // When nothing is left to bind, an empty list is returned before any SQL runs, so an empty
        // IN () is never sent.
        if (!valid)
        {
            return resources;
        }

        queryCommand.Command.Parameters.AddWithValue("@project", project);
        queryCommand.Command.CommandText = @"
                SELECT Id, " + Resource.SqlOrderedColumns() + @"
                FROM Resources
                WHERE Project = @project
                AND Href IN (" + String.Join(", ", bindParameters.Where(p => p != null)) + @")
                ORDER BY Type ASC
            ;";

        using (var reader = await queryCommand.Command.ExecuteReaderAsync())
        {
            if (reader.HasRows)
            {
                while (await reader.ReadAsync())
                {
                    var resource = new Resource(reader);
                    resources.Add(resource);
                }
            }
        }

        return resources;
    }

    /// <summary>
    /// Loads resources by Id into a dictionary keyed by Id; ids with no row have no entry. An empty
    /// list returns at once without querying.
    /// </summary>
    public async Task<Dictionary<uint, Resource>> FilterByIds(IReadOnlyList<uint> ids)
    {
        var resourcesById = new Dictionary<uint, Resource>();
        if (ids.Count == 0)
        {
            return resourcesById;
        }

        // The ids are unsigned integers placed directly in the SQL text rather than bound, so [3,
        // 7] becomes "IN (3, 7)". A duplicate id just matches the same row twice, and the
        // dictionary keeps one entry.
        var idList = string.Join(", ", ids);
        var queryCommandText = @"
                SELECT Id, " + Resource.SqlOrderedColumns() + @"
                FROM Resources
                WHERE Id IN (" + idList + @")
            ;";

        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        using var reader = await queryCommand.Command.ExecuteReaderAsync();
        if (reader.HasRows)
        {
            while (await reader.ReadAsync())
            {
                var resource = new Resource(reader);
                resourcesById[resource.Id] = resource;
            }
        }

        return resourcesById;
    }

    /// <summary>
    /// Fetches only the requested full-text columns for the given ids. If there are no ids or no
    /// field is requested, it returns an empty dictionary without touching the database; fields
    /// that were not requested come back as empty strings or empty arrays.
    /// </summary>
    public async Task<Dictionary<uint, Resource.FulltextFields>> GetFulltextFields(
        IReadOnlyList<uint> ids,
        bool includeHeaders,
        bool includeContent,
        bool includeLinks,
        bool includeAssets)
    {
        var fieldsById = new Dictionary<uint, Resource.FulltextFields>();
        if (ids.Count == 0 || (!includeHeaders && !includeContent && !includeLinks && !includeAssets))
        {
            return fieldsById;
        }

        var selectedColumns = new List<string> { "Id" };
        if (includeHeaders) selectedColumns.Add("Headers");
        if (includeContent) selectedColumns.Add("Content");
        if (includeLinks) selectedColumns.Add("Links");
        if (includeAssets) selectedColumns.Add("Assets");

        // The ids form a full-text MATCH expression, so [4, 9] gives "4 OR 9", matched against the
        // Id column of ResourcesFullText.
        var idMatch = string.Join(" OR ", ids);
        var queryCommandText = @"
                SELECT " + string.Join(", ", selectedColumns) + @"
                FROM ResourcesFullText
                WHERE Id MATCH @idMatch
            ;";

        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Command.Parameters.AddWithValue("@idMatch", idMatch);
        using var reader = await queryCommand.Command.ExecuteReaderAsync();
        if (reader.HasRows)
        {
            while (await reader.ReadAsync())
            {
                var id = (uint)reader.GetInt32(0);
                // Columns were selected in the same order the flags are tested below, so index++
                // walks them in step. With only content and links requested, Content is column 1
                // and Links is column 2.
                var index = 1;
                var headers = includeHeaders ? reader.GetString(index++) : string.Empty;
                var content = includeContent ? reader.GetString(index++) : string.Empty;
                var links = includeLinks ? Resource.CleanFulltextList(reader.GetString(index++)) : Array.Empty<string>();
                var assets = includeAssets ? Resource.CleanFulltextList(reader.GetString(index++)) : Array.Empty<string>();

                fieldsById[id] = new Resource.FulltextFields(headers, content, links, assets);
            }
        }

        return fieldsById;
    }

    /// <summary>
    /// Maps every Href in the project to whether it counts as reachable: a status from 200 to 206,
    /// or NoRobots = 1. Dictionary.Add throws if the same Href appears twice for the project.
    /// </summary>
    public async Task<Dictionary<string, bool>> GetLinkLookup(Project project)
    {
        var results = new Dictionary<string, bool>();

        var queryCommandText = @"
                SELECT Href, Status, NoRobots
                FROM Resources
                WHERE Project = @project
            ;";

        using var connection = await Database.Instance.GetPooledConnection();
        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
        queryCommand.Command.Parameters.AddWithValue("@project", project.Id);

        using var reader = await queryCommand.Command.ExecuteReaderAsync();
        if (reader.HasRows)
        {
            while (await reader.ReadAsync())
            {
                results.Add(
                    reader.GetString(0), // href
                    (reader.GetInt32(1) >= 200 && reader.GetInt32(1) <= 206) || reader.GetInt32(2) == 1 // status is 200-206, or its robots.txt resource
                );
            }
        }

        return results;
    }

    /// <summary>
    /// Grades links and assets only for internal Page-collection resources whose health is
    /// still Unknown. The lookup is built once up front, so pages stored after it was built are
    /// seen as Unknown targets. Every update runs in one transaction and is committed only after
    /// the reader is drained.
    /// </summary>
    public async Task UpdatePageHealth(Project project)
    {
        var linkLookup = await GetLinkLookup(project);
        // Caches each raw stored link line and its parsed absolute form, or null. It is shared
        // across all rows, so a link repeated on many pages is parsed once.
        var lookupKeys = new Dictionary<string, string>();

        var queryCommandText = @"SELECT Resources.Id, Resources.Href, ResourcesFullText.Links, ResourcesFullText.Assets
                FROM Resources
                INNER JOIN ResourcesFullText ON ResourcesFullText.Id MATCH Resources.Id
                WHERE Resources.Project = @project
                AND Resources.External = @external
                AND Resources.Collection = @collection
                AND(
                    Resources.LinksHealth = @healthUnknown
                    OR Resources.AssetsHealth = @healthUnknown
                )
                ORDER BY Resources.Created ASC
            ;";

        using var connection = await Database.Instance.GetPooledConnection();

        var updateCommandText = @"
                UPDATE Resources
                SET LinksHealth = @linksHealth, AssetsHealth = @assetsHealth
                WHERE Id = @id
            ;";

        // The transaction is opened on the pooled connection itself. Both commands are bound to
        // it, so every update is visible only after the commit below.
        using var transaction = connection.Connection.BeginTransaction();

        using var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText, transaction);
        queryCommand.Command.Parameters.AddWithValue("@project", project.Id);
        // false is stored by SQLite as 0, matching internal rows.
        queryCommand.Command.Parameters.AddWithValue("@external", false);
        queryCommand.Command.Parameters.AddWithValue("@collection", (uint)ResourceCollection.Page);
        queryCommand.Command.Parameters.AddWithValue("@healthUnknown", (uint)ResourceHealth.Unknown);

        using var updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText, transaction);
        // The update's parameters are created once and reassigned for each row, so the same
        // command is reused for every page.
        var linksHealthParameter = updateCommand.Command.Parameters.Add("@linksHealth", SqliteType.Integer);
        var assetsHealthParameter = updateCommand.Command.Parameters.Add("@assetsHealth", SqliteType.Integer);
        var idParameter = updateCommand.Command.Parameters.Add("@id", SqliteType.Integer);

        using (var reader = await queryCommand.Command.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // Both healths are recomputed and written even when only one of them was Unknown.
                idParameter.Value = reader.GetInt32(0);
                linksHealthParameter.Value = (uint)GetLinkListHealth(linkLookup, reader.GetString(2), lookupKeys);
                assetsHealthParameter.Value = (uint)GetLinkListHealth(linkLookup, reader.GetString(3), lookupKeys);
                await updateCommand.Command.ExecuteNonQueryAsync();
            }
        }

        transaction.Commit();
    }

    internal static ResourceHealth GetLinkListHealth(Dictionary<string, bool> linkLookup, string storedLinks, Dictionary<string, string> lookupKeys)
    {
        // The span-keyed alternate lookup lets cached lines be found without allocating a string.
        // Only a miss allocates, to parse the line and store it.
        var alternateKeys = lookupKeys.GetAlternateLookup<ReadOnlySpan<char>>();

        var hasFetchableMember = false;
        foreach (var canonical in storedLinks.AsSpan().EnumerateLines())
        {
            if (!alternateKeys.TryGetValue(canonical, out var absoluteKey))
            {
                var linkString = canonical.ToString();
                // The key is the URI's AbsoluteUri form, so it must equal the stored Href text
                // exactly to be found in linkLookup.
                absoluteKey = Uri.TryCreate(linkString.Replace("<", string.Empty).Replace(">", string.Empty), UriKind.Absolute, out var linkUri)
                    ? linkUri.AbsoluteUri : null;
                lookupKeys[linkString] = absoluteKey;
            }

            if (absoluteKey != null)
            {
                hasFetchableMember = true;
                if (!linkLookup.TryGetValue(absoluteKey, out var linkResult))
                {
                    return ResourceHealth.Unknown;
                }
                else if (!linkResult)
                {
                    return ResourceHealth.Error;
                }
            }
        }

        // Reaching this point means every absolute link was found and reachable.
        return hasFetchableMember ? ResourceHealth.Ok : ResourceHealth.Unknown;
    }
}
