/*
 * Builds the options for an MCP server that offers one fixed, static set of tool objects through
 * two handlers, one to list them and one to call them. Listing asks each tool in array order for
 * its protocol description. Calling picks the first tool whose Name matches, wraps the raw JSON
 * arguments and runs it. The tool instances are made once and shared by every request. Unknown
 * names and exceptions come back as results from ToolBase.ErrorResult, while cancellation is
 * thrown on to the server.
 */
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Welbetor.Mcp;

/// <summary>Registers the MCP tool set: projects, crawls, report, search, crawler and delete,
/// and serves them behind one protocol catalogue.</summary>
public static class Tools
{
  /// <summary>The name the server announces about itself.</summary>
  public const string ServerName = "welbetor";

  /// <summary>
  /// Array order sets the order of the listing, and if two tools ever share a name, the earlier one
  /// gets every call.
  /// </summary>
  private static readonly ToolBase[] all =
  [
    new ToolProjects(),
    new ToolCrawls(),
    new ToolReport(),
    new ToolSearch(),
    new ToolCrawler(),
    new ToolDelete(),
  ];

  /// <summary>Everything the server offers, built once.</summary>
  internal static IReadOnlyList<ToolBase> All => all;

  /// <summary>What the server tells the client when it connects: what it is, and how to use it.</summary>
  private const string serverInstructions =
    "WelbeTor is a desktop website crawler. The read tools work on the crawls stored on " +
    "this machine and fetch nothing from the web. welbetor_crawler creates projects, sets " +
    "their crawl options and crawls them; welbetor_delete removes one. Start with " +
    "welbetor_projects to find the project the user means, and create one only when it " +
    "isn't there. welbetor_crawls tells how fresh its crawl is and how big the site is. For " +
    "a whole-site question (what's wrong, what's broken, what's misspelled) run " +
    "welbetor_report first, it does in one call what would take dozens of searches. Use " +
    "welbetor_search to find and read specific pages and assets, and to follow up on report " +
    "rows by id. To look for one named thing on every page (a tag, an attribute, a tracking " +
    "id, a phone number) the scraper report with a selector is the direct route; a fulltext " +
    "search finds the word, a selector finds the element. Every response is JSON: results, " +
    "and __meta__ with the total, paging and messages. Read __meta__.messages before the " +
    "results: an argument, field, sort, key or selector that was ignored, adjusted or " +
    "couldn't run is named there, as is any part of a query that wasn't read, and the call " +
    "still ran. A result with no rows is an answer, the thing wasn't found in the crawl. " +
    "Everything is a snapshot of the last crawl: when the user has changed their site " +
    "since, a new crawl (welbetor_crawler, action crawl) brings it up to date. A crawl " +
    "runs in the background; follow it with welbetor_crawls. The user's WelbeTor app " +
    "and this server share the crawl database and take turns writing it, and the app comes " +
    "first. While the app is open, every read works as usual (projects, crawl history, " +
    "reports, search, and a project's crawl options, which welbetor_crawler's update reads " +
    "when given nothing to change), but crawling, updating and deleting a project are " +
    "refused with a message saying the app is open. Don't retry or work around it. Tell the " +
    "user, and offer the two ways on: they run the crawl or make the change in the app, with " +
    "you saying which project and what to set, or they close the app and you run projects " +
    "and crawls from here. While a crawl from here is running, the app won't open until it " +
    "is paused or done; when the user wants the app back, pause it, and the app can continue it.";

  /// <summary>The server options: identity, instructions, capabilities and the tool handlers.</summary>
  public static McpServerOptions CreateOptions() =>
    new()
    {
      ServerInfo = new Implementation { Name = ServerName, Title = "WelbeTor", Version = Utils.Settings.ApplicationVersion },
      ServerInstructions = serverInstructions,
      Capabilities = new ServerCapabilities { Tools = new ToolsCapability() },
      Handlers = new McpServerHandlers { ListToolsHandler = ListToolsAsync, CallToolHandler = CallToolAsync },
    };

  /// <summary>The whole catalogue as protocol tools.</summary>
  internal static async Task<List<Tool>> ListAsync(CancellationToken cancellationToken)
  {
    // Each tool is awaited in turn, so the list follows array order; an exception or cancellation
    // in any GetProtocolTool escapes, and no partial list is returned.
    List<Tool> tools = [];
    foreach (ToolBase tool in all)
      tools.Add(await tool.GetProtocolTool(cancellationToken));

    return tools;
  }

  /// <summary>Run one tool by name with its arguments.</summary>
  internal static async Task<CallToolResult> CallAsync(string name, IEnumerable<KeyValuePair<string, System.Text.Json.JsonElement>>? arguments, CancellationToken cancellationToken)
  {
    // The match is exact, case-sensitive string equality on Name.
    ToolBase? tool = all.FirstOrDefault(candidate => candidate.Name == name);
    if (tool == null)
      return ToolBase.ErrorResult("No such tool (" + name + ")");

    try
    {
      // Building Arguments sits inside the try as well, so a failure while wrapping the arguments
      // is reported like a failure in the tool.
      return await tool.CallAsync(new Arguments(arguments), cancellationToken);
    }
    catch (OperationCanceledException)
    {
      // OperationCanceledException is also an Exception, so without this clause the catch below
      // would turn cancellation into an ordinary error result instead of ending the request.
      throw;
    }
    catch (Exception ex)
    {
      // Any other failure becomes a result that names the tool and carries the exception message,
      // so the client receives an answer rather than a failed request.
      return ToolBase.ErrorResult(name + " failed: " + ex.Message);
    }
  }

  private static async ValueTask<ListToolsResult> ListToolsAsync(RequestContext<ListToolsRequestParams> request, CancellationToken cancellationToken)
  {
    // The request parameters, including any paging cursor, are ignored, and the whole catalogue is
    // sent in one result.
    return new ListToolsResult { Tools = await ListAsync(cancellationToken) };
  }

  private static async ValueTask<CallToolResult> CallToolAsync(RequestContext<CallToolRequestParams> request, CancellationToken cancellationToken)
  {
    // When Params is missing, the name becomes empty and reaches the "No such tool" path unless a
    // tool's Name is empty; null arguments are passed through to Arguments as they are.
    return await CallAsync(request.Params?.Name ?? string.Empty, request.Params?.Arguments, cancellationToken);
  }
}
