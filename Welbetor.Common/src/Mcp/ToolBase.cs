using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using Welbetor.Models;
using Welbetor.Utils;

namespace Welbetor.Mcp
{
    abstract class ToolBase
    {
        private static readonly JsonSerializerOptions resultJsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Tools reuse this text as the description of their selectors parameter, so it is the one
        /// place that spells out the grammar to the assistant.
        /// </summary>
        protected const string SelectorGrammar =
            "One per entry, as type[:capture]:expression. " +
            "Types: xpath (HTML only), css (HTML only; :not(), [attr^=value], [attr~=value] and the rest of CSS3 work), regex (any text; returns group 1 when the pattern has one, " +
            "the whole match otherwise; flags as regex:/todo|fixme/i). " +
            "Capture is text or html, default html; regex is always text. " +
            "text is an element's visible text, or an attribute's value when the xpath ends in one: " +
            "xpath:text://link[@rel='canonical']/@href, xpath:text://meta[@name='description']/@content. " +
            "html is the element's markup, the way to keep related values together (a link's text and its href). " +
            "An xpath can be any XPath 1.0 expression. One that returns a number gives one row per page, 0 included, so it finds what's missing as well as what's there: " +
            "xpath:count(//h1), xpath:count(//meta[@name='viewport']), xpath:string-length(//title). " +
            "One that returns true or false gives True or False per page: xpath:count(//h1) > 1, xpath:not(//link[@rel='canonical']). " +
            "XPath 1.0 has no sum over nodes, so measure each node in a predicate and count the ones that qualify: " +
            "xpath:count(//script[not(@src)][string-length(.) > 2000]) is a page's inline scripts over 2000 characters, the same with //style for inline CSS. " +
            "regex reads the raw HTML: entities are still entities (©|&copy;) and a match can sit in markup or a script, " +
            "which suits ids, emails and phone numbers: regex:GTM-[A-Z0-9]+, regex:[\\w.+-]+@example\\.com, regex:\\d{3}-\\d{3}-\\d{4}. " +
            "More examples: xpath:text://h1, css:img:not([alt]), css:a[target=_blank]:not([rel~=noopener]), css:a[href^=\"http://\"]. " +
            "Results come as { selector, value } in document order; a selector that matches nothing adds nothing, and one that can't run is named in __meta__.messages with the reason.";

        private const string projectDescription =
            "The project, by id or name. Required when more than one project exists. " +
            "A name matches whole, case ignored (www.example.com, not example); the id is shorter and never ambiguous. " +
            "Projects: {projects}.";

        /// <summary>The tool name.</summary>
        public abstract string Name { get; }

        /// <summary>Display name, shown in client tool pickers.</summary>
        public abstract string Title { get; }

        /// <summary>The tool's own text and examples.</summary>
        public abstract Task<string> GetDescription(CancellationToken cancellationToken);

        /// <summary>The tool's parameters as a JSON schema.</summary>
        public abstract Task<JsonObject> GetSchema(CancellationToken cancellationToken);

        public abstract Task<CallToolResult> CallAsync(Arguments arguments, CancellationToken cancellationToken);

        /// <summary>The schema is carried over to the protocol's Tool as a parsed JsonElement.</summary>
        public async Task<Tool> GetProtocolTool(CancellationToken cancellationToken)
        {
            JsonObject schema = await GetSchema(cancellationToken);
            using JsonDocument schemaDocument = JsonDocument.Parse(schema.ToJsonString());
            return new Tool
            {
                Name = Name,
                Title = Title,
                Description = await GetDescription(cancellationToken),
                InputSchema = schemaDocument.RootElement.Clone(),
                Annotations = Annotations,
            };
        }

        /// <summary>
        /// The default hints mark a tool as read-only and closed-world; a tool that writes or
        /// reaches outside must override these.
        /// </summary>
        protected virtual ToolAnnotations Annotations => new ToolAnnotations
        {
            ReadOnlyHint = true,
            DestructiveHint = false,
            OpenWorldHint = false,
        };

        public static CallToolResult JsonResult(JsonObject envelope)
        {
            return new CallToolResult
            {
                Content = [ new TextContentBlock { Text = envelope.ToJsonString(resultJsonOptions) } ],
            };
        }

        /// <summary>
        /// An error carries plain text, not a JSON envelope, and IsError lets the client tell it
        /// apart from a result.
        /// </summary>
        public static CallToolResult ErrorResult(string message)
        {
            return new CallToolResult
            {
                Content = [ new TextContentBlock { Text = message } ],
                IsError = true,
            };
        }

