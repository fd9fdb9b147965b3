using Microsoft.Data.Sqlite;
using Welbetor.ViewModels;
using System.Net;
using System.Data;

namespace Welbetor.Models
{
    public class Resources : BaseModelObjects
    {
        public Resources() : base() { }

        // -------------------------------------------------------------------------------------------
        // OVERRIDES
        // -------------------------------------------------------------------------------------------
        public override string ToString() { return string.Format("{{ resources }}"); }

        // -------------------------------------------------------------------------------------------
        // RESOURCE METHODS
        // -------------------------------------------------------------------------------------------

        // get a flat list of all hrefs that exist in a given list within a given project
        public async Task<List<string>> ResourcesExistsPublically(uint project, List<string> hrefs)
        {
            // Two parameter slots are kept back for @project and @norobots, so at most
            // MaxParameters - 2 hrefs are checked and any beyond that are silently dropped from
            // the result.
            int maxTake = Database.MaxParameters - 2;
            if (hrefs.Count > maxTake)
            {
                hrefs = hrefs.GetRange(0, maxTake);
            }

            // prepare results
            List<string> existingHrefs = new List<string>();

            // prepare the sqlite raw request to fetch the data
            string queryCommandText = string.Empty;

            // connect to database
            SqliteConnection connection = await Database.Instance.GetPooledConnection();
            
            // create the query command client
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);

