/*
 * Runs a project's resource searches against the SQLite store and turns each into one page of
 * results with page links. A Search holds the project, set by SetProject, and the limit and
 * offset, set by SetSearchLimits. GetResults turns the query into SearchQueryPartial terms and
 * rewrites each from: term into a membership test on a temporary table built on the same pooled
 * connection. It then counts the matches through a count cache shared by every instance, fetches
 * the page and builds the page links with GetPagination. Each result set is reported through a
 * Progress to the shared Welbetor.Events.SearchResults before it is returned. One GetResults
 * overload parses with ParseQuery and builds its SQL with GetQueryCommand; the other parses with
 * SearchQueryParser and builds its SQL with GetResultsWhereSql.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics;
using Welbetor.Events;
using Welbetor.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace Welbetor.ViewModels
{
    /// <summary>
    /// Set a project and a nonzero limit before calling GetResults. The limit and offset stay in
    /// place for later searches until SetSearchLimits is called again.
    /// </summary>
    public class Search : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns the lower-cased host of the project's address, or "error" while no project is
        /// set, which includes any time after Dispose.
        /// </summary>
        public string DisplayTitle
        {
            get
            {
                if (project != null)
                    return project.Url.Host.ToLower();

                return "error";
            }
        }

        /// <summary>
        /// Returns the address as Uri's AbsoluteUri, percent-encoding included, or "error" without
        /// a project.
        /// </summary>
        public string DisplayUrl
        {
            get
            {
                if (project != null)
                    return project.Url.AbsoluteUri;

                return "error";
            }
        }

        /// <summary>
        /// Match totals keyed by the whole query, its switches and the project id. The dictionary
        /// is static, so every Search reads and fills the same entries until ClearCache or
        /// ClearCacheAll empties them.
        /// </summary>
        private static readonly Dictionary<string, uint> MemoizedCounts = new();

        public const int paginationEdgeRangeDesktop = 2;
        public const int paginationEdgeRangeMobile = 1;

        /// <summary>
        /// Doubles each double and single quote and drops backticks, so it's becomes it''s and a"b
        /// becomes a""b.
        /// </summary>
        public static string IndexDeQuote(string str) => str.Replace("\"", "\"\"").Replace("'", "''").Replace("`", string.Empty);

        /// <summary>
        /// Puts a space between every character, so "cat" gives "c a t". SearchQueryPartial writes
        /// title: and url: values this way for the exploded fields.
        /// </summary>
        public static string IndexSpacer(string str) => string.Join(" ", str.ToCharArray());

        public void ClearCache()
        {
            // Empties the totals shared by all instances, not only those this Search stored.
            MemoizedCounts.Clear();
        }

        /// <summary>
        /// Empties the cached totals shared by every Search, for callers that hold no instance: a
        /// crawl or a linked-service refresh changes what the totals count.
        /// </summary>
        public static void ClearCacheAll()
        {
            // Takes the same lock as the newer GetResults, so a clear can't interleave with a
            // lookup or a store made there.
            lock (MemoizedCounts)
            {
                MemoizedCounts.Clear();
            }
        }

        /// <summary>
        /// Whether totals are cached between searches. A long-running process that searches while
        /// a crawl writes (the MCP server) turns it off, so every total is counted afresh.
        /// </summary>
        public static bool CountMemoEnabled { get; set; } = true;

        /// <summary>
        /// Puts a url: or href: query into the form the index stores addresses in: an address is
        /// stored percent-encoded, so a letter outside ASCII is written as the %XX of its UTF-8
        /// bytes, the way Uri writes it. "/café/" becomes "/caf%C3%A9/". Everything else is left
        /// as typed, since the exploded search ignores punctuation and case.
        /// </summary>
        public static string NormalizeExplodedPathQuery(string query)
        {
            var normalized = new System.Text.StringBuilder(query.Length);
            // EnumerateRunes joins a surrogate pair into one code point, so a character beyond the
            // Basic Multilingual Plane comes out as four %XX groups.
            foreach (var rune in query.EnumerateRunes())
            {
                if (rune.IsAscii)
                {
                    normalized.Append((char)rune.Value);
                    continue;
                }

                // Four bytes hold the UTF-8 form of any rune.
                Span<byte> bytes = stackalloc byte[4];
                int length = rune.EncodeToUtf8(bytes);
                for (int i = 0; i < length; i++)
                    normalized.Append('%').Append(bytes[i].ToString("X2"));
            }
            return normalized.ToString();
        }

        /// <summary>
        /// Built in the constructor. Progress posts each report to the synchronization context that
        /// was current when this Search was made, or to the thread pool if there was none, so the
        /// shared results object is updated there and not on the thread that ran the query.
        /// </summary>
        private System.IProgress<SearchResultsEventArgs> searchResultsInterface;

        private Project? project;
        private uint limit;
        private uint offset;

        public Search()
        {
            this.project = null;
            this.searchResultsInterface = new Progress<SearchResultsEventArgs>(ReportSearchResultsOnUpdated);
        }

        /// <summary>
        /// Raises change notices for both display properties, since both are computed from the
        /// project.
        /// </summary>
        public void SetProject(Project project)
        {
            this.project = project;
            this.NotifyPropertyChanged("DisplayTitle");
            this.NotifyPropertyChanged("DisplayUrl");
        }

        /// <summary>
        /// Calling this with only a limit resets the offset to 0.
        /// </summary>
        public void SetSearchLimits(uint limit, uint offset = 0)
        {
            this.limit = limit;
            this.offset = offset;
        }

        /// <summary>
        /// Splits the query at each " AND " or " OR " (upper case, with a space on each side) and
        /// makes one partial per piece. Each piece after the first carries its operator word in
        /// front, so the partial's constructor reads it as the boolean: "cat AND title:dog" gives
        /// "cat" as id 0 and " AND title:dog" as id 1. Operators in lower case or without the
        /// spaces stay part of the term text, and there is no grouping or NOT here.
        /// </summary>
        public List<SearchQueryPartial> ParseQuery(string queryString)
        {
            var queryPartials = new List<SearchQueryPartial>();
            var regexOperator = @" (AND|OR) ";
            string queryFragment;
            int queryPartialId = 0;
            int searchFrom = 0;
            string boolean = string.Empty;
            foreach (Match match in Regex.Matches(queryString, regexOperator))
            {
                // boolean holds the operator text matched before this piece, spaces included; the
                // first piece has none.
                queryFragment = boolean + queryString.Substring(searchFrom, match.Index - searchFrom);
                var queryPartial = new SearchQueryPartial(queryFragment, queryPartialId);
                queryPartials.Add(queryPartial);

                boolean = match.Value;
                // Resumes after the operator, so the next piece starts at the term itself.
                searchFrom = match.Index + match.Length;
                queryPartialId++;
                // A full-text or content term containing a quote gets an extra OR partial with the
                // quotes written as &#39; and &quot;. The term then also matches text that was
                // stored with those entities. The extra partial takes the next id.
                if (queryPartial.Field is SearchField.Fulltext or SearchField.Content)
                    if (queryFragment.Contains("'") || queryFragment.Contains("\""))
                    {
                        SearchQueryPartial anotherPartial = new SearchQueryPartial(queryFragment.Replace("'", "&#39;").Replace("\"", "&quot;"), queryPartialId);
                        anotherPartial.Boolean = SearchBoolean.Or;
                        queryPartials.Add(anotherPartial);
                        queryPartialId++;                        
                    }
                
            }

            // The text after the last operator, or the whole query when there is none, becomes the
            // last partial.
            queryFragment = boolean + queryString.Substring(searchFrom, queryString.Length - searchFrom);
            var lastQueryPartial = new SearchQueryPartial(queryFragment, queryPartialId);
            queryPartials.Add(lastQueryPartial);
            // Adds the same quote variant as in the loop. Here the id is raised first, because no
            // later partial takes it.
            if (lastQueryPartial.Field is SearchField.Fulltext or SearchField.Content)
                if (queryFragment.Contains("'") || queryFragment.Contains("\""))
                {
                    queryPartialId++;
                    SearchQueryPartial anotherPartial = new SearchQueryPartial(queryFragment.Replace("'", "&#39;").Replace("\"", "&quot;"), queryPartialId);
                    anotherPartial.Boolean = SearchBoolean.Or;
                    queryPartials.Add(anotherPartial);
                }

            return queryPartials;
        }

        /// <summary>
        /// Builds either a count command (COUNT(*), no paging) or a page command for the partials,
        /// in one of three shapes. Full-text terms alone give a single MATCH on ResourcesFullText.
        /// Field terms alone give a WHERE on Resources built with PartialsToSql. Both kinds
        /// together give a Resources query limited to the ids the MATCH finds, with the field terms
        /// added. The project, collection and external filters go into the MATCH string in the
        /// full-text shapes and into SQL in the field-only shape.
        /// </summary>
        public SqliteCommand GetQueryCommand(	SqliteConnection connection, 
                                                bool count,
                                                List<SearchQueryPartial> partials,
                                                ResourceCollection collection,
                                                bool includeExternal)
        {
            // The column order must match SearchResult's constructor, which reads the columns by
            // position.
            string fields = "Id, Name, Url, Href, Type, Status, NoRobots, Time, LinksHealth, AssetsHealth";
            string fieldsSql = count ? "COUNT(*)" : fields;
            string paginationSql = count ? string.Empty : "LIMIT @limit OFFSET @offset";

            // Separate FTS and traditional searches to ensure we only have one or none of each type.
            var ftsPartial = partials.FindAll(partial => partial.Type == SearchFieldType.Search);
            // The first term of each kind loses its AND or OR, so neither the MATCH text nor the
            // SQL group starts with an operator word. This changes Boolean on the caller's own
            // partial objects.
            if (ftsPartial.Count > 0)
                ftsPartial[0].Boolean = SearchBoolean.None;
            var notFtsPartials = partials.FindAll(partial => partial.Type != SearchFieldType.Search);
            if (notFtsPartials.Count > 0)
                notFtsPartials[0].Boolean = SearchBoolean.None;

            // Joins the terms' MATCH fragments; each one already carries its own AND or OR.
            var ftsTokenizedSearch = string.Join(" ", ftsPartial.Select(p => p.GetTokenizedSearch()));

            // With project 3, the Any collection, externals excluded and one full-text term cat,
            // the string is Project:3 AND External:0 AND ("cat").
            string queryString = string.Format(@"Project:{0}{1}{2} {3}{4}{5}", 	
                                        project?.Id ?? 0, 
                                        (collection != ResourceCollection.Any ? string.Format(" AND Collection:{0}", (int)collection) : string.Empty),
                                        (includeExternal ? string.Empty : " AND External:0"),
                                        ftsTokenizedSearch != string.Empty ? "AND (" : string.Empty,
                                        ftsTokenizedSearch,
                                        ftsTokenizedSearch != string.Empty ? ")" : string.Empty
                                );


            // This full-text-only shape has no ORDER BY, unlike the other two shapes, which sort
            // by Created.
            if (notFtsPartials.Count == 0)
            {
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = string.Format(@"SELECT {0} 
                    FROM ResourcesFullText 
                    WHERE ResourcesFullText MATCH @search
                    {1}", fieldsSql, paginationSql);
                command.Parameters.AddWithValue("@search", queryString);
                command.Parameters.AddWithValue("@limit", this.limit);
                command.Parameters.AddWithValue("@offset", this.offset);
                return command;
            }
            else if (ftsPartial.Count == 0)
            {
                SqliteCommand command = connection.CreateCommand();
                // The filters are written as SQL here, because there is no MATCH string to carry
                // them.
                string includeExternalSql = includeExternal ? string.Empty : "AND External = 0";
                string collectionSql = (collection != ResourceCollection.Any) ? "AND Collection = @collection" : string.Empty;
                command.CommandText = @"
                    SELECT " + fieldsSql + @"
                    FROM Resources
                    WHERE Project = @project
                    " + includeExternalSql + @"
                    " + collectionSql + @"
                    " + PartialsToSql(partials) + @"
                    ORDER BY Created ASC
                    " + paginationSql + @"
                ;";
                command.Parameters.AddWithValue("@project", project.Id);
                command.Parameters.AddWithValue("@limit", this.limit);
                command.Parameters.AddWithValue("@offset", this.offset);
                if (collection != ResourceCollection.Any)
                    command.Parameters.AddWithValue("@collection", (int)collection);
                
                // Each field term binds both a text value and a numeric value under names built
                // from its Id. The SQL from GetTokenizedSql refers to whichever one its type uses.
                foreach (var tokenizedPartial in notFtsPartials)
                {
                    command.Parameters.AddWithValue(tokenizedPartial.GetTokenNameString(), tokenizedPartial.GetTokenValueString());
                    command.Parameters.AddWithValue(tokenizedPartial.GetTokenNameNumeric(), tokenizedPartial.GetTokenValueNumeric());
                }
                return command;
            }
            else
            {
                SqliteCommand command = connection.CreateCommand();
                // The MATCH subquery narrows the rows to a set of ids first; the field terms then
                // filter those rows in Resources.
                command.CommandText = string.Format(@"SELECT {0}
                    FROM Resources
                    WHERE Id IN (SELECT Id from ResourcesFullText WHERE ResourcesFullText MATCH @search)
                    {1}
                    ORDER BY Created ASC
                    {2};", fieldsSql, PartialsToSql(notFtsPartials), paginationSql);
                command.Parameters.AddWithValue("@search", queryString);
                command.Parameters.AddWithValue("@limit", this.limit);
                command.Parameters.AddWithValue("@offset", this.offset);
                foreach (var tokenized in partials)
                {
                    command.Parameters.AddWithValue(tokenized.GetTokenNameString(), tokenized.GetTokenValueString());
                    command.Parameters.AddWithValue(tokenized.GetTokenNameNumeric(), tokenized.GetTokenValueNumeric());
                }
                return command;
            } 
        }

        /// <summary>
        /// Parses with ParseQuery and builds the SQL through GetQueryCommand. The count and the
        /// page query run on one pooled connection, which is put back only at the end. Both queries
        /// need the temporary tables that from: terms build on that connection.
        /// </summary>
        public async Task<SearchResults> GetResults(string query, ResourceCollection type, bool includeExternal)
        {
            if (limit <= 0)
                string.Format("Search.GetResults requires a limit > 0.");

            SqliteConnection connection = await Database.Instance.GetPooledConnection();
            var results = new List<SearchResult>();
            uint count = 0;

            var partials = ParseQuery(query);

            // Break out any linked-from searches and populate temporary tables.
            if (partials.Count(p => p.Field == SearchField.LinkedFrom) > 0)
            {
                // A from: term names a page by its href. It is replaced by a qhref: term that
                // tests Href against a temporary table of that page's outbound links, keeping the
                // term's Id and boolean.
                var newPartials = new List<SearchQueryPartial>();
                foreach (var p in partials)
                {
                    if (p.Field == SearchField.LinkedFrom)
                    {
                        var resources = new Resources();
                        // Quotes and percent signs are trimmed off both ends of the value before
                        // the lookup.
                        var referent = await resources.GetByHref(project?.Id ?? 0, p.Value.Trim(new char[] { '"', '%' }));
                        if (referent != null)
                        {
                            var links = await referent.GetLinksFromFulltext();
                            // The table name carries the term's Id, so two from: terms in one
                            // query get separate tables.
                            string tableName = $"LinkedFromTemporary_{p.Id}";
                            Database.Instance.BuildSimpleTemporaryTable(connection, tableName, links.ToList());
                            SearchQueryPartial newPartial = new ($"qhref:∈ (SELECT Item FROM {tableName})", p.Id) { Boolean = p.Boolean };
                            newPartials.Add(newPartial);
                        }
                        else
                        { 
                            var newPartial = new SearchQueryPartial("href: <>", p.Id) { Boolean = p.Boolean };
                            newPartials.Add(newPartial);
                        }
                    }
                    else
                    {
                        newPartials.Add(p);
                    }
                }
                partials = newPartials;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();

            // The key is built after the linked-from rewrite. It uses each partial's Boolean and
            // SearchQueryPartial.ToString, which covers field, op, type and value but not Id.
            string memoKey = $"{string.Join("~", partials.Select(p => $"{p.Boolean}:{p}"))}|{type}|{includeExternal}|{project?.Id??0}";
            
            // On a cache hit the COUNT query is not run at all.
            if (MemoizedCounts.ContainsKey(memoKey))
                count = MemoizedCounts[memoKey];
            else
            {
                using (var queryCountCommand = GetQueryCommand(connection, true, partials, type, includeExternal))
                {
                    try
                    { 
                        using (SqliteDataReader reader = await queryCountCommand.ExecuteReaderAsync())
                        {
                            if (reader.HasRows)
                                while (await reader.ReadAsync())
                                {
                                    // Only the first row is read, since COUNT(*) yields one. A
                                    // failed query leaves count at 0 and stores nothing in the
                                    // cache.
                                    count = (uint)reader.GetInt32(0);
                                    MemoizedCounts[memoKey] = count;
                                    break;
                                }

                            reader.Close();
                        }
                    }
                    catch (SqliteException)
                    {

                    }
                }
            }

            sw.Restart();

            // A SqliteException from the page query leaves results holding whatever rows were read
            // before it.
            using (var queryCountCommand = GetQueryCommand(connection, false, partials, type, includeExternal))
            {
                try
                {
                    using (SqliteDataReader reader = await queryCountCommand.ExecuteReaderAsync())
                    {
                        if (reader.HasRows)
                            while (await reader.ReadAsync())
                            {
                                var result = new SearchResult(reader);
                                results.Add(result);
                            }

                        reader.Close();
                    }
                }
                catch (SqliteException)
                {

                }
            }
            Database.Instance.PutPooledConnection(connection);

            // The page links use the total, whether it came from the cache or from the query.
            var pagination = GetPagination(count, this.limit, this.offset);
            var searchResults = new SearchResults(results, pagination, count, this.limit, this.offset);
            // The report goes out before the method returns; the Progress delivers it to the
            // shared results asynchronously.
            this.searchResultsInterface.Report(new SearchResultsEventArgs(searchResults));
            return searchResults;
        }

        /// <summary>
        /// Reads the query with SearchQueryParser, so AND, OR, NOT, parentheses, field terms and
        /// comparators all apply, then counts the matches, fetches the page set by
        /// SetSearchLimits in the order asked for, reports the results and returns them.
        /// includedFields names the stored text to attach to each result ("content", "headers",
        /// "links", "assets"). indexId keeps only the resources of that crawl. Without
        /// includeRedirectDestinations the resources reached through a redirect are left out.
        /// </summary>
        public async Task<SearchResults> GetResults(string queryText, ResourceCollection collection, bool includeExternal,
            bool includeNoRobots, ResourceSortField sortField, ResourceSortDirection sortDirection,
            List<string>? includedFields = null, uint? indexId = null, bool includeRedirectDestinations = true)
        {
            // The pooled connection is disposed when the method ends. That happens after both
            // commands, which need the temporary tables built on this connection.
            using var pooledConnection = await Database.Instance.GetPooledConnection();
            SqliteConnection connection = pooledConnection.Connection;
            var results = new List<SearchResult>();
            uint count = 0;

            // A null query is read as an empty one.
            var partials = new SearchQueryParser().Parse(queryText ?? string.Empty);

            // from: names a page; its outbound links go to a temporary table on this connection,
            // and the term becomes a qhref: membership test against that table.
            for (int i = 0; i < partials.Count; i++)
            {
                var p = partials[i];
                if (p.Field != SearchField.LinkedFrom)
                    continue;

                // RawValue, the text as typed, is used for the lookup when present. Quotes,
                // percent signs and spaces are trimmed off its ends.
                var referent = await new Resources().GetByHref(project?.Id ?? 0, (p.RawValue ?? p.Value).Trim('"', '%', ' '));
                // When no page has that href, the value stays empty. GetConditionSql then turns
                // the term into 0, which matches no row.
                string value = string.Empty;
                if (referent != null)
                {
                    var links = await referent.GetLinksFromFulltext();
                    string tableName = $"LinkedFromTemporary_{p.Id}";
                    Database.Instance.BuildSimpleTemporaryTable(connection, tableName, links.ToList());
                    value = $"(SELECT Item FROM {tableName})";
                }
                // The replacement keeps the Id, boolean and group counts, so the WHERE text still
                // balances its parentheses and joins the term the same way.
                partials[i] = new SearchQueryPartial(p.Id, SearchField.QHref, SearchFieldType.Field, SearchOperator.In, p.Boolean, value, p.RawValue)
                {
                    GroupsOpen = p.GroupsOpen,
                    GroupsClose = p.GroupsClose
                };
            }

            // Built once and shared by the count and the page query, so the total and the page
            // filter on the same condition.
            string whereSql = GetResultsWhereSql(partials, collection, includeExternal, includeNoRobots, indexId, includeRedirectDestinations);

            // Booleans and groups are part of the key, so "a OR b" and "a AND b" are counted apart.
            string memoKey = string.Join("~", partials.Select(p => $"{p.Boolean}{new string('(', p.GroupsOpen)}{p}{new string(')', p.GroupsClose)}"))
                + $"|{collection}|{includeExternal}|{includeNoRobots}|{includeRedirectDestinations}|{indexId}|{project?.Id ?? 0}";

            bool memoized = false;
            // With the cache off, nothing is read or stored, and every call runs the COUNT.
            if (CountMemoEnabled)
            {
                lock (MemoizedCounts)
                {
                    memoized = MemoizedCounts.TryGetValue(memoKey, out count);
                }
            }

            try
            {
                if (!memoized)
                {
                    using var countCommand = Database.Instance.GetPooledCommand(connection, $"SELECT COUNT(*) FROM Resources WHERE {whereSql};");
                    BindResultsParameters(countCommand.Command, partials, collection, indexId);
                    // ExecuteScalarAsync returns the single COUNT(*) value, and Convert turns it
                    // into a uint.
                    count = Convert.ToUInt32(await countCommand.ExecuteScalarAsync());
                    if (CountMemoEnabled)
                    {
                        lock (MemoizedCounts)
                        {
                            MemoizedCounts[memoKey] = count;
                        }
                    }
                }

                // Keep the columns in this order, because SearchResult's constructor reads them by
                // position.
                using var pageCommand = Database.Instance.GetPooledCommand(connection,
                    $@"SELECT Id, Name, Url, Href, Type, Status, NoRobots, Time, LinksHealth, AssetsHealth
                    FROM Resources
                    WHERE {whereSql}
                    ORDER BY {GetResultsOrderSql(sortField, sortDirection)}
                    LIMIT @limit OFFSET @offset;");
                BindResultsParameters(pageCommand.Command, partials, collection, indexId);
                // Only the page query gets @limit and @offset; the count covers every match.
                pageCommand.Parameters.AddWithValue("@limit", this.limit);
                pageCommand.Parameters.AddWithValue("@offset", this.offset);
                using (SqliteDataReader reader = await pageCommand.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                        results.Add(new SearchResult(reader));
                }
            }
            catch (SqliteException)
            {
                // A term the full-text index can't read (punctuation only, say) finds nothing.
                results.Clear();
            }

            // The text fields for the whole page are fetched in one call and copied onto each
            // result. A result that is missing from the returned map keeps the values it already
            // had.
            if (includedFields is { Count: > 0 } && results.Count > 0)
            {
                var fulltext = await new Resources().GetFulltextFields(results.Select(r => r.Id).ToList(),
                    includedFields.Contains("headers"), includedFields.Contains("content"),
                    includedFields.Contains("links"), includedFields.Contains("assets"));
                foreach (var result in results)
                {
                    if (!fulltext.TryGetValue(result.Id, out var fields))
                        continue;
                    result.Headers = fields.Headers;
                    result.Content = fields.Content;
                    result.Links = fields.Links;
                    result.Assets = fields.Assets;
                }
            }

            // The page links use the total, whether cached or freshly counted, with the current
            // limit and offset.
            var pagination = GetPagination(count, this.limit, this.offset);
            var searchResults = new SearchResults(results, pagination, count, this.limit, this.offset);
            this.searchResultsInterface.Report(new SearchResultsEventArgs(searchResults));
            return searchResults;
        }

        /// <summary>
        /// The WHERE clause of GetResults: the project and the switches, then the partials joined
        /// by their booleans. A group's parentheses open before its first partial's NOT, so the NOT
        /// stays on that one partial.
        /// </summary>
        private string GetResultsWhereSql(List<SearchQueryPartial> partials, ResourceCollection collection, bool includeExternal,
            bool includeNoRobots, uint? indexId, bool includeRedirectDestinations)
        {
            var sql = new List<string> { "Project = @project" };
            if (collection != ResourceCollection.Any)
                sql.Add("AND Collection = @collection");
            if (!includeExternal)
                sql.Add("AND External = 0");
            if (!includeNoRobots)
                sql.Add("AND NoRobots = 0");
            if (!includeRedirectDestinations)
                sql.Add("AND Redirect = 0");
            if (indexId != null)
                sql.Add("AND Crawl = @indexId");

            // Example: for a OR (b AND NOT c), where b opens one group and c closes it, the parts
            // join to Project = @project AND ( (A) OR ( (B) AND NOT (C) ) ). Here A, B and C are
            // the terms' conditions.
            if (partials.Count > 0)
            {
                // All the terms sit inside one outer pair of parentheses, so an OR among them
                // can't widen the project and switch filters.
                sql.Add("AND (");
                for (int i = 0; i < partials.Count; i++)
                {
                    var partial = partials[i];
                    // The first term's AND or OR is never written, but its NOT still is.
                    if (i > 0)
                        sql.Add(partial.Boolean is SearchBoolean.Or or SearchBoolean.OrNot ? "OR" : "AND");
                    sql.Add(new string('(', partial.GroupsOpen));
                    if (partial.Boolean is SearchBoolean.Not or SearchBoolean.OrNot)
                        sql.Add("NOT");
                    sql.Add("(" + partial.GetConditionSql() + ")");
                    sql.Add(new string(')', partial.GroupsClose));
                }
                sql.Add(")");
            }

            // Entries from a group count of 0 are empty strings; they are dropped so they leave no
            // extra spaces.
            return string.Join(" ", sql.Where(part => part.Length > 0));
        }

        /// <summary>
        /// Binds the names that GetResultsWhereSql and GetConditionSql write. These are the project
        /// (0 without one), the collection and crawl when those filters are on, and argNstring and
        /// argNnumeric for every term, where N is its Id. A search term's string slot gets its
        /// MATCH text from GetMatchSearch; other terms get their Value. The numeric slot gets Value
        /// as an int, or 0 if it doesn't parse.
        /// </summary>
        private void BindResultsParameters(SqliteCommand command, List<SearchQueryPartial> partials, ResourceCollection collection, uint? indexId)
        {
            command.Parameters.AddWithValue("@project", project?.Id ?? 0);
            if (collection != ResourceCollection.Any)
                command.Parameters.AddWithValue("@collection", (int)collection);
            if (indexId != null)
                command.Parameters.AddWithValue("@indexId", indexId.Value);

            foreach (var partial in partials)
            {
                command.Parameters.AddWithValue(partial.GetTokenNameString(),
                    partial.Type == SearchFieldType.Search ? partial.GetMatchSearch() : partial.GetTokenValueString());
                command.Parameters.AddWithValue(partial.GetTokenNameNumeric(), partial.GetTokenValueNumeric());
            }
        }

        /// <summary>
        /// Id is crawl order and breaks every tie; url sorts ordinally; a linked-service field
        /// sorts by its stored value. Random ignores the field.
        /// </summary>
        private static string GetResultsOrderSql(ResourceSortField sortField, ResourceSortDirection sortDirection)
        {
            if (sortDirection == ResourceSortDirection.Random)
                return "RANDOM()";

            string direction = sortDirection == ResourceSortDirection.Descending ? "DESC" : "ASC";
            // Example: Time with Descending gives Time DESC, Id ASC. A field with no sort column
            // falls back to Id in the asked direction.
            string? column = sortField switch
            {
                ResourceSortField.Time => "Time",
                ResourceSortField.Status => "Status",
                ResourceSortField.Url => "Url",
                _ => Auxiliary.Fields.ForSort(sortField)?.Query?.ValueSql
            };

            return column == null ? $"Id {direction}" : $"{column} {direction}, Id ASC";
        }

        /// <summary>
        /// Builds the page links around the current page: up to two numbered pages on each side,
        /// with ◀◀ and ◀ before them and ▶ and ▶▶ after. For count 95, limit 10 and offset 40 the
        /// list is ◀◀ ◀ 3 4 [5] 6 7 ▶ ▶▶, where ◀ goes to offset 30, ◀◀ to 0, ▶ to 50 and ▶▶ to 90.
        /// The page arithmetic divides by limit, so limit is assumed to be above zero.
        /// </summary>
        public List<SearchPage> GetPagination(uint count, uint limit, uint offset)
        {
            List<SearchPage> pages = new List<SearchPage>();
            int countSigned = (int)count;
            int limitSigned = (int)limit;
            int offsetSigned = (int)offset;

            int i = 0;

            // Pages to the left of centre

            int countOfFinalPage = (int)(Math.Ceiling((float)(countSigned - offsetSigned) / (float)limitSigned)) - 1;
            // countOfFinalPage is the number of pages after the current one; for 95, 40 and 10 it
            // is ceil(5.5) − 1 = 5. When fewer than two pages follow, the shortfall is added to
            // the left side, so the last page (offset 90) shows four pages to its left: 6, 7, 8
            // and 9.
            int countOfPagesLeft = 2;
            int countOffPagesLeftMobile = 1;
            int extraPagesLeft = Math.Max(countOfPagesLeft - countOfFinalPage, 0);
            int extraPagesLeftMobile = Math.Max(countOffPagesLeftMobile - countOfFinalPage, 0);
            countOfPagesLeft += extraPagesLeft;
            countOffPagesLeftMobile += extraPagesLeftMobile;

            int offsetWalkerLeft = offsetSigned;
            // Walks back one page at a time from the current offset, building the list nearest
            // page first; it is reversed below. The last SearchPage argument turns true once i
            // reaches the second count, so in the 95/40/10 example page 4 gets false and page 3
            // gets true.
            for (; offsetWalkerLeft > 0 && i < countOfPagesLeft; ++i)
            {
                offsetWalkerLeft -= limitSigned;
                pages.Add(new SearchPage((offsetWalkerLeft / limitSigned + 1).ToString(), (uint)offsetWalkerLeft, (uint)limitSigned, false, i >= countOffPagesLeftMobile));
            }
            
            // These are added after the numbers, so once the list is reversed ◀◀ comes first and ◀
            // second.
            if (offset > 0)
            {
                pages.Add(new SearchPage("◀", offset - limit, limit, false, false));
                pages.Add(new SearchPage("◀◀", 0, limit, false, false));
            }

            pages.Reverse();

            // Current page

            if (countSigned > limitSigned)
            {
                // Reached only when the results fill more than one page, so a single page gets no
                // current-page entry. This is the only entry whose fourth argument is true.
                string linkText = (offset == 0) ? "1" : (offset / limit + 1).ToString();
                pages.Add(new SearchPage(linkText, offset, limit, true, false));
            }
            
            // Pages to the right of centre

            int countOfFinalPageNonFinal = (int)(Math.Ceiling((float)(offsetSigned / (float)limitSigned)));
            // countOfFinalPageNonFinal counts the pages before the current one (40/10 = 4). Fewer
            // than two pages before it widen the right side the same way, so the first page shows
            // up to four pages after it.
            int countOfPagesRight = 2;
            int countOffPagesRightMobile = 1;
            int extraPagesRight = Math.Max(countOfPagesRight - countOfFinalPageNonFinal, 0);
            int extraPagesRightMobile = Math.Max(countOffPagesRightMobile - countOfFinalPageNonFinal, 0);
            countOfPagesRight += extraPagesRight;
            countOffPagesRightMobile += extraPagesRightMobile;

            i = 0;
            int offsetWalkerRight = offsetSigned + limitSigned;
            // Stops at the count, so no page beyond the last row is offered.
            for (; offsetWalkerRight < countSigned && i < countOfPagesRight; ++i)
            {
                pages.Add(new SearchPage((offsetWalkerRight / limitSigned + 1).ToString(), (uint)offsetWalkerRight, (uint)limitSigned, false, i >= countOffPagesRightMobile));
                offsetWalkerRight += limitSigned;
            }
            
            if (count > offset + limit)
            {
                pages.Add(new SearchPage("▶", offset + limit, limit, false, false));
                // ▶▶ points at the start of the last page: a count of 95 gives 90. An exact
                // multiple such as 100 gives 100, which has no rows, so one limit is taken off to
                // reach 90.
                uint extraOffset = count - (count % limit);
                extraOffset = (extraOffset == count) ? extraOffset - limit : extraOffset;
                pages.Add(new SearchPage("▶▶", extraOffset, limit, false, false));
            }

            return pages;
        }

        public void Dispose()
        {
            // Drops the project, so the display properties read "error" afterwards; nothing else
            // is released.
            project = null;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs through the Progress built in the constructor and passes each result set to the
        /// shared Welbetor.Events.SearchResults instance.
        /// </summary>
        void ReportSearchResultsOnUpdated(SearchResultsEventArgs args)
        {
            var searchResults = Welbetor.Events.SearchResults.Instance;
            searchResults.Update(args);
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string PartialsToSql(List<SearchQueryPartial> partials)
        {
            var sqlStatementList = new List<string>();

            if (partials.Count > 0)
                sqlStatementList.Add("AND (");

            foreach (var partial in partials)
                sqlStatementList.Add(partial.GetTokenizedSql());

            if (partials.Count > 0)
                sqlStatementList.Add(")");

            return string.Join(" ", sqlStatementList);
        }
    }

}
