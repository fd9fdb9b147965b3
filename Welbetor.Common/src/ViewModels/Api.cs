using Welbetor.Auxiliary;
using Welbetor.Models;
using Welbetor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Welbetor.ViewModels
{
    /// <summary>
    /// One instance holds a message list and an optional session id. Every answer is an object with
    /// "__meta__" and at most one payload key.
    /// </summary>
    public class Api
    {
        /// <summary>
        /// Messages keep insertion order and are emitted by the next WrapMeta or WrapResult call.
        /// </summary>
        public void AddMessage(MessageLevel level, string message)
        {
            messages.Add((level, message));
        }

        public void AddDebug(string message) => AddMessage(MessageLevel.Debug, message);

        public void AddWarn(string message) => AddMessage(MessageLevel.Warn, message);

        public void AddError(string message) => AddMessage(MessageLevel.Error, message);

        public void AddCritical(string message) => AddMessage(MessageLevel.Critical, message);

        public IReadOnlyList<(MessageLevel level, string message)> Messages => messages;

        public void ClearMessages() => messages.Clear();

        private readonly List<(MessageLevel level, string message)> messages = new();

        // Optional caller-assigned session id. When non-null it is stamped into the request copy
        // held in the "__meta__" header block of every result this Api instance produces.
        // Stamped only when present, so plain output is unchanged.
        private readonly long? seq;

        public Api(long? seq = null)
        {
            this.seq = seq;
        }

        public static ResourceCollection GetCollectionFromInput(string input)
        {
            var collection = ResourceCollection.Any;
            // Matching is exact and case-sensitive; "Page", null or any other text falls back to
            // Any.
            if (input == "page")
            {
                collection = ResourceCollection.Page;
            }
            else if (input == "asset")
            {
                collection = ResourceCollection.Asset;
            }
            return collection;
        }

        public async Task<JsonObject> GetPluginData(ApiPluginSource src)
        {
            // Each public call starts by clearing messages, so "__meta__.messages" covers only
            // this call even on a shared instance.
            ClearMessages();
            var reqObj = new JsonObject { ["src"] = src.GetPluginSrc() };
            var requestObj = WrappedRequest("GetPluginData", reqObj);
            var metaExtras = BuildPluginMetaExtras(src);

            JsonObject dataObject = new();
            // Resolve the per-project slot; if this plugin has never stored anything for the
            // project yet, create an empty (ignored) one so the read below finds a row to parse.
            var plugins = new Plugins();
            var pluginModel = await plugins.GetBySrc(src);
            if (pluginModel == null)
            {
                // The slot is looked up a second time after creation; if it is still absent, the
                // answer carries an error and an empty data object.
                await plugins.CreateOrIgnoreOrUpdate(src, string.Empty);
                pluginModel = await plugins.GetBySrc(src);
                if (pluginModel == null)
                {
                    AddError($"Plugin data not found, could not subsequently be created: {src.GetPluginSrc()}");
                    return WrapResult(requestObj, metaExtras, "data", dataObject);
                }
            }

            // Blank data is the expected "nothing stored yet" case (empty object); anything that
            // isn't a JSON object is malformed data, and is reported rather than silently hidden
            // behind an empty result.
            try
            {
                // A stored literal null parses to null and so falls into the not-an-object branch
                // below, not into this one.
                if (pluginModel.Data == string.Empty)
                {
                    dataObject = new JsonObject();
                }
                else if (JsonNode.Parse(pluginModel.Data) is JsonObject parsed)
                {
                    dataObject = parsed;
                }
                else
                {
                    AddError($"Plugin data is not a JSON object: {src.GetPluginSrc()}");
                }
            }
            catch (Exception ex)
            {
                AddError($"Plugin data could not be parsed: {src.GetPluginSrc()} ({ex.Message})");
            }

            return WrapResult(requestObj, metaExtras, "data", dataObject);
        }

        public async Task<JsonObject> SetPluginData(ApiPluginSource src, string data)
        {
            ClearMessages();

            // Create/update the plugin row for this project with the new JSON, then read it back so
            // the response reflects exactly what was stored (the parsed JSON object).
            var plugins = new Plugins();
            await plugins.CreateOrIgnoreOrUpdate(src, data);
            var plugin = await plugins.GetBySrc(src);
            JsonObject dataObject = new();
            if (plugin == null)
            {
                AddError($"Plugin data could not be read back after save: {src.GetPluginSrc()}");
            }
            else
            {
                // Stored text that fails to parse, or is not a JSON object, reads back as an empty
                // object with no message.
                try
                {
                    dataObject = JsonNode.Parse(plugin.Data) as JsonObject ?? new JsonObject();
                }
                catch
                {
                    dataObject = new JsonObject();
                }
            }

            var reqObj = new JsonObject { ["src"] = src.GetPluginSrc() };
            var requestObj = WrappedRequest("SetPluginData", reqObj);
            var metaExtras = BuildPluginMetaExtras(src);
            return WrapResult(requestObj, metaExtras, "data", dataObject);
        }

        /// <summary>
        /// The arguments object becomes a child of this node and cannot be added to another parent
        /// afterwards.
        /// </summary>
        public static JsonObject WrappedRequest(string method, JsonObject requestObjArgs)
        {
            var requestObj = new JsonObject
            {
                ["method"] = method,
                ["arguments"] = requestObjArgs
            };

            return requestObj;
        }

        public async Task<JsonObject> GetProjects(List<uint> ids, List<string> fields)
        {
            ClearMessages();
            uint total = 0;
            // Projects are not paged, so result numbers always start at 1.
            int i = 0;

            var results = new JsonArray();
            List<Project> projects;
            // Get projects from the database
            var projRepo = new Projects();
            // An empty id list means every project.
            if (ids.Count > 0)
            {
                projects = await projRepo.FilterByIds(ids);
            }
            else
            {
                projects = await projRepo.All();
            }

            // Process each project and add whichever fields were asked for to the results
            // Key order is stable so jq templates, xpath selectors, etc. work against
            // a known shape: result, id, name, type always lead, then the requested
            // fields in a fixed order.
            total = (uint)projects.Count;
            foreach (var project in projects)
            {
                var projectObj = new JsonObject
                {
                    ["result"] = i + 1,
                    ["id"] = project.Id,
                    ["name"] = project.Name,
                    ["type"] = project.Type.ToString()
                };
                // With no fields only result, id, name and type are written. Extra keys follow the
                // order of these checks, not the order of the list, and unknown names are ignored.
                if (fields.Count > 0)
                {
                    if (fields.Contains("created"))
                    {
                        // The "o" format writes seven fractional digits. An offset of "+00:00" is
                        // rewritten as "Z"; any other offset is left as it is.
                        projectObj["created"] = project.Created.ToString("o").Replace("+00:00", "Z");
                    }
                    if (fields.Contains("modified"))
                    {
                        projectObj["modified"] = project.Modified.ToString("o").Replace("+00:00", "Z");
                    }
                    if (fields.Contains("image"))
                    {
                        projectObj["image"] = "data:image/png;base64," + Convert.ToBase64String(project.Icon);
                    }
                    if (fields.Contains("urls"))
                    {
                        var urls = project.GetValidUris();
                        var urlsArray = new JsonArray();
                        foreach (var uri in urls)
                        {
                            urlsArray.Add(uri.ToString());
                        }
                        projectObj["urls"] = urlsArray;
                    }
                }

                // Accumulate results
                results.Add(projectObj);
                // Increment row count
                i++;
            }

            // Count may have been changed by filters/options
            total = (uint)results.Count;

            // Build request parameters for the __meta__ header block.
            var jaIds = new JsonArray();
            // Ids and fields are echoed as the caller gave them, duplicates and unknown names
            // included.
            ids.ForEach(k => jaIds.Add(k));
            var jaFields = new JsonArray();
            fields.ForEach(f => jaFields.Add(f));
            var requestObjArgs = new JsonObject { ["ids"] = jaIds, ["fields"] = jaFields };
            var requestObj = WrappedRequest("GetProjects", requestObjArgs);

            var metaExtras = new JsonObject
            {
                ["results"] = new JsonObject
                {
                    ["total"] = (int)total,
                }
            };

            // Build JSON
            var result = WrapResult(requestObj, metaExtras, "results", results);

            return result;
        }

        // Used by plugin related actions to indicate that data is stored on behalf of a plugin.
        private static JsonObject BuildPluginMetaExtras(ApiPluginSource src)
        {
            // The plugin type is written as its numeric value.
            return new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["src"] = src.GetPluginSrc(),
                    ["type"] = (uint)src.GetPluginType()
                }
            };
        }

        /* This function creates the payload for plugin requests that fetch a single value (a version string or a
         * success flag, for now). */
        private JsonObject BuildPluginSuccess(ApiPluginSource src, string method, string key, JsonNode value)
        {
            // Single-value plugin answers always echo an empty arguments object.
            var requestObj = WrappedRequest(method, new JsonObject());
            var payload = new JsonObject { [key] = value };
            return WrapResult(requestObj, BuildPluginMetaExtras(src), "data", payload);
        }

        public async Task<JsonObject> GetVersionSuccess(ApiPluginSource src, string version)
        {
            // Task.FromResult only fits the synchronous builder to the async signature.
            return await Task.FromResult(BuildPluginSuccess(src, "GetVersion", "version", version));
        }

        public async Task<JsonObject> GetExportSuccess(ApiPluginSource src, string method, bool success)
        {
            return await Task.FromResult(BuildPluginSuccess(src, method, "success", success));
        }

        public async Task<JsonObject> GetCrawls(string requestUrl, uint projectId,
            CrawlCompleteStatus complete, List<string> fields,
            uint offset = 0, uint perpage = 100,
            CrawlSortField sortField = CrawlSortField.Created,
            CrawlSortDirection sortDirection = CrawlSortDirection.Descending)
        {
            ClearMessages();
            var results = new JsonArray();
            // i counts rows on this page; added to offset it gives 1-based numbering across pages,
            // so offset 200 makes the first row 201.
            int i = 0;
            uint total = 0;

            var crawler = new Crawls();
            total = await crawler.CountByProject(projectId, complete);
            var resources = await crawler.FilterByProject(projectId, complete, false, offset, perpage, sortField, sortDirection);
            // offset - perpage is computed in uint, so it wraps when perpage exceeds offset; the
            // cast back to int restores the negative difference in the default unchecked context.
            // Offset 0 and perpage 100 give -100, so previousOffset is null; offset 250 gives 150.
            int offsetLower = (int)(offset - perpage);
            int offsetUpper = (int)(offset + perpage);

            int? previousOffset = offsetLower < 0 ? null : offsetLower;
            // nextOffset is null once the next page would start at or past the total. With offset
            // 200, perpage 100 and total 250, 300 ≥ 250 gives null; with offset 0 it gives 100.
            int? nextOffset = offsetUpper >= total ? null : offsetUpper;

            // Create resources and append with results
            foreach (var resource in resources)
            {
                // This would be a boundary place where we could translate when using different backends
                // where the identifiers are not integers, etc. 
                var itemObj = new JsonObject
                {
                    ["result"] = (int)offset + i + 1,
                    ["id"] = resource.Id,
                    ["project"] = projectId,
                    ["complete"] = resource.Complete,
                };
                if (fields != null)
                {
                    if (fields.Contains("created"))
                    {
                        // Crawl timestamps carry millisecond precision. The trailing Z is written
                        // as a literal whatever the value's kind.
                        itemObj["created"] = resource.Created.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                    }
                    if (fields.Contains("modified"))
                    {
                        itemObj["modified"] = resource.Modified.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                    }
                    if (fields.Contains("report"))
                    {
                        var node = JsonNode.Parse(resource.Report);
                        if (node != null)
                        {
                            // When the resource id is valid but has no report
                            // data then we should instead bail out of processing the
                            // report section and instead return null to the caller. This is because
                            // CLI users cannot specify null as the value of the report and also
                            // not specify a valid resource identifier. The only time null is emitted
                            // is when they are fetching an existing resource.
                            if (node.AsObject().Count == 0)
                            {
                                itemObj["report"] = null;
                            }
                            else
                            {
                                itemObj["report"] = node;
                            }
                        }
                    }
                    if (fields.Contains("time"))
                    {
                        itemObj["time"] = resource.Time;
                    }
                }
                // Only one row per iteration
                i++;
                results.Add(itemObj);
            }

            // Build request object
            var jaFields = new JsonArray();
            fields?.ForEach(f => jaFields.Add(f));
            var requestArgs = new JsonObject
            {
                ["project"] = projectId,
                ["fields"] = jaFields,
                ["offset"] = offset,
                ["perpage"] = perpage,
                ["sort"] = CrawlSortHelper.GetSortableOptionValue(sortField, sortDirection)
            };
            if (complete != CrawlCompleteStatus.Any)
            {
                // The complete filter appears in the request only when it narrows the result, as
                // its lower-case name.
                requestArgs.Add("complete", complete.ToString().ToLower());
            }

            var requestObj = WrappedRequest("GetCrawls", requestArgs);

            var pagination = new JsonObject
            {
                ["previousOffset"] = previousOffset,
                ["nextOffset"] = nextOffset,
            };

            // Total is more of a result than a request param
            var extras = new JsonObject
            {
                ["results"] = new JsonObject
                {
                    ["total"] = (int)total,
                    ["pagination"] = pagination
                }
            };

            // Return
            return WrapResult(requestObj, extras, "results", results);
        }

        const int maxFieldsPerRequest = 25;
        const uint maxPerPage = 100;
        internal const string MatomoUsersNotice =
            "Matomo doesn't report unique users over a date range, analytics.users is empty for this project.";

        // True when the query mentions the unsupported Matomo-users axis - in the fields, the query
        // or the sort - so the caller can emit a one-line notice.
        internal static bool AsksMatomoUsers(AnalyticsType analyticsType, List<string> fields, string query,
            ResourceSortField sortField)
        {
            // Only Matomo projects can raise the notice.
            if (analyticsType != AnalyticsType.Matomo)
            {
                return false;
            }
            bool inFields = fields?.Contains("analytics.users") ?? false;
            // Fields must contain "analytics.users" exactly, case-sensitively, while the query is
            // searched case-insensitively as a substring. A null fields list or null query counts
            // as not mentioning it.
            bool inQuery = query?.Contains("analytics.users", StringComparison.OrdinalIgnoreCase) ?? false;
            return inFields || inQuery || sortField == ResourceSortField.AnalyticsUsers;
        }

        public async Task<JsonObject> GetResources(string requestUrl, uint projectId, string query, string collection,
            bool external, bool norobots, List<string> fields, uint offset, uint perpage,
            ResourceSortField sortField, ResourceSortDirection sortDirection, List<string>? extras = null,
            List<string>? selectors = null)
        {
            ClearMessages();

            // Do tests for limits
            if (fields != null)
            {
                // Wildcards are expanded before the limit test, so the 25-field cap applies to the
                // expanded list, not to what the caller typed.
                fields = Fields.ExpandWildcards(fields);
            }
            if (fields != null && fields.Count > maxFieldsPerRequest)
            {
                throw new ArgumentException("Too many fields");
            }
            // Only values above 100 are rejected; perpage 0 passes.
            if (perpage > maxPerPage)
            {
                throw new ArgumentException($"perpage count must be {maxPerPage} or less.");
            }

            uint total;
            var resultsArray = new JsonArray();

            // Take care of the search itself
            var collectionType = GetCollectionFromInput(collection);

            // Determine if 'extras' is in operation for something we need to know in advance
            var doExtras = extras?.Count > 0;
            var doExtraSnippets = doExtras && extras?.Contains("snippets") == true;
            var doExtraMarkdown = doExtras && extras?.Contains("markdown") == true;
            var doExtraMatches = doExtras && extras?.Contains("matches") == true;
            var doExtrasAny = doExtraSnippets || doExtraMarkdown || doExtraMatches;

            // Matches selectors: parsed once here per request, then run per row inside
            // the loop below. An invalid selector is reported as an error message.
            var matchSelectors = new List<SelectorQuery>();
            if (doExtraMatches && selectors != null && selectors.Count > 0)
            {
                try
                {
                    // A selector that fails to parse is reported once as an error. matchSelectors
                    // then stays empty, and every row gets an empty matches array.
                    matchSelectors = SelectorMatcher.ParseSelectors(selectors);
                }
                catch (ArgumentException ex)
                {
                    AddError(ex.Message);
                }
            }

            // Determine if we need any of the fields which come from the fetching layer
            var needsContent = fields?.Contains("content") == true || doExtrasAny;
            var needsHeaders = fields?.Contains("headers") == true || doExtraSnippets;
            var needsFetchLayer = (needsContent || needsHeaders ||
                fields?.Contains("links") == true ||
                fields?.Contains("assets") == true);

            // Derive request-time fields from the user's fields array where it is specified, as not
            // all are part of the underlying query, some needed to generate the other fields.
            var includedFields = new List<string>();
            if (needsFetchLayer)
            {
                if (needsContent)
                {
                    includedFields.Add("content");
                }
                if (needsHeaders)
                {
                    includedFields.Add("headers");
                }
                if (fields?.Contains("links") == true)
                {
                    includedFields.Add("links");
                }
                if (fields?.Contains("assets") == true)
                {
                    includedFields.Add("assets");
                }
            }

            // Create a search and run the actual query against all of the resources.
            var projRepo = new Projects();
            var search = new Search();
            search.SetSearchLimits(perpage, offset);
            var project = await projRepo.GetById(projectId);
            search.SetProject(project);

            // Matomo "unique users over N days" is unknowable. A data field, a query reference
            // or the sort flag all point at the same gap: say so once.
            if (AsksMatomoUsers(project.SettingsObject.AnalyticsType, fields, query, sortField))
            {
                AddWarn(MatomoUsersNotice);
            }

            var queryResults = await search.GetResults(query, collectionType, external,
            norobots, sortField, sortDirection, includedFields);
            total = queryResults.Count;

            // Offset calcs
            int offsetLower = (int)(offset - perpage);
            // The upper bound is taken from the offset the search reports back, not from the
            // requested one. A reported offset of 0, perpage 100 and 80 results give 100 ≥ 80, so
            // nextOffset is null.
            int offsetUpper = (int)(queryResults.Offset + perpage);

            int? previousOffset = offsetLower < 0 ? null : offsetLower;
            int? nextOffset = offsetUpper >= total ? null : offsetUpper;

            // Get header information for resources if such information has actually been requested. We have
            // to do this via the redirects table since headers are only applied to the original request that
            // didn't follow the 3xx status response, the source of the redirection as it were
            bool needsRedirects = fields != null && fields.Any((f) =>
            {
                return f == "origin" || f == "created" || f == "modified" || f == "size" || f == "transferred";
            });
            bool needsRedirectsText = fields?.Contains("redirects") == true;
            Dictionary<uint, Models.Resource> headerResources = new();
            Dictionary<uint, List<ResourceRedirect>> headerRedirects = new();

            // Only public aux fields are kept, and they are deduplicated, so a repeated name is
            // written once per row.
            var needsAuxFields = fields != null ? fields.Where(Fields.IsPublic).Distinct().ToList() : new();
            bool needsAuxiliary = needsAuxFields.Count > 0;
            Dictionary<uint, ResourceAuxiliary> auxModels = new();

            if (needsRedirects || needsRedirectsText || needsAuxiliary)
            {
                // Build an id list
                var resourceIds = new List<uint>(queryResults.Items.Count);
                foreach (var item in queryResults.Items)
                {
                    resourceIds.Add(item.Id);
                }
                if (needsRedirects)
                {
                    var resources = new Resources();
                    headerResources = await resources.FilterByIds(resourceIds);
                }
                if (needsRedirectsText)
                {
                    var resourcesRedirects = new ResourcesRedirects();
                    headerRedirects = await resourcesRedirects.FilterByResources(resourceIds);
                }
                if (needsAuxiliary)
                {
                    var resourcesAuxiliary = new ResourcesAuxiliary();
                    auxModels = await resourcesAuxiliary.FilterByResources(resourceIds);
                }
            }

            // Markdown extras are collected per row here and converted after the row loop,
            // in batches of 10.
            var markdownJobs = doExtraMarkdown
                ? new List<(int row, string html)>()
                : null;

            foreach (var q in queryResults.Items)
            {
                var resultItem = new JsonObject
                {
                    ["result"] = q.Number,
                    ["id"] = q.Id,
                    ["project"] = projectId,
                    ["url"] = q.Url
                };
                if (fields != null)
                {
                    if (fields.Contains("status"))
                    {
                        // HTTP statuses start at 100; a lower value is emitted as null rather than
                        // as a number.
                        resultItem["status"] = q.Status >= 100 ? q.Status : null;
                    }
                    if (fields.Contains("time"))
                    {
                        resultItem["time"] = q.Time;
                    }
                    if (fields.Contains("norobots"))
                    {
                        resultItem["norobots"] = q.NoRobots;
                    }
                    if (fields.Contains("name"))
                    {
                        resultItem["name"] = q.Name;
                    }
                    if (fields.Contains("type"))
                    {
                        resultItem["type"] = q.ResourceType;
                    }
                    if (fields.Contains("href"))
                    {
                        resultItem["href"] = q.Href;
                    }
                    // Aux fields
                    if (needsAuxiliary)
                    {
                        ResourceAuxiliary resourceAux;
                        // A row without an auxiliary record leaves resourceAux null, and it is
                        // still passed to Fields.GetJson for each requested aux field.
                        auxModels.TryGetValue(q.Id, out resourceAux);
                        foreach (var auxField in needsAuxFields)
                        {
                            resultItem[auxField] = Fields.GetJson(resourceAux, auxField);
                        }
                    }
                }
                // Handle text extras
                var needDeepData = (fields != null && Api.deepDataKeys.Intersect(fields).Any())
                 || doExtrasAny || doExtraSnippets;

                // Select the wanted Field decorators from the fetched data (if any)
                string resourceContent = needsContent ? q.Content : null;
                string resourceHeaders = needsHeaders ? q.Headers : null;

                if (needDeepData)
                {
                    Models.Resource headerResourceModel;
                    // When no redirect-backed field was requested, headerResources is empty.
                    // TryGetValue then leaves the model null and those keys come out null.
                    headerResources.TryGetValue(q.Id, out headerResourceModel);

                    if (fields != null)
                    {
                        if (fields.Contains("origin"))
                        {
                            resultItem["origin"] = (headerResourceModel != null && headerResourceModel.Redirect)
                                ? headerResourceModel.Href
                                : null;
                        }
                        if (fields.Contains("created"))
                        {
                            resultItem["created"] = headerResourceModel?.Created.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                        }
                        if (fields.Contains("modified"))
                        {
                            resultItem["modified"] = headerResourceModel?.Modified.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                        }
                        if (fields.Contains("size"))
                        {
                            resultItem["size"] = headerResourceModel?.Size;
                        }
                        if (fields.Contains("transferred"))
                        {
                            resultItem["transferred"] = headerResourceModel?.Transferred;
                        }
                        if (fields.Contains("content"))
                        {
                            resultItem["content"] = resourceContent;
                        }
                        if (fields.Contains("headers"))
                        {
                            resultItem["headers"] = resourceHeaders;
                        }
                        if (fields.Contains("links"))
                        {
                            var links = new JsonArray();
                            foreach (var link in q.Links)
                            {
                                links.Add(link);
                            }
                            resultItem["links"] = links;
                        }
                        if (fields.Contains("assets"))
                        {
                            var assets = new JsonArray();
                            foreach (var link in q.Assets)
                            {
                                assets.Add(link);
                            }
                            resultItem["assets"] = assets;
                        }
                        if (needsRedirectsText)
                        {
                            var redirects = new JsonArray();
                            if (headerRedirects.TryGetValue(q.Id, out var redirs))
                            {
                                foreach (var r in redirs)
                                {
                                    redirects.Add(r.Url.AbsoluteUri);
                                }
                            }
                            resultItem["redirects"] = redirects;
                        }
                    }

                    // Handle fields with the extras grouping. This is different to the above way of managing extra information
                    if (doExtrasAny)
                    {
                        var extrasObj = new JsonObject();
                        if (doExtraSnippets)
                        {
                            var snip = Utils.Snippets.GetSnippets(q.Url, resourceHeaders ?? "", resourceContent ?? "", query);
                            extrasObj["snippets"] = snip;
                        }
                        if (doExtraMarkdown)
                        {
                            // Only html rows with non-empty content are queued for conversion.
                            if (string.Equals(q.ResourceType, "html", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrEmpty(resourceContent))
                            {
                                // The row index is recorded before resultsArray.Add below, so it
                                // is the index this row is about to take. The render pass uses it
                                // to find the row again.
                                markdownJobs!.Add((resultsArray.Count, resourceContent));
                            }
                            // The markdown key starts as null so it is always present. It stays
                            // null for non-html rows, rows with empty content, and any job beyond
                            // the number of strings a batch returns.
                            extrasObj["markdown"] = null;
                        }
                        if (doExtraMatches && matchSelectors.Count > 0)
                        {
                            var matches = SelectorMatcher.RunSelectors(
                                matchSelectors,
                                resourceContent ?? "",
                                q.ResourceType,
                                analyticsVisits: null);
                            extrasObj["matches"] = SelectorMatcher.ToJsonArray(matches);
                        }
                        else if (doExtraMatches)
                        {
                            extrasObj["matches"] = new JsonArray();
                        }
                        resultItem["extras"] = extrasObj;
                    }
                }

                // Add to the results
                resultsArray.Add(resultItem);
            }

            // The render pass: convert the collected html in batches and fill in each row's
            // markdown extra.
            if (doExtraMarkdown && markdownJobs != null && markdownJobs.Count > 0)
            {
                const int markdownBatchSize = 10;
                // Jobs go out in batches of ten, so 23 jobs make calls for jobs 0–9, 10–19 and
                // 20–22. Each returned string is matched to its job by position within the batch,
                // so output order must follow input order.
                for (int start = 0; start < markdownJobs.Count; start += markdownBatchSize)
                {
                    int end = Math.Min(start + markdownBatchSize, markdownJobs.Count);
                    var markdowns = await Markdown.BatchHtml(
                        markdownJobs.GetRange(start, end - start).Select(j => j.html).ToList());
                    for (int k = 0; k < markdowns.Count; k++)
                    {
                        var row = markdownJobs[start + k].row;
                        var extrasObj = resultsArray[row]?.AsObject()["extras"]?.AsObject();
                        if (extrasObj != null)
                        {
                            extrasObj["markdown"] = markdowns[k];
                        }
                    }
                }
            }

            JsonArray jaFields = new JsonArray();
            fields?.ForEach(f => jaFields.Add(f));
            // "collection" and "type" both echo the raw input string, not the resolved
            // ResourceCollection.
            var requestArgs = new JsonObject
            {
                ["external"] = external,
                ["fields"] = jaFields,
                ["norobots"] = norobots,
                ["offset"] = offset,
                ["perpage"] = perpage,
                ["project"] = projectId,
                ["query"] = query,
                ["sort"] = SearchSortHelper.GetSortableOptionValue(sortField, sortDirection),
                ["collection"] = collection,
                ["type"] = collection
            };
            // Extras and selectors are echoed only when non-empty, so plain requests keep the
            // shorter shape.
            if (doExtras)
            {
                var jaExtras = new JsonArray();
                extras!.ForEach(e => jaExtras.Add(e));
                requestArgs["extras"] = jaExtras;
            }
            if (selectors != null && selectors.Count > 0)
            {
                var jaSelectors = new JsonArray();
                selectors.ForEach(s => jaSelectors.Add(s));
                requestArgs["selectors"] = jaSelectors;
            }
            var requestObj = WrappedRequest("GetResources", requestArgs);

            var pagination = new JsonObject
            {
                ["previousOffset"] = previousOffset,
                ["nextOffset"] = nextOffset,
            };
            var metaExtras = new JsonObject
            {
                ["results"] = new JsonObject
                {
                    ["total"] = (int)total,
                    ["pagination"] = pagination
                }
            };

            return WrapResult(requestObj, metaExtras, "results", resultsArray);
        }

        private static readonly HashSet<string> deepDataKeys = new HashSet<string>() { "created", "modified",
            "content", "headers", "links", "assets", "size", "origin", "transferred", "redirects" };

        public async Task<JsonObject> CreateProject(string name, ProjectType type, string urls, List<string>? fields = null)
        {
            var projRepo = new Projects();
            try
            {
                var project = await projRepo.CreateProject(name, type, urls);
                if (project == null)
                {
                    // A null result becomes an exception; the finally block still disposes the
                    // repository.
                    throw new Exception("Failed to create project.");
                }

                var ids = new List<uint>(1) { project.Id };
                // No ClearMessages here; GetProjects does it. Without fields, created, modified
                // and urls are returned.
                var reqFields = fields ?? new List<string>(3) { "created", "modified", "urls" };
                return await GetProjects(ids, reqFields);
            }
            finally
            {
                projRepo?.Dispose();
            }
        }

        /// <summary>
        /// Core project-update logic: renames the project, replaces its URLs and, when
        /// <paramref name="applySettings"/> is given, applies and saves the crawl settings.
        /// </summary>
        internal async Task<JsonObject> UpdateProject(uint projectId, string? name, string? urls,
            Action<ProjectCrawlSettings> applySettings, Func<ProjectCrawlSettings, IEnumerable<string>>? unapplied = null,
            List<string>? fields = null)
        {
            ClearMessages();
            var projRepo = new Projects();
            var project = await projRepo.GetById(projectId);
            if (project == null)
            {
                throw new KeyNotFoundException($"Project not found: {projectId}");
            }

            // This check runs before any write, so a rejected call leaves the name unchanged as
            // well.
            if (!string.IsNullOrWhiteSpace(urls) && project.Type == ProjectType.CrawledUrl)
            {
                throw new InvalidOperationException("Cannot update URLs for a crawled URL project. Only list-type projects support URL updates.");
            }

            // A null, empty or whitespace-only name or urls means "leave as is".
            if (!string.IsNullOrWhiteSpace(name))
            {
                await project.UpdateField("Name", name!);
            }
            if (!string.IsNullOrWhiteSpace(urls))
            {
                await project.UpdateField("Urls", urls!);
            }

            // Settings updates - when the caller supplied an applier the settings document is
            // rewritten so the change takes effect. Fields that still cannot be applied are
            // gathered into one list and surfaced together in __meta__.warnings.
            var warnings = new List<string>();
            if (applySettings != null)
            {
                var settings = ProjectCrawlSettings.Deserialize(project.Settings ?? string.Empty, project);
                applySettings(settings);
                await settings.SaveConfiguration(project);
                if (unapplied != null)
                {
                    // The unapplied check deserializes project.Settings afresh after the save
                    // instead of reusing the settings object the applier changed.
                    warnings.AddRange(unapplied(ProjectCrawlSettings.Deserialize(project.Settings ?? string.Empty, project)));
                }
            }

            var reqFields = fields ?? new List<string>(3) { "created", "modified", "urls" };
            var result = await GetProjects(new List<uint> { projectId }, reqFields);
            // GetProjects clears the message list at its start, so these warnings are attached to
            // the finished result here. An AddWarn issued earlier would be lost.
            if (warnings.Count > 0)
            {
                if (result["__meta__"] is JsonObject meta)
                {
                    var warningsArray = new JsonArray();
                    foreach (var w in warnings) warningsArray.Add(w);
                    meta["warnings"] = warningsArray;
                }
            }
            return result;
        }

        public async Task<JsonObject> DeleteProject(uint projectId)
        {
            ClearMessages();
            var requestObjArgs = new JsonObject { ["project"] = projectId };
            var requestObj = WrappedRequest("DeleteProject", requestObjArgs);
            var projRepo = new Projects();
            var project = await projRepo.GetById(projectId);
            if (project == null)
            {
                AddError($"Project not found: {projectId}");
                // A missing project becomes an error message with "deleted": false rather than an
                // exception, unlike UpdateProject.
                return WrapMeta(requestObj, new JsonObject { ["deleted"] = false });
            }

            var projectName = project.Name;
            // Related data is cleared while the project row still exists, then the row itself is
            // removed.
            await project.ClearRelatedData(true);
            await project.Delete();
            // The name is added after WrappedRequest and still shows in the header because the
            // copy is made inside WrapMeta. It was read before Delete ran.
            requestObjArgs["name"] = projectName;
            var extraMeta = new JsonObject { ["deleted"] = true };
            return WrapMeta(requestObj, extraMeta);
        }

        /// <summary>
        /// Clears the named auxiliary families of a project without deleting the project row.
        /// The argument object follows the project-delete shape (a family name per cleared
        /// family, alongside "project"); the response carries "deleted": true when the project
        /// exists, even if nothing was there to clear.
        /// </summary>
        public async Task<JsonObject> DeleteAuxiliary(uint projectId, IReadOnlyList<AuxiliaryFamily> families)
        {
            ClearMessages();
            var requestArgs = new JsonObject { ["project"] = projectId };
            foreach (var family in families)
            {
                requestArgs[family.ToString().ToLowerInvariant()] = true;
            }
            // The method name is "DeleteProject" so the header follows the project-delete shape.
            // Each family adds a lower-case key set to true, e.g. Search becomes "search": true.
            var requestObj = WrappedRequest("DeleteProject", requestArgs);

            var projRepo = new Projects();
            var project = await projRepo.GetById(projectId);
            if (project == null)
            {
                AddError($"Project not found: {projectId}");
                return WrapMeta(requestObj, new JsonObject { ["deleted"] = false });
            }

            var resourcesAuxiliary = new ResourcesAuxiliary();
            // With an empty families list nothing is cleared, yet both caches are still dropped
            // and the answer says "deleted": true.
            if (families.Contains(AuxiliaryFamily.Search))
            {
                await resourcesAuxiliary.ClearSearch(projectId);
            }
            if (families.Contains(AuxiliaryFamily.Analytics))
            {
                // Replacing with an empty set of no analytics type clears the family.
                await resourcesAuxiliary.ReplaceAnalytics(projectId, AnalyticsType.None,
                    Array.Empty<ResourceAuxiliaryAnalytics>());
            }

            // Drop cached search and API results.
            Search.ClearCacheAll();
            Cli.ApiCache.Clear();
            return WrapMeta(requestObj, new JsonObject { ["deleted"] = true });
        }

        /// <summary>
        /// Header-only answer: "__meta__" with no payload key.
        /// </summary>
        public JsonObject WrapMeta(JsonObject requestObj, JsonObject? extraMeta = null)
        {
            // Build the metadata
            var meta = BuildMetaBase(requestObj);
            if (extraMeta != null)
            {
                // Insert each key from extraMeta into meta
                foreach (var kvp in extraMeta)
                {
                    // A JsonNode can have only one parent in System.Text.Json. Cloning leaves
                    // extraMeta's own nodes in place and avoids the InvalidOperationException that
                    // re-parenting them under meta would raise.
                    meta[kvp.Key] = kvp.Value?.DeepClone();
                }
            }

            // Contruct the final results object
            return new JsonObject
            {
                ["__meta__"] = meta
            };
        }

        /// <summary>
        /// Same as WrapMeta, plus one payload key next to "__meta__". The payload is attached
        /// without a copy, so it must not already belong to another parent.
        /// </summary>
        public JsonObject WrapResult(JsonObject requestObj, JsonObject? extraMeta, string key, JsonNode payload)
        {
            // Build the metadata
            var meta = BuildMetaBase(requestObj);
            if (extraMeta != null)
            {
                // Insert each key from extraMeta into meta
                foreach (var kvp in extraMeta)
                {
                    meta[kvp.Key] = kvp.Value?.DeepClone();
                }
            }

            // Contruct the final results object
            return new JsonObject
            {
                ["__meta__"] = meta,
                [key] = payload
            };
        }

        private JsonObject BuildMetaBase(JsonObject requestObj)
        {
            // Create a safety copy - this continues
            // to be a trivial amount of processing overall, perhaps a couple of ms.
            var stringVal = requestObj.ToJsonString();
            // The round trip through a string yields a detached copy. Stamping seq therefore never
            // alters the caller's request object, and the original stays free of a parent. The
            // copy is taken at wrap time, so arguments added to the request after WrappedRequest
            // still appear in the header.
            var requestObjCopy = JsonNode.Parse(stringVal).AsObject();

            // The session id, when the caller assigned one. Stamped into the header copy only
            // (seq is not a request parameter).
            if (seq is long sessionSeq)
            {
                requestObjCopy["seq"] = sessionSeq;
            }

            // Build the metadata
            var meta = new JsonObject
            {
                ["generator"] = "welbetor v" + Welbetor.Utils.Settings.ApplicationVersion,
                ["generated"] = DateTime.UtcNow.ToString("o"),
                ["request"] = requestObjCopy
            };

            // Composite per-command messages (warnings and debug info) belong in the same block
            // as request/generator/generated, not as siblings of the payload key. Only stamp the
            // key when there's actually something to say - an empty array is just noise.
            if (messages.Count > 0)
            {
                var messagesArray = new JsonArray();
                foreach (var (level, message) in messages)
                {
                    // Levels appear as lower-case enum names, e.g. Warn becomes "warn".
                    messagesArray.Add(new JsonObject
                    {
                        ["level"] = level.ToString().ToLowerInvariant(),
                        ["message"] = message
                    });
                }
                meta["messages"] = messagesArray;
            }

            return meta;
        }
    }
}