            // Blank hrefs leave a null slot here, and null slots are skipped when the IN list
            // is built.
            string[] p = new string[hrefs.Count];
            // run the query for each row/table
            for (int i = 0; i < hrefs.Count; i++)
            {
                if (hrefs[i].Trim() != string.Empty)
                {
                    p[i] = string.Format("@href{0}", i);
                    queryCommand.Parameters.AddWithValue(p[i], hrefs[i]);
                }
            }
            // Only hrefs whose NoRobots flag is 0 count as existing, so a record that was skipped
            // by robots checks is reported as absent.
            queryCommand.CommandText = @"
                SELECT Href
                FROM Resources
                WHERE Href IN (" + string.Join(", ", p.Where(x => x != null)) +
                @")
                AND Project = @project
                AND NoRobots = @norobots
            ;";
            queryCommand.Parameters.AddWithValue("@project", project);
            queryCommand.Parameters.AddWithValue("@norobots", 0);

            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        // chop up the rows into vars
                        string href = reader.GetString(0);

                        // add the row to our list of found rows
                        existingHrefs.Add(href);
                    }
                }
                reader.Close();
            }

            // -------------------------------------------------
            // return connection
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            // return our results
            return existingHrefs;
        }

        // get the number of resources that are not on this project domain, also provide for a given status code
        public async Task<uint> ResourceCount(uint project, ResourceCollection collection, bool includeExternal, RequestStatusGroup status)
        {
            // The clause is added only when externals are excluded, yet @external is always bound
            // below; an unused parameter in the query is harmless.
            string externalLimit = includeExternal == false ? "AND External=@external" : string.Empty;
            string collectionLimit = collection == ResourceCollection.Any ? string.Empty : "AND Collection=@collection";
            // Error means any status of 300 or more, so redirects count as errors here, while Ok
            // is only the 2xx range.
            string statusLimit = status switch
            {
                RequestStatusGroup.Ok => "AND status >= 200 AND status < 300",
                RequestStatusGroup.Error => "AND status >= 300",
                RequestStatusGroup.Any => string.Empty,
                _ => string.Empty
            };

            SqliteConnection connection = await Database.Instance.GetPooledConnection();
            string commandText = @"
                SELECT COUNT(*)
                FROM Resources
                WHERE Project=@project
                " + externalLimit + @"
                " + collectionLimit + @"
                " + statusLimit + @"
            ;";
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, commandText);
            queryCommand.Parameters.AddWithValue("@project", project);
            queryCommand.Parameters.AddWithValue("@external", 0);
            // The enum is bound as its numeric value; Any adds no clause, so this parameter then
            // goes unused.
            queryCommand.Parameters.AddWithValue("@collection", (uint)collection);
            uint result = await CountGeneric(connection, queryCommand);
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            return result;
        }

        // does a given resource exist in a given project
        public async Task<bool> ResourceExists(uint project, string href)
        {
            // connect to database
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            // get a unique row id of this record
            string commandText = @"
                SELECT Id
                FROM Resources
                WHERE Href = @href
                AND Project = @project
            ;";
            
            // make query
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, commandText);
            queryCommand.Parameters.AddWithValue("@href", href);
            queryCommand.Parameters.AddWithValue("@project", project);

            // make results
            bool result = await ExistsGeneric(connection, queryCommand);

            // return connection
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            // return results
            return result;
        }

        // create a new Resource in the default location in SQLite using a key-value dictionary
        public async Task CreateOrIgnoreOrUpdate(uint project, uint crawl, string name, string href, Uri url, ResourceCollection collection, ResourceType type,
            int status, bool external, bool redirect, bool norobots, IPAddress ip, string headers, string body, uint size, uint time, List<string> links, List<string> assets)
        {
            // get a database connection
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            // ensure we do not self-reference, element.href resource in the lists
            links = links.Where((link) => { return link.Trim() != href.Trim(); }).ToList();
            // The comparison trims both sides, so "page " and "page" still count as the same href
            // and are both removed.
            assets = assets.Where((asset) => { return asset.Trim() != href.Trim(); }).ToList();

            // ensure absolute content lengths are obtained
            if (size == 0 && body != string.Empty) { size = (uint)System.Text.Encoding.Unicode.GetByteCount(body); }

            // prepare insert & search command
            SqliteCommand dummyCommand = Database.Instance.GetPooledCommand(connection, @"@project, @crawl, @now, @name, @href, @url, @collection, @type, @status, @external, @redirect, @norobots, @ip, @size, @time, @dblinks, @dbassets, @searchlinks, @searchassets, @linksHealth, @assetsHealth, @nameExploded, @hrefExploded");

            dummyCommand.Parameters.AddWithValue("@project", project);
            dummyCommand.Parameters.AddWithValue("@crawl", crawl);
            dummyCommand.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            dummyCommand.Parameters.AddWithValue("@name", name);
            dummyCommand.Parameters.AddWithValue("@href", href);
            // A missing Uri is stored under a placeholder scheme, so the Url column is never null.
            dummyCommand.Parameters.AddWithValue("@url", url != null ? url.AbsoluteUri : "error://404");
            dummyCommand.Parameters.AddWithValue("@collection", (uint)collection);
            dummyCommand.Parameters.AddWithValue("@type", (uint)type);
            dummyCommand.Parameters.AddWithValue("@status", status);
            dummyCommand.Parameters.AddWithValue("@external", external == true ? 1 : 0);
            dummyCommand.Parameters.AddWithValue("@redirect", redirect == true ? 1 : 0);
            dummyCommand.Parameters.AddWithValue("@norobots", norobots == true ? 1 : 0);
            dummyCommand.Parameters.AddWithValue("@ip", ip.ToString());
            dummyCommand.Parameters.AddWithValue("@size", size);
            dummyCommand.Parameters.AddWithValue("@time", time);
            // Each list is stored newline-joined with a trailing newline, so an empty list becomes
            // "\n" rather than an empty string.
            dummyCommand.Parameters.AddWithValue("@dblinks", string.Join("\n", links.ToArray()) + "\n");
            dummyCommand.Parameters.AddWithValue("@dbassets", string.Join("\n", assets.ToArray()) + "\n");
            // Each href is wrapped in angle brackets for the full-text index; an empty list yields
            // "<>", which Replace then removes.
            dummyCommand.Parameters.AddWithValue("@searchlinks", Search.IndexDeQuote("<" + string.Join(">\n<", links.ToArray()) + ">").Replace("<>", string.Empty));
            dummyCommand.Parameters.AddWithValue("@searchassets", Search.IndexDeQuote("<" + string.Join(">\n<", assets.ToArray()) + ">").Replace("<>", string.Empty));
            dummyCommand.Parameters.AddWithValue("@linksHealth", (uint)ResourceHealth.Unknown);
            dummyCommand.Parameters.AddWithValue("@assetsHealth", (uint)ResourceHealth.Unknown);
            dummyCommand.Parameters.AddWithValue("@nameExploded", Search.IndexSpacer(name));
            // The spaced href is bracketed the same way, so a search can anchor on the start and
            // end of the whole href.
            dummyCommand.Parameters.AddWithValue("@hrefExploded", "< " + Search.IndexSpacer(href) + " >");
            dummyCommand.Parameters.AddWithValue("@headers", headers);
            dummyCommand.Parameters.AddWithValue("@content", body);

            // get a unique row id of this record if it does exist
            string queryCommandText = @"
                SELECT Id, " + Resource.SqlOrderedColumns() + @"
                FROM Resources
                WHERE Project = @project
                AND Href = @href
            ;";
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            foreach (SqliteParameter p in dummyCommand.Parameters)
            {
                queryCommand.Parameters.AddWithValue(p.ParameterName, p.Value);
            }

            // assuming record created now, we can get the inserted row id
            string insertCommandText = @"
                INSERT OR IGNORE INTO Resources (" + Resource.SqlOrderedColumns() + @")
                VALUES (@project, @crawl, @now, @now, @name, @href, @url, @collection, @type, @status, @external, @redirect, @norobots, @ip, @size, @time, @linksHealth, @assetsHealth)
            ;";
            SqliteCommand insertCommand = Database.Instance.GetPooledCommand(connection, insertCommandText);
            foreach (SqliteParameter p in dummyCommand.Parameters)
            {
                // Contains is a plain substring test, so a name like @href would also match a
                // longer one such as @hrefExploded; these names avoid that clash.
                if (insertCommandText.Contains(p.ParameterName))
                {
                    insertCommand.Parameters.AddWithValue(p.ParameterName, p.Value);
                }
            }

            // insert/update a Resource into the database
            Resource resource = await GetOrCreateGeneric<Resource>(connection, queryCommand, insertCommand);
            // @id is added only now because the row id is not known until the get-or-create has
            // run.
            dummyCommand.Parameters.AddWithValue("@id", resource.Id);

            // return connection comands
            Database.Instance.PutPooledCommand(queryCommand);
            Database.Instance.PutPooledCommand(insertCommand);

            // optionally insert/update ResourceFullText table
            if (resource.IsNewlyInserted)
            {
                string insertFullTextCommandText = @"
                    INSERT OR IGNORE INTO ResourcesFullText (Id, Project, Name, NameExploded, Href, HrefExploded, Url, Collection, Type, Status, External, Redirect, NoRobots, Headers, Content, Time, Links, Assets, LinksHealth, AssetsHealth)
                    VALUES (@id, @project, @name, @nameExploded, @href, @hrefExploded, @url, @collection, @type, @status, @external, @redirect, @norobots, @headers, @content, @time, @searchlinks, @searchassets, @linksHealth, @assetsHealth)
                ;";
                SqliteCommand insertFullTextCommand = Database.Instance.GetPooledCommand(connection, insertFullTextCommandText);
                foreach (SqliteParameter p in dummyCommand.Parameters)
                {
                    if (insertFullTextCommandText.Contains(p.ParameterName))
                    {
                        insertFullTextCommand.Parameters.AddWithValue(p.ParameterName, p.Value);
                    }
                }
                await insertFullTextCommand.ExecuteNonQueryAsync();
                Database.Instance.PutPooledCommand(insertFullTextCommand);
            }
            else if (!resource.IsNewlyInserted && resource.NoRobots == true && norobots == false && resource.Id > 0)
            {
                // the resource existed but was being skipped due to no robots checking, but we are checking it, so upgrade this
                string updateRobotsFullTextCommand = @"
                    UPDATE Resources
                    SET 
                        Project = @project, 
                        Crawl = @crawl, Created = @now, Modified = @now, Name = @name, 
                        Href = @href, Url = @url, Collection = @collection, Type = @type, 
                        Status = @status, External = @external, Redirect = @redirect, 
                        NoRobots = @norobots, Ip = @ip, Size = @size, Time = @time,
                        LinksHealth = @linksHealth, AssetsHealth = @assetsHealth
                    WHERE Id = @id;
                    UPDATE ResourcesFullText
                    SET 
                        Project = @project, Name = @name, NameExploded = @nameExploded, 
                        Href = @href, HrefExploded = @hrefExploded, Url = @url, Collection = @collection, 
                        Type = @type, Status = @status, External = @external, Redirect = @redirect, 
                        NoRobots = @norobots, Headers = @headers, Content = @content, Time = @time, Links = @searchlinks, 
                        Assets = @searchassets, LinksHealth = @linksHealth, AssetsHealth = @assetsHealth
                    WHERE Id = @id;
                ";
                SqliteCommand insertFullTextCommand = Database.Instance.GetPooledCommand(connection, updateRobotsFullTextCommand);
                foreach (SqliteParameter p in dummyCommand.Parameters)
                {
                    if (updateRobotsFullTextCommand.Contains(p.ParameterName))
                    {
                        insertFullTextCommand.Parameters.AddWithValue(p.ParameterName, p.Value);
                    }
                }
                await insertFullTextCommand.ExecuteNonQueryAsync();
                Database.Instance.PutPooledCommand(insertFullTextCommand);
            }

            // return connection
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(dummyCommand);
        }

        // gets a resource by a given Id
        public async Task<Resource?> GetById(uint id)
        {
            // prepare results
            Resource? resource = null;

            // prepare the sqlite raw request to fetch the data
            string queryCommandText = @"
                SELECT Id, " + Resource.SqlOrderedColumns() + @"
                FROM Resources
                WHERE Id = @id
            ;";

            // connect to database
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            // create the query command client
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            queryCommand.Parameters.AddWithValue("@id", id);

            // run the query for each row/table
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        // add the row to our list of found rows
                        resource = new Resource(reader);
                        // Only the first matching row is read.
                        break;
                    }
                }
                reader.Close();
            }

            // -------------------------------------------------
            // return connection
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            // return our results
            return resource;
        }

        // gets a resource by a given href
        public async Task<Resource?> GetByHref(string href)
        {
            // prepare results
            Resource? resource = null;

            // prepare the sqlite raw request to fetch the data
            string queryCommandText = @"
                SELECT Id, " + Resource.SqlOrderedColumns() + @"
                FROM Resources
                WHERE Href = @href
            ;";

            // connect to database
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            // create the query command client
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            queryCommand.Parameters.AddWithValue("@href", href);

            // run the query for each row/table
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        // add the row to our list of found rows
                        resource = new Resource(reader);
                        // Href is not limited by project here, so when several projects hold the
                        // same href this returns whichever row SQLite gives first.
                        break;
                    }
                }
                reader.Close();
            }

            // -------------------------------------------------
            // return connection
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            // return our results
            return resource;
        }

        // gets a resource by a given href
        public async Task<List<Resource>> FilterByHrefs(string[] hrefs)
        {
            // remove nullified hrefs
            hrefs = hrefs.Where(x => !string.IsNullOrEmpty(x)).ToArray();

            // prepare results
            List<Resource> resources = new List<Resource>();

            // prepare the sqlite raw request to fetch the data
            string queryCommandText = string.Empty;

            // connect to database
            SqliteConnection connection = await Database.Instance.GetPooledConnection();
            
            // create the query command client
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);

            // Empty or whitespace hrefs leave null slots in this array, and those are skipped
            // when the IN list is built.
            string[] p = new string[hrefs.Length];
            bool hasResults = false;
            // run the query for each row/table
            for (int i = 0; i < hrefs.Length; i++)
            {
                if (hrefs[i].Trim() != string.Empty)
                {
                    p[i] = string.Format("@href{0}", i);
                    queryCommand.Parameters.AddWithValue(p[i], hrefs[i]);
                    hasResults = true;
                }
            }
            // If every href was blank, no query runs, which also avoids an empty IN ().
            if (hasResults == false)
            {
                return resources;
            }
            queryCommand.CommandText = @"
                SELECT Id, " + Resource.SqlOrderedColumns() + @"
                FROM Resources
                WHERE Href IN (" + string.Join(", ", p.Where(x => x != null)) +
                @")
                ORDER BY Type ASC
            ;";
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        // add the row to our list of found rows
                        Resource r = new Resource(reader);

                        // add the row to our list of found rows
                        resources.Add(r);
                    }
                }
                reader.Close();
            }

            // -------------------------------------------------
            // return connection
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            // return our results
            return resources;
        }

        // get a dictionary of resource records
        public async Task<Dictionary<string, bool>> GetLinkLookup(Project project)
        {
            // prepare response
            Dictionary<string, bool> results = new Dictionary<string, bool>();

            // prepare the sqlite raw request to fetch the data
            string queryCommandText = @"
                SELECT Href, Status, NoRobots
                FROM Resources
                WHERE Project = @project
            ;";

            // connect to database
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            // create the query command client
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            queryCommand.Parameters.AddWithValue("@project", project.Id);

            // run the query for each row/table
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        // add a link
                        results.Add(reader.GetString(0), (reader.GetInt32(1) >= 200 && reader.GetInt32(1) <= 206) || reader.GetInt32(2) == 1);
                    }
                }
                reader.Close();
            }

            // -------------------------------------------------
            // return connection
            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            // return our results
            return results;
        }

        // update page health
        public async Task UpdatePageHealth(Project project)
        {
            // build a lookup of known links
            Dictionary<string, bool> linkLookup = await GetLinkLookup(project);

            // prepare the sqlite raw request to fetch the data
            string queryCommandText = @"SELECT Resources.Id, Resources.Href, ResourcesFullText.Links, ResourcesFullText.Assets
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

            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            // All the batched health updates share one transaction, so a failure part-way leaves
            // none of them committed.
            SqliteTransaction transaction = connection.BeginTransaction();
            try
            {
                // create the query command client
                SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText, transaction);
                queryCommand.Parameters.AddWithValue("@project", project.Id);
                queryCommand.Parameters.AddWithValue("@external", false);
                queryCommand.Parameters.AddWithValue("@collection", (uint)ResourceCollection.Pages);
                queryCommand.Parameters.AddWithValue("@healthUnknown", (uint)ResourceHealth.Unknown);
                // run the query for each row
                using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
                {
                    if (reader.HasRows)
                    {
                        // create the dedicated, scaffolded update commmand client
                        using (SqliteCommand updateCommand = Database.Instance.GetPooledCommand(connection, string.Empty, transaction))
                        {
                            // iterate through every row to optimize it's typing
                            int i = 0;
                            int currentSqlVars = 0;
                            // Each row adds three parameters, so a batch is flushed before the
                            // next row would go past MaxParameters; with 999 that is 333 rows per
                            // batch.
                            int perOpSqlVars = 3; // Id, LinksHealth, AssetsHealth
                            while (await reader.ReadAsync())
                            {
                                // chop up the row into vars
                                int id = reader.GetInt32(0);
                                string href = reader.GetString(1);
                                List<Uri> links = Resource.SplitUris(reader.GetString(2));
                                List<Uri> assets = Resource.SplitUris(reader.GetString(3));

                                // determine the updated health values
                                ResourceHealth linksStatus = GetResourceListStatus(linkLookup, links);
                                ResourceHealth assetsStatus = GetResourceListStatus(linkLookup, assets);

                                // queue an update, some databases do not support prepared commands with upsert operations
                                updateCommand.CommandText += @"
                                UPDATE Resources
                                SET LinksHealth = @linksHealth" + i + @", AssetsHealth = @assetsHealth" + i + @"
                                WHERE Id = @id" + i + @";
                            ";

                                // add parameters
                                updateCommand.Parameters.AddWithValue(string.Format("@linksHealth{0}", i), (uint)linksStatus);
                                updateCommand.Parameters.AddWithValue(string.Format("@assetsHealth{0}", i), (uint)assetsStatus);
                                updateCommand.Parameters.AddWithValue(string.Format("@id{0}", i), id);

                                // increment state
                                currentSqlVars = currentSqlVars + perOpSqlVars;
                                if (currentSqlVars + perOpSqlVars > Database.MaxParameters)
                                {
                                    // unload update command
                                    await updateCommand.ExecuteNonQueryAsync();
                                    updateCommand.Parameters.Clear();
                                    updateCommand.CommandText = string.Empty;
                                    currentSqlVars = 0;
                                }

                                // update enumerator
                                i++;
                            }
                            // ensure we don't end with a loose ball
                            if (updateCommand.CommandText != string.Empty)
                            {
                                await updateCommand.ExecuteNonQueryAsync();
                            }
                            
                            // return connection
                            Database.Instance.PutPooledCommand(updateCommand);
                        }
                    }
                    reader.Close();
                }

                // commit transaction, lets save all the change we have made in that transaction 
                transaction.Commit();

                // return connection
                Database.Instance.PutPooledCommand(queryCommand);
            }
            finally
            {
                transaction?.Dispose();
            }

            // bonus - update fulltext
            using (transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                // update the fulltext table to inherit the updates on the main table, SQLite puts the Id column BEFORE the href column!
                string queryCommandTextFTS = @"
                    UPDATE ResourcesFullText
                    SET
	                    (LinksHealth, AssetsHealth) = (SELECT Resources.LinksHealth, Resources.AssetsHealth
								                        FROM Resources
								                        WHERE Resources.Id = ResourcesFullText.Id)
                    WHERE Id IN
	                    (
		                    SELECT Resources.Id
                            FROM Resources
                            INNER JOIN ResourcesFullText ON ResourcesFullText.Id = Resources.Id
                            WHERE Resources.Id = ResourcesFullText.Id
                            AND ResourcesFullText MATCH @fulltextFilter
                            AND (
	                            (Resources.LinksHealth > @unknownHealth AND ResourcesFullText.LinksHealth = @unknownHealth)
	                             OR (Resources.AssetsHealth > @unknownHealth AND ResourcesFullText.AssetsHealth = @unknownHealth)
                            )
	                    );
                ";
                // create the query command client
                SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandTextFTS, transaction);
                queryCommand.Parameters.AddWithValue("@unknownHealth", (uint)ResourceHealth.Unknown);
                // The filter picks full-text rows whose links or asset health is still unknown.
                queryCommand.Parameters.AddWithValue("@fulltextFilter", string.Format("Project:{0} AND Collection:{1} AND (LinksHealth:{2} OR AssetsHealth:{2})", project.Id, (uint)ResourceCollection.Pages, (uint)ResourceHealth.Unknown));
                try
                {
                    await queryCommand.ExecuteNonQueryAsync();
                    transaction.Commit();
                }
                catch (SqliteException)
                {
                    transaction.Rollback();
                }
                finally
                {
                   Database.Instance.PutPooledCommand(queryCommand);
                   transaction.Dispose();
                }
            }

            // return connection
            Database.Instance.PutPooledConnection(connection);
        }
        /// <summary>
        /// An empty list gives Unknown. Otherwise the first link that is not found gives Unknown
        /// and the first known failing link gives Error, and each stops the scan; only when every
        /// link is known and healthy is the result Ok.
        /// </summary>
        public ResourceHealth GetResourceListStatus(Dictionary<string, bool> lookup, List<Uri> resources)
        {
            if (resources.Count == 0)
            {
                return ResourceHealth.Unknown;
            }
            ResourceHealth status = ResourceHealth.Ok;
            foreach (Uri href in resources)
            {
                // Keys are matched by AbsoluteUri, so stored hrefs must already be in that
                // absolute form to be found.
                bool exists = lookup.TryGetValue(href.AbsoluteUri, out bool result);
                if (exists == true)
                {
                    if (result == true)
                    {
                        continue;
                    }
                    status = ResourceHealth.Error;
                }
                else
                {
                    status = ResourceHealth.Unknown;
                }
                break;
            }
            return status;
        }
    }
}