        /// <summary>Appends a note to __meta__.messages, the envelope's place for them. When there are none yet, the messages block is placed right after request.</summary>
        public static void AddMessage(JsonObject envelope, string level, string message)
        {
            // An envelope without a __meta__ object gets no message at all; warnings are lost
            // rather than failing the call.
            if (envelope["__meta__"] is not JsonObject meta)
            {
                return;
            }
            JsonObject added = new JsonObject { ["level"] = level, ["message"] = message };
            if (meta["messages"] is JsonArray messages)
            {
                messages.Add(added);
                return;
            }
            // Rebuilding the object is the only way to insert "messages" in a chosen position,
            // since a JsonObject adds new keys at the end; the snapshot has to be taken before
            // Clear, which drops every entry.
            List<KeyValuePair<string, JsonNode?>> entries = meta.ToList();
            meta.Clear();
            foreach (KeyValuePair<string, JsonNode?> entry in entries)
            {
                meta[entry.Key] = entry.Value;
                // When no "request" key exists, the messages array is never created and this first
                // note is dropped without any error.
                if (entry.Key == "request")
                {
                    meta["messages"] = new JsonArray(added);
                }
            }
        }

        public static JsonArray ToJsonArray(IEnumerable<string> values)
        {
            JsonArray array = [];
            foreach (string value in values)
            {
                array.Add(value);
            }
            return array;
        }

        /// <summary>The shared project property. The description lists the projects so a tool can be called without listing first.</summary>
        protected static JsonObject ProjectProperty(List<Project> projects)
        {
            return new JsonObject
            {
                ["type"] = new JsonArray("integer", "string"),
                ["description"] = projectDescription.Replace("{projects}", ListProjects(projects)),
            };
        }

        protected static string ListProjects(List<Project> projects)
        {
            // The same listing goes both into the schema description and into error messages, so
            // the caller can retry with a valid id.
            return projects.Count > 0
                ? string.Join(", ", projects.Select(project => $"{project.Name} (id: {project.Id})"))
                : "none yet";
        }

        /// <summary>The project argument, by id or name. A number is read as an id; anything else matches a name, case ignored. When one project exists and no argument comes, that one is the project.</summary>
        protected static async Task<(Project? project, string? error)> ResolveProject(Arguments arguments)
        {
            string? requested = arguments.GetString("project");
            List<Project> projects = await new Projects().All();
            // The empty check comes before the argument check, so with no projects every call gets
            // this message, whatever project was passed.
            if (projects.Count == 0)
            {
                return (null, "There are no projects. Create and crawl one in WelbeTor first.");
            }
            if (string.IsNullOrWhiteSpace(requested))
            {
                // With exactly one project, an omitted or blank argument selects it; with several,
                // the caller has to name one.
                return projects.Count == 1
                    ? (projects[0], null)
                    : (null, "project is required. Projects: " + ListProjects(projects) + ".");
            }
            // Any value that parses as a uint is treated only as an id, so a project whose name is
            // all digits cannot be found by that name. For example, "42" looks up id 42 and never
            // a project named "42".
            Project? project = uint.TryParse(requested, out uint id)
                ? projects.FirstOrDefault(project => project.Id == id)
                : projects.FirstOrDefault(project => string.Equals(project.Name, requested, StringComparison.OrdinalIgnoreCase));
            return project != null
                ? (project, null)
                : (null, $"No project matches \"{requested}\". Projects: {ListProjects(projects)}.");
        }

        /// <summary>One of a fixed set: unknown values add to warnings and fall back.</summary>
        protected static string? ReadChoice(Arguments arguments, string name, IReadOnlyCollection<string> choices, string? fallback, List<string> warnings)
        {
            // The value is lowercased before the check, so every entry in choices has to be
            // lowercase or it can never match. A leading '+' is stripped, so "+asc" becomes "asc".
            string? value = arguments.GetString(name)?.ToLowerInvariant().TrimStart('+');
            if (value == null || choices.Contains(value))
            {
                // A missing argument takes the fallback without a warning. The warning applies
                // only to a value that was given and is not in the set.
                return value ?? fallback;
            }
            warnings.Add($"{name} ignored ({value}), {fallback} used. Valid: {string.Join(", ", choices)}");
            return fallback;
        }

