/*
 * Builds and prints the example sections of command-line help, with one section per verb and one
 * per API method. BuildAndRender and BuildAndRenderApiMethod map a name to a private builder and
 * render the result to the caller's writer. Each builder chains notes and examples onto a new
 * HelpExamplesSection. An example pairs a command line, a callback that writes sample output to a
 * given writer, and an optional caption. Sample output comes from fixed rows, literal JSON passed
 * to the colorizing writer, and two helpers: one builds a settings table and one prints a colored
 * CSV listing. Only read-only row and text fields are shared between builders.
 */
using System.CommandLine;

namespace Welbetor.Cli;

/// <summary>
/// Every builder returns a newly constructed section, so repeated help requests never accumulate
/// notes or examples from earlier calls.
/// </summary>
internal static class HelpExampleSections
{
    /// <summary>
    /// Sample rows for project tables. Each has six cells whose order must match
    /// TableColumns.Project, the column set they are printed with. The first four cells are ID,
    /// type, name and URL, and the last two are counts. ID 1 and 2 here match the projects named in
    /// the examples.
    /// </summary>
    private static readonly IReadOnlyList<string> ExampleCrawled = ["1", "CrawledUrl", "example.com", "https://example.com/", "2", "0"];
    private static readonly IReadOnlyList<string> WelbetorCrawled = ["2", "CrawledUrl", "demo.example", "https://demo.example/", "311", "92"];
    /// <summary>
    /// The same projects as the crawled rows, but with both trailing counts at zero. They are shown
    /// right after a create, before any crawl.
    /// </summary>
    private static readonly IReadOnlyList<string> ExampleNew = ["1", "CrawledUrl", "example.com", "https://example.com/", "0", "0"];
    private static readonly IReadOnlyList<string> WelbetorNew = ["2", "CrawledUrl", "demo.example", "https://demo.example/", "0", "0"];
    /// <summary>
    /// Project 1 after the rename example: the ID and URL are unchanged and the name column reads
    /// "example".
    /// </summary>
    private static readonly IReadOnlyList<string> ExampleRename = ["1", "CrawledUrl", "example", "https://example.com/", "0", "0"];
    /// <summary>
    /// CrawledList rows show only the first URL plus a "(+N more)" suffix. This row is the state
    /// after the URL update example, so its name and first URL differ from CustomListNew.
    /// </summary>
    private static readonly IReadOnlyList<string> CustomListRename = ["3", "CrawledList", "blogs (archived)", "https://blog.example.com/ (+1 more)", "2", "0"];
    private static readonly IReadOnlyList<string> CustomListNew = ["3", "CrawledList", "blogs", "https://blog.example.com/posts/ (+1 more)", "0", "0"];
    /// <summary>
    /// Sample rows for crawl tables, with seven cells in the order expected by TableColumns.Crawl.
    /// The first cell is the crawl ID and must agree with the "Crawl (ID=…)" line printed above the
    /// table. The second is the project ID given by -p.
    /// </summary>
    private static readonly IReadOnlyList<string> ExampleCrawl42 = ["42", "1", "2026-04-22T03:26Z", "true", "00:01", "2", "0"];
    private static readonly IReadOnlyList<string> ExampleCrawl43 = ["43", "1", "2026-04-22T04:11Z", "true", "00:02", "2", "0"];
    /// <summary>
    /// This note is added to every section whose examples print abbreviated JSON, so changing this
    /// one string updates all of them.
    /// </summary>
    private static readonly string jsonDisclaimer = "JSON examples are edited for clarity";
    /// <summary>
    /// Output shown for examples that use -o, where the command writes a file instead of printing
    /// results.
    /// </summary>
    private static readonly string writtenToDisk = "[written to disk]";

    /// <summary>
    /// Matches the verb by exact, case-sensitive string comparison. Any other verb, including a
    /// differently cased one, matches no arm and produces no output and no exception.
    /// </summary>
    public static void BuildAndRender(string verb, TextWriter writer)
    {
        // Each arm builds its section only when selected, so the other builders never run for this
        // call.
        HelpExamplesSection? section = verb switch
        {
            "list" => BuildList(),
            "create" => BuildCreate(),
            "update" => BuildUpdate(),
            "delete" => BuildDelete(),
            "crawl" => BuildCrawl(),
            "api" => BuildApi(),
            "mcp" => BuildMcp(),
            _ => null,
        };
        // The null-conditional call makes an unknown verb a silent no-op. From the output alone,
        // the caller can tell only that nothing was written.
        section?.Render(writer);
    }

    /// <summary>
    /// Used for per-method help pages under the api verb. The api verb's own section carries only
    /// notes that point here.
    /// </summary>
    public static void BuildAndRenderApiMethod(string method, TextWriter writer)
    {
        // Method names must match exactly, including case. An unknown or misspelled method falls
        // to the null arm and renders nothing.
        HelpExamplesSection? section = method switch
        {
            "GetProjects" => BuildGetProjects(),
            "GetCrawls" => BuildGetCrawls(),
            "GetResources" => BuildGetResources(),
            "GetLinkCheckReport" => BuildGetLinkCheckReport(),
            "GetExporterReport" => BuildGetExporterReport(),
            "GetScraperReport" => BuildGetScraperReport(),
            "GetSpellCheckReport" => BuildGetSpellCheckReport(),
            "GetCannibalizationReport" => BuildGetCannibalizationReport(),
            "GetIssuesReport" => BuildGetIssuesReport(),
            _ => null,
        };
        // As with verbs, a null section means nothing is written.
        section?.Render(writer);
    }

