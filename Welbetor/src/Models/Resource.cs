/*
 * Maps one Resources row to an object and supplies the DDL for the Resources table, its indexes
 * and the ResourcesFullText fts5 table. It also offers display helpers and the two-way mapping
 * between ResourceType and short labels. The reader constructor expects Id at ordinal 0 followed
 * by the SqlOrderedColumns order, so queries feeding it select "Id, " plus that list. Headers,
 * content and the link and asset lists are read from ResourcesFullText by matching this resource's
 * Id. MarkAsFixed rewrites this row in both tables, resets the health of pages whose links or
 * assets mention its Href, then calls Resources.UpdatePageHealth for the project.
 */
using Humanizer;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Welbetor.Models
{
    public class Resource : BaseModel
    {
        /// <summary>
        /// Passed as tokenchars to the unicode61 tokenizer, so hyphen and underscore stay inside a
        /// token: "my-page_name" indexes as one token rather than three.
        /// </summary>
        public static readonly string FtsNonstandardTokens = "-_";

        /// <summary>
        /// Ordinals must follow "Id, " + SqlOrderedColumns(): 0 is Id, 1 through 19 are the ordered
        /// columns. Flags stored as integers become true for any value above zero, and Ip must hold
        /// parseable address text or IPAddress.Parse throws.
        /// </summary>
        public Resource(SqliteDataReader reader)
        {
            this.Id = (uint)reader.GetInt32(0);
            this.Project = (uint)reader.GetInt32(1);
            this.Crawl = (uint)reader.GetInt32(2);
            this.Created = Iso8601ToDateTime(reader.GetString(3));
            this.Modified = Iso8601ToDateTime(reader.GetString(4));
            this.Name = reader.GetString(5);
            this.Href = reader.GetString(6);
            this.Url = new Uri(reader.GetString(7));
            this.Collection = (ResourceCollection)reader.GetInt32(8);
            this.Type = (ResourceType)reader.GetInt32(9);
            this.Status = reader.GetInt32(10);
            this.External = reader.GetInt32(11) > 0;
            this.Redirect = reader.GetInt32(12) > 0;
            this.NoRobots = reader.GetInt32(13) > 0;
            this.Ip = System.Net.IPAddress.Parse(reader.GetString(14));
            this.Size = (uint)reader.GetInt32(15);
            this.Time = (uint)reader.GetInt32(16);
            this.LinksHealth = (ResourceHealth)reader.GetInt32(17);
            this.AssetsHealth = (ResourceHealth)reader.GetInt32(18);
            this.Transferred = (uint)reader.GetInt32(19);
        }

        public uint Id { get; }

        public uint Project { get; set; }

        public uint Crawl { get; set; }

        public DateTimeOffset Created { get; set; }

        public DateTimeOffset Modified { get; set; }

        public string Name { get; set; }

        public string Href { get; set; }

        public Uri Url { get; set; }

        public ResourceCollection Collection { get; set; }

        public ResourceType Type { get; set; }

        public int Status { get; set; }

        public bool External { get; set; }

        public bool Redirect { get; set; }

        public bool NoRobots { get; set; }

        public IPAddress Ip { get; set; }

        public uint Size { get; set; }

        public uint Time { get; set; }

        public ResourceHealth LinksHealth { get; set; }

        public ResourceHealth AssetsHealth { get; set; }

        /// <summary>
        /// Bytes that came over the wire, which differs from Size when the body was compressed.
        /// </summary>
        public uint Transferred { get; set; }

        /// <summary>
        /// The full-text columns of one resource, read apart from the row.
        /// </summary>
        public record FulltextFields(string Headers, string Content, string[] Links, string[] Assets);

        public string ResourceTypeLabel
        {
            get
            {
                return GetResourceTypeLabel(this.Type);
            }
        }

        public string FormattedName
        {
            get
            {
                // Trims the ends and collapses each whitespace run to one space, so "  Home\n\t
                // Page " becomes "Home Page".
                return Regex.Replace(this.Name.Trim(), @"\s+", " ");
            }
        }

        /// <summary>
        /// Http and https URLs show as stored; an "error" scheme falls back to Href; anything else
        /// gives an empty string.
        /// </summary>
        public string FormattedUrl =>
            this.Url?.Scheme == Uri.UriSchemeHttp || this.Url?.Scheme == Uri.UriSchemeHttps
                ? this.Url.OriginalString
                : this.Url?.Scheme == "error" ? this.Href : string.Empty;

        public string TruncatedName
        {
            get
            {
                // Built on FormattedName, so whitespace is already collapsed before the
                // 60-character limit is applied.
                return Truncate(this.FormattedName, 60);
            }
        }

        /// <summary>
        /// True when any piece of Name, split on comma, hyphen, dot or space, is longer than 30
        /// characters. A 31-character word with none of those separators gives true. The split runs
        /// on the raw Name, so tabs and newlines do not count as separators here.
        /// </summary>
        public bool UnwrappableName
        {
            get
            {
                foreach (string token in this.Name.Split(new char[] { ',', '-', '.', ' ' }))
                {
                    if (token.Length > 30)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public string FormattedLinksHealth
        {
            get
            {
                return this.LinksHealth.ToString();
            }
        }

        public string FormattedAssetsHealth
        {
            get
            {
                return this.AssetsHealth.ToString();
            }
        }

        /// <summary>
        /// Unmapped types give "?", which the two label helpers below treat as "no label" and skip.
        /// </summary>
        public static string GetResourceTypeLabel(ResourceType type)
        {
            switch (type)
            {
                case ResourceType.Page:
                    return "html";
                case ResourceType.Frame:
                    return "iframe";
                case ResourceType.Image:
                    return "img";
                case ResourceType.Audio:
                    return "audio";
                case ResourceType.Video:
                    return "video";
                case ResourceType.Font:
                    return "font";
                case ResourceType.CSS:
                    return "style";
                case ResourceType.Script:
                    return "script";
                case ResourceType.Feed:
                    return "rss";
                case ResourceType.Text:
                    return "text";
                case ResourceType.Fixed:
                    return "fixed";
                case ResourceType.Pdf:
                    return "pdf";
                case ResourceType.Doc:
                    return "doc";
                case ResourceType.Sheet:
                    return "sheet";
                case ResourceType.Deck:
                    return "deck";
                case ResourceType.Sitemap:
                    return "sitemap";

                default:
                    return "?";
            }
        }

        /// <summary>
        /// Every short label a type: search term takes, in the order of the types.
        /// </summary>
        public static List<string> GetResourceTypeQueryLabels()
        {
            // Walks the enum in its declared value order, maps each type to its label, and drops
            // the "?" entries so only real labels remain.
            return Enum.GetValues<ResourceType>().Select(GetResourceTypeLabel).Where(label => label != "?").ToList();
        }

        /// <summary>
        /// The type whose short label this is, compared without case; false for "?" or an unknown
        /// label.
        /// </summary>
        public static bool TryGetResourceTypeFromLabel(string label, out ResourceType type)
        {
            // Linear search over every type; for example "IMG" matches Image because the
            // comparison ignores case. On no match the out value is Unknown and the result is
            // false.
            foreach (ResourceType candidate in Enum.GetValues<ResourceType>())
            {
                string candidateLabel = GetResourceTypeLabel(candidate);
                if (candidateLabel != "?" && string.Equals(candidateLabel, label, StringComparison.OrdinalIgnoreCase))
                {
                    type = candidate;
                    return true;
                }
            }

            type = ResourceType.Unknown;
            return false;
        }

        public static string SqlTableCreateCommand()
        {
            // UNIQUE(Project, Href) ON CONFLICT REPLACE makes SQLite delete the older row when a
            // new one with the same project and Href is inserted, so the replacement gets a fresh
            // autoincrement Id. Transferred defaults to 0 for inserts that omit it. The ON DELETE
            // CASCADE clauses act only when SQLite foreign-key enforcement is on.
            return @"CREATE TABLE IF NOT EXISTS Resources
            (
                Id INTEGER Primary Key Autoincrement NOT NULL,
                Project INTEGER NOT NULL,
                Crawl INTEGER NOT NULL,
                Created VARCHAR(32) NOT NULL,
                Modified VARCHAR(32) NOT NULL,
                Name VARCHAR(255) NOT NULL,
                Href VARCHAR(2048) NOT NULL,
                Url VARCHAR(2048) NOT NULL,
                Collection INTEGER NOT NULL,
                Type INTEGER NOT NULL,
                Status INTEGER NOT NULL,
                External INTEGER NOT NULL,
                Redirect INTEGER NOT NULL,
                NoRobots INTEGER NOT NULL,
                Ip VARCHAR(128) NOT NULL,
                Size INTEGER NOT NULL,
                Time INTEGER NOT NULL,
                LinksHealth INTEGER NOT NULL,
                AssetsHealth INTEGER NOT NULL,
                Transferred INTEGER NOT NULL DEFAULT 0,
                UNIQUE(Project, Href) ON CONFLICT REPLACE,
                FOREIGN KEY (Project) REFERENCES Projects(Id) ON DELETE CASCADE,
                FOREIGN KEY (Crawl) REFERENCES Crawls(Id) ON DELETE CASCADE
            );";
        }

        public static List<string> SqlIndexCreateCommands()
        {
            // The last entry creates the fts5 table, which also holds columns absent from
            // Resources: NameExploded, HrefExploded, Headers, Content, Links and Assets. Its
            // tokenize option is assembled from FtsNonstandardTokens and comes out as unicode61
            // tokenchars '-_'.
            return new List<string>
            {
                @"CREATE INDEX IF NOT EXISTS IndexResourceId ON Resources (Id);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceProject ON Resources (Project);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceCrawl ON Resources (Crawl);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceCreated ON Resources (Created);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceModified ON Resources (Modified);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceName ON Resources (Name);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceHref ON Resources (Href);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceUrl ON Resources (Url);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceCollection ON Resources (Collection);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceType ON Resources (Type);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceStatus ON Resources (Status);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceExternal ON Resources (External);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceRedirect ON Resources (Redirect);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceNoRobots ON Resources (NoRobots);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceSize ON Resources (Size);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceTime ON Resources (Time);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceLinksHealth ON Resources (LinksHealth);",
                @"CREATE INDEX IF NOT EXISTS IndexResourceAssetsHealth ON Resources (AssetsHealth);",
                @"CREATE VIRTUAL TABLE IF NOT EXISTS ResourcesFullText USING fts5(Id, Project, Name, NameExploded, Href, HrefExploded, Url, Collection, Type, Status, External, Redirect, NoRobots, Headers, Content, Time, Links, Assets, LinksHealth, AssetsHealth, tokenize=""unicode61 tokenchars '" + Resource.FtsNonstandardTokens + "'\");"
            };
        }

        public static string SqlOrderedColumns()
        {
            // Nineteen columns, in the order used by the constructor's ordinals 1 through 19; Id
            // is left out because the table assigns it.
            return "Project, Crawl, Created, Modified, Name, Href, Url, Collection, Type, Status, External, Redirect, NoRobots, Ip, Size, Time, LinksHealth, AssetsHealth, Transferred";
        }

        /// <summary>
        /// Removes every angle bracket, splits on newlines and keeps only lines that parse as
        /// absolute URIs. For "&lt;A&gt;\n\n&lt;relative/path&gt;", where A is an absolute URL,
        /// only A is returned; blank and relative lines are dropped.
        /// </summary>
        public static List<Uri> SplitUris(string linedUris)
        {
            linedUris = linedUris.Replace("<", string.Empty).Replace(">", string.Empty);
            List<Uri> refererUris = new List<Uri>();
            List<string> refererUriStrings = linedUris.Split('\n').ToList();
            foreach (string refererUriString in refererUriStrings)
            {
                Uri? refererUri;
                if (Uri.TryCreate(refererUriString, UriKind.Absolute, out refererUri))
                {
                    if (refererUri != null)
                    {
                        refererUris.Add(refererUri);
                    }
                }
            }
            return refererUris;
        }

        public override string ToString()
        {
            return string.Format("{{ {0} }}", this.Url.AbsoluteUri);
        }

        public async Task<string> GetBodyFromFulltext()
        {
            string body = string.Empty;
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            string queryCommandText = @"
                SELECT Content
                FROM ResourcesFullText
                WHERE Id MATCH @id
                LIMIT 1
            ;";
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            queryCommand.Parameters.AddWithValue("@id", this.Id);
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        body = reader.GetString(0);
                        break;
                    }
                }

                reader.Close();
            }

            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            return body;
        }

        /// <summary>
        /// Same lookup as GetBodyFromFulltext, but it reads the Headers column; the result is empty
        /// when no row matches.
        /// </summary>
        public async Task<string> GetHeadersFromFulltext()
        {
            string headers = string.Empty;
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            string queryCommandText = @"
                SELECT Headers
                FROM ResourcesFullText
                WHERE Id MATCH @id
                LIMIT 1
            ;";
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            queryCommand.Parameters.AddWithValue("@id", this.Id);
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        headers = reader.GetString(0);
                        break;
                    }
                }

                reader.Close();
            }

            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            return headers;
        }

        public async Task<string[]> GetLinksFromFulltext()
        {
            return await GetResourceListFromFulltext("Links");
        }

        public async Task<string[]> GetAssetsFromFulltext()
        {
            return await GetResourceListFromFulltext("Assets");
        }

        /// <summary>
        /// Renames, restatuses and retypes this resource, then marks dependent pages' health as
        /// unknown before recomputation runs.
        /// </summary>
        public async Task MarkAsFixed()
        {
            int fixedStatus = 200;
            ResourceType fixedType = ResourceType.Fixed;
            // Trims brackets and spaces from both ends before wrapping: "[broken] " becomes
            // "[fixed/broken]". Calling it again gives "[fixed/fixed/broken]", because the trim
            // stops at the slash.
            string fixedName = string.Format("[fixed/{0}]", this.Name.Trim(new char[] { '[', ']', ' ' }));

            // do an update for Resources and ResourcesFullText
            string updateStatusCommandText = @"
                UPDATE Resources SET Name = @name, Status = @status, Type = @type WHERE Id = @id;
                UPDATE ResourcesFullText SET Name = @name, Status = @status, Type = @type WHERE Id MATCH @id;";
            SqliteConnection connection = await Database.Instance.GetPooledConnection();
            // One command runs both UPDATE statements, keeping the Resources row and its full-text
            // copy aligned on name, status and type.
            SqliteCommand updateStatusCommand = Database.Instance.GetPooledCommand(connection, updateStatusCommandText);
            updateStatusCommand.Parameters.AddWithValue("@status", fixedStatus);
            updateStatusCommand.Parameters.AddWithValue("@type", fixedType);
            updateStatusCommand.Parameters.AddWithValue("@id", this.Id);
            updateStatusCommand.Parameters.AddWithValue("@name", fixedName);
            await updateStatusCommand.ExecuteNonQueryAsync();
            Database.Instance.PutPooledCommand(updateStatusCommand);

            // find resources dependent on this resource
            string updateDependentResourcesCommandText = @"
                UPDATE Resources 
                SET LinksHealth = @unknownStatus, AssetsHealth = @unknownStatus 
                WHERE Resources.Id IN  (SELECT Id
                    FROM ResourcesFullText
                    WHERE ResourcesFullText MATCH @query
                );
                UPDATE ResourcesFullText 
                SET LinksHealth = @unknownStatus, AssetsHealth = @unknownStatus 
                WHERE ResourcesFullText MATCH @query;";
            SqliteCommand updateDependentResourcesCommand = Database.Instance.GetPooledCommand(connection, updateDependentResourcesCommandText);
            // Builds an fts5 query that keeps only page-collection rows of this project whose
            // Links or Assets hold the Href as a quoted phrase. Inner double quotes are doubled,
            // as fts5 string syntax requires. A phrase matches the Href's token sequence inside
            // the lists, not the whole field.
            string query = string.Format("Collection:{0} AND Project:{1} AND (Links:\"{2}\" OR Assets:\"{2}\")", (uint)ResourceCollection.Page, this.Project, this.Href.Replace("\"", "\"\""));
            updateDependentResourcesCommand.Parameters.AddWithValue("@unknownStatus", (int)ResourceHealth.Unknown);
            updateDependentResourcesCommand.Parameters.AddWithValue("@query", query);
            // The Resources update selects its Ids from ResourcesFullText with the same query, so
            // both tables reset the same pages.
            await updateDependentResourcesCommand.ExecuteNonQueryAsync();
            Database.Instance.PutPooledCommand(updateDependentResourcesCommand);
            // The connection is returned before the project lookup and page-health update, which
            // obtain their own connections.
            Database.Instance.PutPooledConnection(connection);

            // update the health of pages dependent on this resource
            Resources resources = new Resources();
            Projects projects = new Projects();
            Project project = await projects.GetById(this.Project);

            // Runs for the whole project, not just the pages reset above.
            await resources.UpdatePageHealth(project);

            // The in-memory fields change only after every database step has completed, so an
            // exception part-way leaves the object at its old values.
            this.Status = fixedStatus;
            this.Type = fixedType;
            this.Name = fixedName;
        }

        /// <summary>
        /// The column name is concatenated into the SQL; callers in this class pass only "Links" or
        /// "Assets". A missing row yields an empty array through CleanFulltextList.
        /// </summary>
        private async Task<string[]> GetResourceListFromFulltext(string field)
        {
            string links = string.Empty;
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

            string queryCommandText = @"
                SELECT " + field + @"
                FROM ResourcesFullText
                WHERE Id MATCH @id
                LIMIT 1
            ;";
            SqliteCommand queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText);
            queryCommand.Parameters.AddWithValue("@id", this.Id);
            using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        links = reader.GetString(0);
                        break;
                    }
                }

                reader.Close();
            }

            Database.Instance.PutPooledConnection(connection);
            Database.Instance.PutPooledCommand(queryCommand);

            return CleanFulltextList(links);
        }

        /// <summary>
        /// Trims the whole text, removes angle brackets and splits on newlines: "
        /// &lt;a&gt;\n&lt;b&gt; " gives ["a", "b"], and an empty or all-blank input gives an empty
        /// array instead of one empty entry.
        /// </summary>
        public static string[] CleanFulltextList(string links)
        {
            links = links.Trim().Replace("<", string.Empty).Replace(">", string.Empty);
            return links.Length > 0 ? links.Split("\n") : new string[] { };
        }
    }
}
