/*
 * Builds the JSON responses for API calls: plugin data reads and writes, project listings and
 * paged resource searches. Each public query gathers its data through model classes such as
 * Plugins, Projects and Search. It then echoes its own method name and arguments through
 * WrappedRequest and hands both to WrapData or WrapResults. Those add a __meta__ block with the
 * generator, a UTC timestamp and the echoed request. Plugin data is stored as a string and parsed
 * into a JsonObject, with an empty object used when it cannot be read. Result responses carry
 * pagination offsets only when a nonzero project id is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Welbetor.Models;
using Welbetor.Utils;

namespace Welbetor.ViewModels
{
    public class Api
    {
        public Api()
        {
        }

        /// <summary>
        /// Maps the type argument to a collection. Exactly "page" or "asset" (case-sensitive)
        /// select those collections. Any other string, including an empty one, yields Any.
        /// </summary>
        public static ResourceCollection GetCollectionFromInput(string input)
        {
            ResourceCollection type = ResourceCollection.Any;
            if (input == "page")
            {
                type = ResourceCollection.Page;
            }
            else if (input == "asset")
            {
                type = ResourceCollection.Asset;
            }
            return type;
        }

        /// <summary>
        /// Returns a plugin's stored data wrapped with metadata. A missing plugin is first created
        /// with empty data and then looked up again, so the call ends either with a stored row or
        /// with an exception.
        /// </summary>
        public async Task<JsonObject> GetPluginData(ApiPluginSource src)
        {
            Plugins viewPlugins = new Plugins();
            Plugin? viewPluginsPlugin = await viewPlugins.GetBySrc(src);
            if (viewPluginsPlugin == null)
            {
                // Default
                string defaultData = string.Empty;
                // Create plugin if doesn't exist
                await viewPlugins.CreateOrIgnoreOrUpdate(src, defaultData);
                viewPluginsPlugin = await viewPlugins.GetBySrc(src);
                if (viewPluginsPlugin == null)
                {
                    // Big failure, shouldn't ever happen
                    throw new Exception("Plugin data not found, could not subsequently be created.");
                }
            }

            // The data starts as an empty object and stays so when the stored text is empty, is
            // not valid JSON, or parses to something other than an object, such as an array.
            JsonObject data = new()
            {
                // Existing data is loose format
            };
            // Sandbox in the case of error, we'll return the object with no changes
            try
            {
                // An empty stored string is taken as an empty object without parsing, because
                // JsonNode.Parse throws on empty input.
                JsonObject? pluginData = viewPluginsPlugin.Data == string.Empty ? new() : JsonNode.Parse(viewPluginsPlugin.Data) as JsonObject;
                if (pluginData != null)
                {
                    data = pluginData;
                }
            }
            catch
            {
                // Empty catch is consumed and ignored
            }

            // The echoed request records only the plugin source, not the data itself.
            JsonObject requestArgs = new()
            {
                ["src"] = src.GetPluginSrc()
            };
            JsonObject requestData = WrappedRequest("GetPluginData", requestArgs);
            return WrapData(requestData, src, data);
        }

        /// <summary>
        /// Writes the given text as the plugin's data, reads the row back and returns the stored
        /// value parsed. The response therefore shows the saved state rather than the input string.
        /// </summary>
        public async Task<JsonObject> SetPluginData(ApiPluginSource src, string data)
        {
            _ = src.GetPluginType();
            Plugins viewPlugins = new Plugins();
            await viewPlugins.CreateOrIgnoreOrUpdate(src, data);
            Plugin? viewPluginsPlugin = await viewPlugins.GetBySrc(src);

            JsonObject? dataObj;
            // Stored text that fails to parse, such as an empty string or malformed JSON, is
            // reported as an empty object. The stored row itself is left unchanged.
            try
            {
                dataObj = (JsonNode.Parse(viewPluginsPlugin!.Data) as JsonObject)!;
            }
            catch
            {
                dataObj = (JsonNode.Parse("{}") as JsonObject)!;
            }

            JsonObject requestArgs = new()
            {
                ["src"] = src.GetPluginSrc()
            };
            JsonObject requestData = WrappedRequest("SetPluginData", requestArgs);
            return WrapData(requestData, src, dataObj);
        }

        /// <summary>
        /// Forms the envelope placed in each response's __meta__.request: the API method name plus
        /// the arguments object as given. The arguments node becomes a child of the new object, so
        /// it must not already belong to another JSON node.
        /// </summary>
        public JsonObject WrappedRequest(string method, JsonObject requestObjArgs)
        {
            JsonObject requestObj = new()
            {
                ["method"] = method,
                ["arguments"] = requestObjArgs
            };
            return requestObj;
        }

        /// <summary>
        /// Lists all projects when ids is empty, otherwise the projects FilterByIds returns. Each
        /// entry has a 1-based result number, the id and the URL, plus only the optional fields
        /// requested. Unknown field names are ignored.
        /// </summary>
        public async Task<JsonObject> GetProjects(List<uint> ids, List<string> fields, string? requestUrl = null)
        {
            uint perpage = 100;
            uint total = 0;
            int? previous = null;
            int? next = null;
            JsonArray results = new();

            Projects viewProjects = new Projects();
            List<Project> projectDefinitions;
            if (ids.Count > 0)
            {
                projectDefinitions = await viewProjects.FilterByIds(ids);
            }
            else
            {
                projectDefinitions = await viewProjects.All();
            }
            total = (UInt32)projectDefinitions.Count;
            int i = 0;
            foreach (Project p in projectDefinitions)
            {
                JsonObject project = new()
                {
                    ["result"] = (i + 1),
                    ["id"] = p.Id,
                    ["url"] = p.Url.AbsoluteUri,
                };
                if (fields.Count > 0)
                {
                    if (fields.Contains("created"))
                    {
                        // Uses the round-trip "o" format. A zero offset written as +00:00 is
                        // rewritten as Z, so a value ending T10:00:00.0000000+00:00 becomes
                        // T10:00:00.0000000Z; other offsets are kept as they are.
                        project["created"] = p.Created.ToString("o").Replace("+00:00", "Z");
                    }
                    if (fields.Contains("modified"))
                    {
                        project["modified"] = p.Modified.ToString("o").Replace("+00:00", "Z");
                    }
                    if (fields.Contains("image"))
                    {
                        // The icon bytes are embedded as a PNG data URI so the response is
                        // self-contained.
                        project["image"] = $"data:image/png;base64,{Convert.ToBase64String(p.Icon)}";
                    }
                }
                results.Add(project);
                i++;
            }
            // The total counts the entries built, which equals the number of projects returned.
            total = (UInt32)results.Count;

            // The ids and fields are copied into JSON arrays so the response echoes the request.
            JsonArray jaIds = new();
            ids.ToList().ForEach(i =>
            {
                jaIds.Add(i);
            });
            JsonArray jaFields = new();
            fields.ToList().ForEach(f =>
            {
                jaFields.Add(f);
            });
            JsonObject requestObjArgs = new()
            {
                ["ids"] = jaIds,
                ["fields"] = jaFields
            };
            JsonObject requestObj = WrappedRequest("GetProjects", requestObjArgs);
            // Passing projectId 0 makes WrapResults omit pagination, so perpage, next and previous
            // have no effect in this response.
            return WrapResults(requestObj, 0, 0, string.Empty, new(), string.Empty, false, results, total, perpage, next, previous);
        }

        /// <summary>
        /// Searches one project's resources, returning a page of up to 100 results starting at
        /// offset, and adds only the fields asked for. fields may be null; each entry then carries
        /// just result, id and url.
        /// </summary>
        public async Task<JsonObject> GetResources(string requestUrl, uint projectId, uint offset, string query, List<string> fields, string type, bool external)
        {
            uint perpage = 100;
            UInt32 total = 0;
            int? previous = null;
            int? next = null;
            JsonArray results = new();

            ResourceCollection typeEnum = GetCollectionFromInput(type);

            Search searchView = new Search();
            searchView.SetSearchLimits(perpage, offset);

            Projects viewProjects = new Projects();

            Project viewProject = await viewProjects.GetById(projectId);
            searchView.SetProject(viewProject);
            SearchResults searchResults = await searchView.GetResults(query, typeEnum, external);
            total = searchResults.Count;
            // offset and perpage are unsigned, so the subtraction wraps when offset is below 100,
            // and the cast to int turns it negative. For example, offset 0 gives -100 and no
            // previous offset, while offset 250 gives 150.
            int previousValue = (int)(offset - perpage);
            if (previousValue >= 0)
            {
                previous = previousValue;
            }
            // The next offset is measured from the offset the search reports. With Offset 100 and
            // total 250, next is 200. With Offset 200, the value 300 is not below 250, so next
            // stays null.
            int nextValue = (int)(searchResults.Offset + perpage);
            if (nextValue < total)
            {
                next = nextValue;
            }

            foreach (SearchResult sr in searchResults.Items)
            {
                JsonObject searchResult = new()
                {
                    ["result"] = sr.Number,
                    ["id"] = sr.Id,
                    ["url"] = sr.Url
                };
                if (fields != null)
                {
                    if (fields.Contains("status"))
                    {
                        // Values below 100 are not HTTP status codes and are written as JSON null.
                        searchResult["status"] = sr.Status >= 100 ? sr.Status : null;
                    }
                    if (fields.Contains("time"))
                    {
                        searchResult["time"] = sr.Time;
                    }
                    if (fields.Contains("norobots"))
                    {
                        searchResult["norobots"] = sr.NoRobots;
                    }
                    if (fields.Contains("name"))
                    {
                        searchResult["name"] = sr.Name;
                    }
                    if (fields.Contains("type"))
                    {
                        searchResult["type"] = sr.ResourceType;
                    }
                    if (fields.Contains("href"))
                    {
                        searchResult["href"] = sr.Href;
                    }
                    // The full resource is loaded only when at least one of these heavier fields
                    // is requested, and it is loaded once for all of them.
                    if (fields.Contains("content") || fields.Contains("headers") || fields.Contains("links") || fields.Contains("assets"))
                    {
                        Resource resource = await sr.GetResource();
                        if (fields.Contains("content"))
                        {
                            searchResult["content"] = await resource.GetBodyFromFulltext();
                        }
                        if (fields.Contains("headers"))
                        {
                            searchResult["headers"] = await resource.GetHeadersFromFulltext();
                        }
                        if (fields.Contains("links"))
                        {
                            string[] links = await resource.GetLinksFromFulltext();
                            JsonArray jsonLinks = new();
                            foreach (string link in links)
                            {
                                jsonLinks.Add(link);
                            }
                            searchResult["links"] = jsonLinks;
                        }
                        if (fields.Contains("assets"))
                        {
                            string[] links = await resource.GetAssetsFromFulltext();
                            JsonArray jsonLinks = new();
                            foreach (string link in links)
                            {
                                jsonLinks.Add(link);
                            }
                            searchResult["assets"] = jsonLinks;
                        }
                    }
                }
                results.Add(searchResult);
            }

            JsonArray jaFields = new();
            // The null-conditional leaves the echoed fields array empty when fields is null.
            fields?.ToList().ForEach(f =>
            {
                jaFields.Add(f);
            });

            JsonObject requestObjArgs = new()
            {
                ["projectId"] = projectId,
                ["offset"] = offset,
                ["query"] = query,
                ["type"] = type,
                ["external"] = external,
                ["fields"] = jaFields
            };
            JsonObject requestObj = WrappedRequest("GetResources", requestObjArgs);
            // The project id decides which envelope form WrapResults builds.
            return WrapResults(requestObj, projectId, offset, query, fields, type, external, results, total, perpage, next, previous);
        }

        /// <summary>
        /// Wraps plugin data. __meta__.data records the source string and the plugin type as an
        /// unsigned number, and the top-level data holds the parsed plugin object.
        /// </summary>
        private JsonObject WrapData(JsonObject requestObj, ApiPluginSource src, JsonObject data)
        {
            string appVersion = Settings.ApplicationVersion;

            JsonObject result = new()
            {
                ["__meta__"] = new JsonObject
                {
                    ["generator"] = $"welbetor v{appVersion}",
                    ["generated"] = DateTime.UtcNow.ToString("o"),
                    ["request"] = requestObj,
                    ["data"] = new JsonObject
                    {
                        ["src"] = src.GetPluginSrc(),
                        ["type"] = (UInt32)src.GetPluginType()
                    }
                },
                ["data"] = data
            };

            return result;
        }

        /// <summary>
        /// Builds the results envelope. With projectId 0 the meta holds only the total. Otherwise
        /// it adds pagination with previousOffset and nextOffset, each JSON null when there is no
        /// such page. In both forms the results array sits at the top level.
        /// </summary>
        private JsonObject WrapResults(JsonObject requestObj, UInt32 projectId, UInt32 offset, string query, List<string> fields, string type, bool external, JsonArray results, UInt32 total, uint perpage, int? next, int? previous)
        {
            string appVersion = Settings.ApplicationVersion;

            if (projectId == 0)
            {
                JsonObject pagenoDataResult = new()
                {
                    ["__meta__"] = new JsonObject
                    {
                        ["generator"] = $"welbetor v{appVersion}",
                        ["generated"] = DateTime.UtcNow.ToString("o"),
                        ["request"] = requestObj,
                        ["results"] = new JsonObject
                        {
                            ["total"] = total
                        }
                    },
                    ["results"] = results
                };
                return pagenoDataResult;
            }

            JsonObject result = new()
            {
                ["__meta__"] = new JsonObject
                {
                    ["generator"] = $"welbetor v{appVersion}",
                    ["generated"] = DateTime.UtcNow.ToString("o"),
                    ["request"] = requestObj,
                    ["results"] = new JsonObject
                    {
                        ["total"] = total,
                        ["pagination"] = new JsonObject
                        {
                            ["previousOffset"] = previous == null ? null : previous,
                            ["nextOffset"] = next == null ? null : next
                        }
                    }
                },
                ["results"] = results
            };
            return result;
        }
    }
}