    /// <summary>
    /// Builds the list section: a text table of two projects, then the same data as JSON. The JSON
    /// example passes null as its caption. The JSON literal is passed to the colorizer as written.
    /// </summary>
    private static HelpExamplesSection BuildList() => new HelpExamplesSection()
        .AddNote("JSON output is an alias of GetProjects with selected fields")
        .AddNote(jsonDisclaimer)
        .Add(
            "list",
            writer => new Table(TableColumns.Project, [ExampleCrawled, WelbetorCrawled], writer).Print(),
            "List all projects.")
        .Add(
            "list -f json",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": { ... },
              "results": [
                {
                  "id": 1,
                  "name": "example.com",
                  "type": "CrawledUrl",
                  "created": "2026-04-22T03:26:16.2393153Z",
                  "modified": "2026-04-22T03:26:38.2520034Z",
                  "urls": [
                    "https://example.com/"
                  ]
                },
                {
                 "id": 2,
                 "name": "demo.example",
                 "type": "CrawledUrl",
                 "created": "2025-11-25T19:21:29.1387750Z",
                 "modified": "2026-04-23T02:28:07.0731207Z",
                 "urls": [
                   "https://demo.example/"
                 ]
               },
              ]
            }
            """, writer),
            null);

    private static HelpExamplesSection BuildCreate() => new HelpExamplesSection()
        .AddNote("CrawledUrl is a classic site crawler with a single seed URL")
        .AddNote("CrawledList is a newline separated list of URLs")
        .AddNote(jsonDisclaimer)
        .Add(
            "create -n example.com -u https://example.com",
            writer =>
            {
                // Sample output takes the form of a status line with the new ID and elapsed time,
                // a blank separator, then a one-row project table.
                writer.WriteLine("Project (ID=1) created in 00:00.423.");
                writer.WriteLine();
                // The table takes a list of rows, so the single project is wrapped in a
                // one-element collection.
                new Table(TableColumns.Project, [ExampleNew], writer).Print();
            },
            "Create a project.")
        .Add(
            "create -n blogs -t CrawledList -u \"https://blog.example.com/posts/\nhttps://demo.example/blog/\"",
            writer =>
            {
                // Project ID 3 here matches the ID in CustomListNew, which the table below prints.
                writer.WriteLine("Project (ID=3) created in 00:00.381.");
                writer.WriteLine();
                new Table(TableColumns.Project, [CustomListNew], writer).Print();
            },
            "Create a CrawledList project with newlined URLs.")
        .Add(
            "create -n blogs -t CrawledList -u \"@urls.txt\"",
            writer =>
            {
                // This output is kept the same as the inline-URL example above, since both inputs
                // describe the same project.
                writer.WriteLine("Project (ID=3) created in 00:00.381.");
                writer.WriteLine();
                new Table(TableColumns.Project, [CustomListNew], writer).Print();
            },
            "Create a CrawledList project from a file of URLs, one per line.")
        .Add(
            "create -n example.com -u https://example.com -f json",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": { ... },
              "results": [
                {
                  "result": 1,
                  "id": 1,
                  "name": "example.com",
                  "type": "CrawledUrl",
                  "created": "2026-04-23T03:18:08.1561439Z",
                  "modified": "2026-04-23T03:18:08.1561439Z",
                  "urls": [
                    "https://example.com"
                  ]
                }
              ]
            }
            """, writer),
            null);

    /// <summary>
    /// Builds the update section. The examples cover settings changes with a settings table, a
    /// rename, a URL list change, linking a service key and logging out. The notes carry the
    /// restrictions that the examples alone don't show.
    /// </summary>
    private static HelpExamplesSection BuildUpdate() => new HelpExamplesSection()
        .AddNote("JavaScript rendering is available for Windows and Linux only")
        .AddNote("URLs can only be updated for CrawledList type projects")
        .AddNote("Some crawl settings require a trial or license to use")
        .AddNote("Timeout and delay updates must adhere to listed options")
        .AddNote("A linked service's key is checked with the service before anything is saved. @file reads it from a file, keeping it out of shell history")
        .AddNote("Linking sets the property that matches the project's URL, unless the update names one")
        .AddNote(jsonDisclaimer)
        .Add(
            "update -p 1 --crawler-thread-model gentle --crawler-javascript-timeout 0",
            writer =>
            {
                // Sample output is a status line, the unchanged project row, and a full settings
                // table with chosen rows overridden.
                writer.WriteLine("Updated Project (ID=1) in 00:00.112.");
                writer.WriteLine();
                new Table(TableColumns.Project, [ExampleCrawled], writer).Print();
                writer.WriteLine();
                // ExampleSettingsTable prints every default setting and replaces only the rows
                // named here. Each name must equal a default row's name exactly, or that override
                // is ignored and the default value shows.
                ExampleSettingsTable(writer,
                    ("--crawler-thread-model", "gentle"),
                    ("--crawler-crawl-delay", "1"));
            },
            "Update crawler settings by project ID.")
        .Add(
            "update -p example.com -n example",
            writer =>
            {
                // Only the name changes, so the table uses ExampleRename, which has the same ID
                // and URL as project 1.
                writer.WriteLine("Updated Project (ID=1) in 00:00.134.");
                writer.WriteLine();
                // The rename is shown by the name column alone.
                new Table(TableColumns.Project, [ExampleRename], writer).Print();
            },
            "Rename a project.")
        .Add(
            "update -p blogs --urls \"https://blog.example.com/",
            writer =>
            {
                // The command string ends inside an open quote. This first output line supplies
                // the second URL and the closing quote, so together they read as a two-line --urls
                // argument before the status line.
                writer.WriteLine("https://new.example.com/blog/\"");
                writer.WriteLine("Updated Project (ID=3) in 00:00.134.");
                writer.WriteLine();
                // After the URL update, the table shows the CrawledList row with the new name and
                // URL summary.
                new Table(TableColumns.Project, [CustomListRename], writer).Print();
            },
            "Update project URLs (CrawledList type projects only).")
        .Add(
            "update -p example.com --crawler-search-type gsc --crawler-search-key @gsc-key.json",
            writer =>
            {
                // These lines show a linked key being checked and a property being picked because
                // it matches the project's URL, as the notes above describe. The timing is longer
                // than for the other updates.
                writer.WriteLine($"Updated Project (ID=1) in 00:01.204.");
                writer.WriteLine("--crawler-search-key: reader@example-project.iam.gserviceaccount.com");
                writer.WriteLine($"connected successfully. Three properties available, one matching");
                writer.WriteLine("example.com. --crawler-search-property set to");
                writer.WriteLine($"sc-domain:example.com, the one matching the project's url.");
            },
            "Link Google Search Console with a service account key file.")
        .Add(
            "update -p example.com --crawler-search-key \"\"",
            writer =>
            {
                // Passing an empty string as the key logs the project out of the service. The
                // output says the loaded data is kept and the linked property is cleared.
                writer.WriteLine($"Updated Project (ID=1) in 00:00.087.");
                writer.WriteLine("--crawler-search-key: Logged out, the data already loaded stays.");
                writer.WriteLine("--crawler-search-property cleared.");
            },
            "Log out of a linked service. The data already loaded stays.");

    /// <summary>
    /// Builds the delete section: a full delete by name, a partial clear of one service's data, and
    /// the JSON form by ID.
    /// </summary>
    private static HelpExamplesSection BuildDelete() => new HelpExamplesSection()
        .AddNote("Without --search or --analytics, deletes the project and all its data, crawl history included")
        .AddNote("Careful, there is no undo. Cleared service data loads again with crawl --mode search or analytics, as far back as the service keeps it")
        .AddNote(jsonDisclaimer)
        .Add(
            "delete -p blogs",
            writer => writer.WriteLine("Deleted Project (ID=3) in 00:00.089."),
            "Delete a project by name.")
        .Add(
            "delete -p blogs --analytics",
            writer => writer.WriteLine("Cleared analytics data for Project (ID=3) in 00:00.041."),
            "Clear a linked service's loaded data, keeping the project and its link. --search --analytics clears both.")
        .Add(
            "delete -p 3 -f json",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {
                "request": {
                  "method": "DeleteProject",
                  "arguments": { "project": 3, "name": "blogs" }
                },
                "deleted": true
              }
            }
            """, writer),
            "Delete a project by ID using JSON output.");

    /// <summary>
    /// Builds the MCP section. Its examples pass null as the command, so only the caption and the
    /// sample configuration identify each one. The configuration text comes from CliCommand, not
    /// from a literal here, so the help stays in step with what those methods produce.
    /// </summary>
    private static HelpExamplesSection BuildMcp() => new HelpExamplesSection()
        .AddNote("An AI assistant (the MCP host) starts the server, running JSON-RPC over stdio until the host exits.")
        .AddNote("Suited to long, tool heavy sessions, one process remains open and answers many requests.")
        .AddNote("MCP shares most CLI capabilites, including managing and crawling projects, advanced search, and core reporting.")
        .Add(
            null,
            writer => ConsoleUtils.WriteJsonColorized(CliCommand.McpConfiguration(), writer),
            "Claude Desktop, in claude_desktop_config.json:")
        .Add(
            null,
            writer => writer.WriteLine(CliCommand.McpConfigurationToml()),
            "Codex (OpenAI), in ~/.codex/config.toml:");

    /// <summary>
    /// Builds the crawl section. Full crawls print a crawl table, the JSON example shows one crawl
    /// record, and the two service modes print one summary line each, because they don't recrawl
    /// the site.
    /// </summary>
    private static HelpExamplesSection BuildCrawl() => new HelpExamplesSection()
        .AddNote("Starts over by default, replacing the stored crawl. A paused crawl continues instead")
        .AddNote("--mode search, analytics or inspect crawls a linked service over the last crawl, the site isn't recrawled")
        .AddNote(jsonDisclaimer)
        .Add("crawl -p 1", writer =>
        {
            // The crawl ID in this line must match the first cell of ExampleCrawl42, printed
            // below.
            writer.WriteLine("Crawl (ID=42) completed in 00:01.743.");
            writer.WriteLine();
            new Table(TableColumns.Crawl, [ExampleCrawl42], writer).Print();
        }, "Crawl a project by ID.")
        .Add("crawl -p example.com -l crawl.log", writer =>
        {
            // This second run has the next crawl ID, 43, and matches ExampleCrawl43.
            writer.WriteLine("Crawl (ID=43) completed in 00:02.196.");
            writer.WriteLine();
            new Table(TableColumns.Crawl, [ExampleCrawl43], writer).Print();
        }, "Crawl a project by name, writing a log file.")
        .Add("crawl -p example.com -f json", writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 44,
                  "project": 1,
                  "complete": true,
                  "created": "2026-04-23T05:16:30.461Z",
                  "modified": "2026-04-23T05:16:33.348Z",
                  "report": {...},
                  "time": 2887
                }
              ]
            }
            """, writer), "Crawl a project by name, using JSON output format.")
        .Add("crawl -p example.com --mode search", writer =>
        {
            // Search mode prints only a load summary and elapsed time, because it fills service
            // data over the last crawl instead of producing a new crawl.
            writer.WriteLine("Loaded 39 pages, 2 orphans. (00:03.412)");
        }, "Refresh a linked search service's data (GSC, Bing) over the last crawl.")
        .Add("crawl -p example.com --mode inspect", writer =>
        {
            // Shows progress across runs: 120 pages inspected in this run, out of a running total
            // of 312 inspected of 480, of which 268 are indexed.
            writer.WriteLine("Inspected 120 pages. 312 of 480 inspected, 268 indexed. (01:12.880)");
        }, "Continue Search Console URL inspection, up to 2000 pages a day. Ctrl+C stops and keeps what was answered.");

    /// <summary>
    /// Notes only, with no examples. Per-method examples come from BuildAndRenderApiMethod.
    /// </summary>
    private static HelpExamplesSection BuildApi() => new HelpExamplesSection()
        .AddNote("Each API method has its own help page with full examples")
        .AddNote("Use -m <method> -h to view method-specific options and examples")
        .AddNote("API methods output JSON by default, unlike list/create/update which default to text");

    /// <summary>
    /// Builds the GetProjects page. It shows the default fields, then --fields adding created and
    /// urls, then --ids narrowing the results to one project.
    /// </summary>
    private static HelpExamplesSection BuildGetProjects() => new HelpExamplesSection()
        .AddNote("Omitting --ids returns all projects")
        .AddNote(jsonDisclaimer)
        .Add("api -m GetProjects", writer => ConsoleUtils.WriteJsonColorized("""
        {
          "__meta__": {...},
          "results": [
            {
              "id": 1,
              "name": "example.com",
              "type": "CrawledUrl"
            },
            {
              "id": 2,
              "name": "demo.example",
              "type": "CrawledList"
            }
          ]
        }
        """, writer), "Return all projects.")
        .Add("api -m GetProjects --fields \"urls|created\"", writer => ConsoleUtils.WriteJsonColorized("""
        {
          "__meta__": {...},
          "results": [
            {
              "id": 1,
              "name": "example.com",
              "type": "CrawledUrl",
              "created": "2026-04-23T05:15:59.0134099Z",
              "urls": [
                  "https://example.com/"
              ]
            },
            {
              "id": 2,
              "name": "demo.example",
              "type": "CrawledList"
              "created": "2026-01-25T19:21:29.1387750Z",
              "urls": [
                  "https://demo.example/"
              ]
            }
          ]
        }
        """, writer), "Return only selected fields.")
        .Add(
            "api -m GetProjects --ids \"2\" --fields \"urls|created\"",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
                {
                  "id": 2,
                  "name": "demo.example",
                  "type": "CrawledList"
                  "created": "2026-01-25T19:21:29.1387750Z",
                  "urls": [
                      "https://demo.example/"
                  ]
                }
              ]
            }
            """, writer),
            "Return only selected projects.");

    /// <summary>
    /// Builds the GetCrawls page. The third example relies on the default descending order in the
    /// first note: sorting by created ascending with one result per page leaves only the oldest
    /// crawl, ID 63.
    /// </summary>
    private static HelpExamplesSection BuildGetCrawls() => new HelpExamplesSection()
        .AddNote("Results are sorted by creation date descending by default")
        .AddNote("Use --complete to filter to only finished or only in-progress crawls")
        .AddNote(jsonDisclaimer)
        .Add("api -m GetCrawls -p example.com", writer => ConsoleUtils.WriteJsonColorized("""
        {
          "__meta__": {...},
          "results": [
            {
              "result": 1,
              "id": 63,
              "project": 1,
              "complete": true
            },
            {
              "result": 2,
              "id": 64,
              "project": 1,
              "complete": false
            },
            {
              "result": 3,
              "id": 65,
              "project": 1,
              "complete": true
            }
          ]
        }
        """, writer), "List all crawls for a project.")
        .Add(
            "api -m GetCrawls -p example.com --complete true",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 63,
                  "project": 1,
                  "complete": true
                },
                {
                  "result": 3,
                  "id": 65,
                  "project": 1,
                  "complete": true
                }
              ]
            }
            """, writer),
            "Return only completed crawls.")
        .Add(
            "api -m GetCrawls -p 1 --sort created --perpage 1 --fields \"created\"",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 63,
                  "project": 1,
                  "complete": true,
                  "created": "2026-02-25T19:21:29.2766551"
                },
              ]
            }
            """, writer), "Return the oldest crawl record.");

    /// <summary>
    /// Builds the GetResources page. The notes state the default exclusions, the 100-result cap and
    /// the pipe-separated --fields syntax used by the examples.
    /// </summary>
    private static HelpExamplesSection BuildGetResources() => new HelpExamplesSection()
        .AddNote("External and norobots resources are excluded by default")
        .AddNote("Maximum is 100 results, you'll need to page for large sets")
        .AddNote("Pipe-separate multiple field names: \"href|status|size\"")
        .AddNote(jsonDisclaimer)
        .Add("api -m GetResources -p 1", writer => ConsoleUtils.WriteJsonColorized("""
        {
          "__meta__": {...},
          "results": [
            {
              "result": 1,
              "id": 2240,
              "project": 75,
              "url": "https://example.com/"
            }
          ]
        }
        """, writer), "Return all resources for a project.")
        .Add(
            "api -m GetResources -p 2 --query crawler",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "seq": 22002,
                  "project": 2,
                  "url": "https://demo.example/"
                }
                [+ 64 more]
              ]
            }
            """, writer),
            "Search resources by query string.")
        .Add(
            "api -m GetResources -p 2 --query \"search.canonical: other\"",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 3104,
                  "project": 2,
                  "url": "https://demo.example/blog/?page=2"
                }
                [+ 6 more]
              ]
            }
            """, writer),
            "Pages the search engine canonicalized elsewhere.")
        .Add(
            "api -m GetResources -p 1 --fields \"links|status|size\" --collection page",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 224,
                  "project": 1,
                  "url": "https://example.com/",
                  "links": [
                    "https://iana.org/domains/example"
                  ]
                }
              ]
            }
            """, writer),
            "Return specific fields for page-type resources only.");

    /// <summary>
    /// Builds the GetLinkCheckReport page. In the full report, destination ID 2866 appears twice
    /// because two pages link to it. With --distinct, only its first row is kept, which reduces the
    /// sample from 3 rows to 2.
    /// </summary>
    private static HelpExamplesSection BuildGetLinkCheckReport() => new HelpExamplesSection()
        .AddNote("Reports all internal and external URLs with their HTTP status codes")
        .AddNote("Use --distinct to collapse duplicate destination URLs")
        .AddNote("Defaults to returning all results. Use --perpage and --offset to paginate.")
        .AddNote(jsonDisclaimer)
        .Add(
            "api -m GetLinkCheckReport -p 1",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 2866,
                  "status": "404",
                  "url": "https://example.com/page/does/not/exist/",
                  "reference": "https://example.com/reference-page1/"
                },
                {
                  "result": 2,
                  "id": 2858,
                  "status": "404",
                  "url": "https://example.com/typo-link/",
                  "reference": "https://example.com/reference-page2/"
                },
            {
                  "result": 3,
                  "id": 2866,
                  "status": "404",
                  "url": "https://example.com/page/does/not/exist/",
                  "reference": "https://example.com/reference-page2/"
                }
              ]
            }
            """, writer),
            "Return the full link check report as JSON.")
        .Add(
            "api -m GetLinkCheckReport -p 1 --distinct",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 2866,
                  "status": "404",
                  "url": "https://example.com/page/does/not/exist/",
                  "reference": "https://example.com/reference-page1/"
                },
                {
                  "result": 2,
                  "id": 2858,
                  "status": "404",
                  "url": "https://example.com/typo-link/",
                  "reference": "https://example.com/reference-page2/"
                }
              ]
            }
            """, writer),
            "Return distinct (one result per 404 page) broken URLs as JSON.")
        .Add(
            "api -m GetLinkCheckReport -p 1 -f csv -o ~/links.csv",
            writer => writer.WriteLine(writtenToDisk),
            "Export the link check report to a CSV file.")
        .Add(
            "api -m GetLinkCheckReport -p 2 --perpage 50 --distinct --sort \"-id\"",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 4322,
                  "status": "404",
                  "url": "https://demo.example/page/does/not/exist/",
                  "reference": "https://demo.example/reference-page1/"
                },
                [+ up to 49 more]
              ]
            }
            """, writer),
            "Return the 50 broken links, newest first.");


    /// <summary>
    /// Builds the GetExporterReport page. Without --fields, only ID and URL come back, which is why
    /// the notes push for explicit fields.
    /// </summary>
    private static HelpExamplesSection BuildGetExporterReport() => new HelpExamplesSection()
        .AddNote("WARC output requires an explicit -o output file path")
        .AddNote("Most meaningful queries require the --fields argument be specified, list all desired fields explicitly.")
        .AddNote("Default collection is 'page'; use 'asset' to limit to or 'any' or include images, scripts, stylesheets, etc.")
        .AddNote(jsonDisclaimer)
        .Add("api -m GetExporterReport -p 1", writer => ConsoleUtils.WriteJsonColorized("""
        {
          "__meta__": {...},
          "results": [
            {
              "result": 1,
              "id": 2240,
              "url": "https://example.com/"
            }
          ]
        }
        """, writer), "Export all crawled pages as JSON, without --fields specified.")
        .Add(
            "api -m GetExporterReport -p 1 -f csv --fields \"time|status|size\" -o ~/export.csv",
            writer => writer.WriteLine(writtenToDisk),
            "Export all pages with basic field data to a CSV file.")
        .Add("api -m GetExporterReport -p 1 --collection page --fields \"time|status|size|norobots\"", writer => ConsoleUtils.WriteJsonColorized("""
        {
          "__meta__": {...},
          "results": [
            {
              "result": 1,
              "id": 2240,
              "url": "https://example.com/",
              "time": 23,
              "status": 200,
              "size": 528,
              "norobots": false
            }
          ]
        }
        """, writer), "Export filtered results (pages) with selected fields.")
        .Add("api -m GetExporterReport -p 1 -f warc --warc-type markdown -o ~/crawl.warc", writer => writer.WriteLine(writtenToDisk), "Export page content to a WARC archive using markdown body encoding.");

    private static HelpExamplesSection BuildGetScraperReport() => new HelpExamplesSection()
        .AddNote("Selectors follow the pattern type:result:selector or type:selector")
        .AddNote("Supported types: " + ChoiceFormatting.Join(InputChoices.PluginScraperSelectorType, ", "))
        .AddNote("Supported result types: " + ChoiceFormatting.Join(InputChoices.PluginScraperResultType, ", "))
        .AddNote(jsonDisclaimer)
        .Add(
            "api -m GetScraperReport -p 1 --selectors \"xpath://h1\"",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 2240,
                  "url": "https://example.com/",
                  "selector": "//h1",
                  "value": "\u003Ch1\u003EExample Domain\u003C/h1\u003E"
                }
              ]
            }
            """, writer),
            "Scrape the H1 element from crawled pages.")
        .Add(
            "api -m GetScraperReport -p 1 --selectors \"css:text:h1\"",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 2240,
                  "url": "https://example.com/",
                  "selector": "//h1",
                  "value": "Example Domain"
                }
              ]
            }
            """, writer),
            "Scrape CSS selector to extract H1 text, without markup using :text.")
        .Add(
            "api -m GetScraperReport -p 1 --selectors \"css:attr:meta[name=description]:content\" -f csv -o meta.csv",
            writer => writer.WriteLine(writtenToDisk),
            "Extract meta description attributes and save to CSV.")
        .Add(
            "api -m GetScraperReport -p 2 --selectors \"xpath://h1",
            writer =>
            {
                writer.WriteLine("css:text:h2.classname");
                writer.WriteLine("regex:2\\d\\d\\d\"");
                // Results mix selectors. Each row names the selector that produced it, such as the
                // regex pattern matching "2026".
                ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "seq": 22002,
                  "url": "https://demo.example/",
                  "selector": "//h1",
                  "value": "\u003Ch1 class=\u0022structural\u0022\u003EWelbeTor\u003C/h1\u003E"
                },
                {
                  "result": 2,
                  "seq": 22002,
                  "url": "https://demo.example/",
                  "selector": "2\\d\\d\\d",
                  "value": "2026"
                },
                [+ more mixed matches]
              ]
            }
            """, writer);
            },
            $"Use newline separated selectors to collect multiple selectors at once.");

    /// <summary>
    /// Builds the GetSpellCheckReport page. The CLI language limit and the noise-reducing flags are
    /// stated as notes because the examples use only the default language.
    /// </summary>
    private static HelpExamplesSection BuildGetSpellCheckReport() => new HelpExamplesSection()
        .AddNote("Only en_US, en_GB, and en_AU are supported via CLI; additional languages are available in the GUI plugin")
        .AddNote("Dictionary is conservative and does not include trade names or jargon.")
        .AddNote("Use --ignore-numbers and --ignore-punctuation to reduce noise")
        .AddNote(jsonDisclaimer)
        .Add(
            "api -m GetSpellCheckReport -p 2 --ignore-numbers --ignore-punctuation",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "seq": 22002,
                  "term": "WelbeTor",
                  "cnt": 14,
                  "tot": 524,
                  "context": "\u2026 WelbeTor Web Crawler and Analyzer \u2026",
                  "url": "https://demo.example/"
                },
                {
                  "result": 2,
                  "seq": 22002,
                  "term": "CMS",
                  "cnt": 2,
                  "tot": 8,
                  "context": "\u2026 perfect tool for managing CMS, improving SEO \u2026",
                  "url": "https://demo.example/"
                }
                [+ more]
              ]
            }
            """, writer),
            "Return spell check findings for a project avoiding numbers and punctuation (false positives).")
        .Add(
            "api -m GetSpellCheckReport -p 1 --ignore-numbers --ignore-punctuation -f csv -o ~/spellcheck.csv",
            writer => writer.WriteLine(writtenToDisk),
            "Export spell check results to CSV, skipping numeric and punctuation tokens.");

    /// <summary>
    /// Builds the GetCannibalizationReport page. The second example prints the default CSV rows.
    /// The third overrides every row with two keywords' results, macOS first and then pricing.
    /// </summary>
    private static HelpExamplesSection BuildGetCannibalizationReport() => new HelpExamplesSection()
        .AddNote("One API call is made per keyword phrase; results are merged into a single response")
        .AddNote("Use --language to match the language of your crawled content")
        .AddNote(jsonDisclaimer)
        .Add(
            "api -m GetCannibalizationReport -p 1 --keywords \"pricing\"",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "seq": 22003,
                  "tf": "0.0132",
                  "tf-idf": "0.0319",
                  "rank": "1.00",
                  "keywords": "pricing",
                  "url": "https://demo.example/buy/"
                },
                {
                  "result": 2,
                  "id": 22030,
                  "tf": "0.0079",
                  "tf-idf": "0.0191",
                  "rank": "0.56",
                  "keywords": "pricing",
                  "url": "https://demo.example/blog/ios-support/"
                },
                {
                  "result": 3,
                  "id": 22143,
                  "tf": "0.0051",
                  "tf-idf": "0.0123",
                  "rank": "0.32",
                  "keywords": "pricing",
                  "url": "https://demo.example/blog/v2103/"
                }
              ]
            }
            """, writer),
            "Find pages competing for the keyword pricing using default -rank sort.")
        .Add("api -m GetCannibalizationReport -p 1 -f csv --keywords \"pricing\"", writer => ExampleCannibalizationCsv(writer), "Export pricing to CSV using default sort.")
        .Add(
            "api -m GetCannibalizationReport -p 1 -f csv --keywords \"pricing",
            writer =>
            {
                // The command string ends inside an open quote, and this line closes it, so the
                // --keywords value reads as two phrases on two lines.
                writer.WriteLine("macOS\"");
                // The override replaces the defaults entirely, so the three pricing rows are
                // repeated here after the three macos rows. Each row needs exactly the helper's
                // six columns.
                ExampleCannibalizationCsv(
                    writer,
                    ["22231", "0.0250", "0.0027", "1.00", "macos", "https://demo.example/blog/v264/"],
                    ["22143", "0.0203", "0.0022", "0.80", "macos", "https://demo.example/blog/v2103/"],
                    ["22030", "0.0197", "0.0021", "0.77", "macos", "https://demo.example/blog/ios-support/"],
                    ["22003", "0.0132", "0.0319", "1.00", "pricing", "https://demo.example/buy/"],
                    ["22030", "0.0079", "0.0191", "0.56", "pricing", "https://demo.example/blog/ios-support/"],
                    ["22143", "0.0051", "0.0123", "0.32", "pricing", "https://demo.example/blog/v2103/"]);
            },
            $"Check two keyword phrases in one call.")
        .Add(
            "api -m GetCannibalizationReport -p 1 --keywords \"pricing\" -f csv -o cannibalization.csv",
            writer => writer.WriteLine(writtenToDisk),
            "Export cannibalization findings to CSV.");

    /// <summary>
    /// Builds the GetIssuesReport page. The level and category lists in the notes are joined from
    /// InputChoices when the section is built. After the JSON sample, the filter examples print
    /// short bracketed summaries instead of rows.
    /// </summary>
    private static HelpExamplesSection BuildGetIssuesReport() => new HelpExamplesSection()
        .AddNote("Runs against completed crawls only")
        .AddNote("Default order is -level, highest first: " + ChoiceFormatting.Join(InputChoices.PluginIssuesListLevel, ", "))
        .AddNote("Categories: " + ChoiceFormatting.Join(InputChoices.PluginIssuesListCategory, ", "))
        .AddNote(jsonDisclaimer)
        .Add(
            "api -m GetIssuesReport -p 2",
            writer => ConsoleUtils.WriteJsonColorized("""
            {
              "__meta__": {...},
              "results": [
                {
                  "result": 1,
                  "id": 22051,
                  "level": "medium",
                  "issue": "Form control lacks label",
                  "cnt": 1,
                  "detail": "1 form control without a label: input[type=text]#copy",
                  "url": "https://demo.example/plugins/hypertree/",
                  "key": "accessibility.form.label_missing",
                  "category": "accessibility"
                },
                {
                  "result": 2,
                  "id": 22007,
                  "level": "low",
                  "issue": "Internal link to redirect",
                  "cnt": 1,
                  "detail": "Redirects to https://demo.example/blog/how-to-spellcheck-an-entire-website/ instead of serving the page. Linked from https://demo.example/blog/v255/",
                  "url": "https://demo.example/web-crawler-news/how-to-spellcheck-an-entire-website/",
                  "key": "crawl.links.internal_redirect",
                  "category": "crawl"
                },
                [+ more]
              ]
            }
            """, writer),
            $"Return every issue found in the project as JSON.")
        .Add(
            "api -m GetIssuesReport -p 2 --categories \"crawl|indexing\"",
            writer => writer.WriteLine("[crawl and indexing rows only]"),
            "Limit the report to crawl and indexing issues.")
        .Add(
            "api -m GetIssuesReport -p 2 --levels \"high|medium\"",
            writer => writer.WriteLine("[high and medium rows only]"),
            "Skip the low and notice issues.")
        .Add(
            "api -m GetIssuesReport -p 2 --sort \"-cnt\" --perpage 20",
            writer => writer.WriteLine("[20 rows, highest cnt first]"),
            $"The 20 issues with the most instances first.")
        .Add(
            "api -m GetIssuesReport -p 2 -f csv -o ~/issues.csv",
            writer => writer.WriteLine(writtenToDisk),
            "Export the issues list to a CSV file.");

    /// <summary>
    /// Prints a two-column table of every crawler setting with its default value, replacing the
    /// value of any row whose name equals an override's name. Rows always appear in the default
    /// order below, whatever order the overrides are passed in. If two overrides share a name, the
    /// first one wins.
    /// </summary>
    private static void ExampleSettingsTable(
        TextWriter writer,
        params (string Name, string Value)[] overrides)
    {
        // FirstOrDefault on a tuple array returns (null, null) when no override matches, so the
        // Name not-null pattern separates a real match from no match. For example, with the
        // override ("--crawler-crawl-delay", "1"), the crawl delay row shows 1 only if
        // Flags.CrawlerCrawlDelay.Name is that exact string. Otherwise it keeps 0. The List
        // constructor evaluates the lazy Select once.
        var rows = new List<IReadOnlyList<string>>(
            new (string Name, string Value)[]
            {
                (Flags.CrawlerThreadModel.Name, "standard"),
                (Flags.CrawlerExternalPages.Name, ""),
                (Flags.CrawlerPageAssets.Name, "get"),
                (Flags.CrawlerCrawlDelay.Name, "0"),
                (Flags.CrawlerNetworkTimeout.Name, "15"),
                (Flags.CrawlerSitemapEnabled.Name, "false"),
                (Flags.CrawlerSitemapUrl.Name, "/sitemap.xml"),
                (Flags.CrawlerJavascriptEnabled.Name, "false"),
                (Flags.CrawlerJavascriptTimeout.Name, "0"),
                (Flags.CrawlerHeadersAuthorization.Name, ""),
                (Flags.CrawlerHeadersXAuthToken.Name, ""),
                (Flags.CrawlerHeadersUserAgent.Name, ""),
                (Flags.CrawlerFollowAll.Name, "false"),
                (Flags.CrawlerIndexMetaNoRobots.Name, "false"),
                (Flags.CrawlerRewrites.Name, ""),
                (Flags.CrawlerPathExclusions.Name, ""),
                (Flags.CrawlerSearchType.Name, "none"),
                (Flags.CrawlerSearchProperty.Name, ""),
                (Flags.CrawlerSearchInspect.Name, "false"),
                (Flags.CrawlerSearchDays.Name, "30"),
                (Flags.CrawlerSearchKey.Name, ""),
                (Flags.CrawlerAnalyticsType.Name, "none"),
                (Flags.CrawlerAnalyticsProperty.Name, ""),
                (Flags.CrawlerAnalyticsUrl.Name, ""),
                (Flags.CrawlerAnalyticsDays.Name, "30"),
                (Flags.CrawlerAnalyticsKey.Name, ""),
            }.Select(d => overrides.FirstOrDefault(o => o.Name == d.Name) is { Name: not null } o
            ? (IReadOnlyList<string>)new[] { o.Name, o.Value }
            : new[] { d.Name, d.Value }));

        // The Option column uses the flag render style, and the Value column uses the default.
        new Table([new TableColumn("Option", Style: RenderStyle.Flag), new TableColumn("Value")], rows, writer).Print();
    }

    /// <summary>
    /// Writes a colored CSV sample with a fixed six-column header. Any override rows replace the
    /// built-in rows completely. Each cell is styled as an ID, a number or a string, with a comma
    /// delimiter written between cells.
    /// </summary>
    private static void ExampleCannibalizationCsv(TextWriter writer, params IReadOnlyList<string>[] overrideRows)
    {
        // Header order defines the column meaning for every row: ID, TF, TF-IDF, RANK, KEYWORDS,
        // URL.
        var header = new List<string>(6) { "ID", "TF", "TF-IDF", "RANK", "KEYWORDS", "URL" };
        // Parallel to the header. Only column 0 is styled as an identifier, and every row must
        // have at most six cells, because this array is indexed by column.
        var identifierColumns = new[] { true, false, false, false, false, false };
        var defaultRows = new IReadOnlyList<string>[]
        {
            [
                "22003",
                "0.0132",
                "0.0319",
                "1.00",
                "pricing",
                "https://demo.example/buy/"
            ],
            [
                "22030",
                "0.0079",
                "0.0191",
                "0.56",
                "pricing",
                "https://demo.example/blog/ios-support/"
            ],
            [
                "22143",
                "0.0051",
                "0.0123",
                "0.32",
                "pricing",
                "https://demo.example/blog/v2103/"
            ]
        };

        // An empty params array, as in the default-sort example, falls back to the three built-in
        // pricing rows.
        var rows = (overrideRows.Length > 0 ? overrideRows : defaultRows)
            .Select(r => r.ToList())
            .ToList();

        // Writes a delimiter before every header cell except the first, so the line has five
        // commas and none trailing.
        for (int i = 0; i < header.Count; i++)
        {
            if (i > 0)
            {
                ConsoleUtils.CsvDelimiter(",", writer);
            }

            ConsoleUtils.CsvHeader(header[i], writer);
        }

        // Ends the header line before any data row is written.
        writer.WriteLine();

        foreach (var row in rows)
        {
            // The loop follows each row's own length, so a short row simply ends the line early.
            for (int col = 0; col < row.Count; col++)
            {
                if (col > 0)
                {
                    ConsoleUtils.CsvDelimiter(",", writer);
                }

                var value = row[col];
                // Column 0 always takes the ID style, even though "22003" would also parse as a
                // number. For the other cells, "0.0132" and "1.00" parse and get number styling,
                // while "pricing" and the URLs fail to parse and get string styling.
                if (identifierColumns[col])
                {
                    ConsoleUtils.CsvId(value, writer);
                }
                else if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    // The invariant-culture parse treats "." as the decimal separator on any
                    // machine, so the styling chosen for "0.0319" doesn't depend on the local
                    // culture.
                    ConsoleUtils.CsvNumber(value, writer);
                }
                else
                {
                    ConsoleUtils.CsvString(value, writer);
                }
            }

            // Ends each data row, so the next row starts on a new line.
            writer.WriteLine();
        }
    }
}