        /// <summary>Several of a fixed set, as a list or a single value: unknown values add to warnings and are left out. normalize, when given, opens the list (wildcards, aliases) before the check.</summary>
        protected static List<string> ReadChoices(Arguments arguments, string name, IReadOnlyCollection<string> choices, List<string> warnings, Func<IEnumerable<string>, List<string>>? normalize = null)
        {
            // Lowercased and stripped of a leading '+' the same way as ReadChoice.
            List<string> requested = arguments.GetStringList(name).Select(value => value.ToLowerInvariant().TrimStart('+')).ToList();
            if (normalize != null)
            {
                requested = normalize(requested);
            }
            List<string> unknown = requested.Where(value => !choices.Contains(value)).ToList();
            if (unknown.Count > 0)
            {
                warnings.Add($"{name} ignored ({string.Join(", ", unknown)}). Valid: {string.Join(", ", choices)}");
            }
            return requested.Where(choices.Contains).ToList();
        }

        /// <summary>How many rows this call returns, capped at what keeps an answer readable. perpage wins over limit; 0 falls back to the default, and more than max is cut to max.</summary>
        protected static uint ReadPerPage(Arguments arguments, uint defaultPerPage, uint maxPerPage, List<string> warnings)
        {
            // perpage wins only when present; limit is read just when perpage is absent. For
            // example, a default of 50 and a max of 200: 0 gives 50, and 500 gives 200, each with
            // a warning.
            uint perPage = arguments.GetUInt("perpage") ?? arguments.GetUInt("limit") ?? defaultPerPage;
            if (perPage == 0)
            {
                warnings.Add($"perpage 0 ignored, {defaultPerPage} used");
                perPage = defaultPerPage;
            }
            if (perPage > maxPerPage)
            {
                warnings.Add($"perpage {perPage} is over the max, {maxPerPage} used");
                perPage = maxPerPage;
            }
            return perPage;
        }

        /// <summary>Soft: warn rather than fail for an argument the tool doesn't read, so a mistyped name is found out.</summary>
        protected static void WarnUnknownArguments(Arguments arguments, IReadOnlyCollection<string> knownNames, List<string> warnings)
        {
            // The match ignores case, so "PerPage" counts as a known name and gets no warning.
            List<string> unknown = arguments.Names.Where(name => !knownNames.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList();
            if (unknown.Count > 0)
            {
                warnings.Add("ignored, not arguments of this tool: " + string.Join(", ", unknown));
            }
        }

        /// <summary>Soft, like the rest of the arguments: a selector that can't run can't match a page, and the answer alone doesn't say that the empty table is this rather than a project that isn't crawled.</summary>
        protected static void WarnUncompilableSelectors(List<string> selectors, List<string> warnings)
        {
            foreach (string selector in selectors)
            {
                SelectorQuery? query;
                try
                {
                    // Selectors are trimmed here before parsing; the warning text below quotes the
                    // untrimmed entry.
                    query = SelectorMatcher.ParseSelector(selector.Trim());
                }
                catch (ArgumentException)
                {
                    // A selector that fails to parse is skipped with no warning here. Only one
                    // that parses but doesn't compile is reported.
                    continue;
                }
                // A null parse result is treated like a selector without a compile error.
                string? reason = query == null ? null : SelectorMatcher.GetCompileError(query);
                if (reason != null)
                {
                    warnings.Add($"selector {selector} can't run, so it matched nothing: {reason}");
                }
            }
        }

        /// <summary>Why a project's sitemap is a gap, in words the sentence can carry; null when the crawl asked for one and it's just not there (404), which a tool's own wording covers.</summary>
        protected static string? SitemapNotFetched(Project project)
        {
            if (project.Type != ProjectType.CrawledUrl)
            {
                // Any project type other than CrawledUrl is described as a list project.
                return $"{project.Name} is a list project, it fetches only its listed urls and never a sitemap";
            }
            if (!project.SettingsObject.SitemapEnabled)
            {
                return $"sitemap crawling is off for {project.Name} (crawler-sitemap-enabled), so its crawl never asked for a sitemap";
            }
            // A null here means the sitemap was requested, so the calling tool words the gap
            // itself.
            return null;
        }

        /// <summary>
        /// Warnings are added in order as "warn" messages before serializing, so they appear in
        /// __meta__.messages in the order they were collected.
        /// </summary>
        protected static CallToolResult JsonResult(JsonObject envelope, List<string> warnings)
        {
            foreach (string warning in warnings)
            {
                AddMessage(envelope, "warn", warning);
            }
            return JsonResult(envelope);
        }
    }
}
