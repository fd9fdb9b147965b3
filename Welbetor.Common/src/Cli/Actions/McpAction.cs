using Welbetor.Mcp;
using Welbetor.ViewModels;
using ModelContextProtocol.Server;
using System.Diagnostics.CodeAnalysis;

namespace Welbetor.Cli.Actions;

/// <summary>
/// Runs the Model Context Protocol server over stdio until the client disconnects.
/// </summary>
[SuppressMessage("CodeQuality", "IDE0051", Justification = "Invoked reflectively by Welbetor.Cli.Program.LaunchAction")]
internal static class McpAction
{
    public static async Task<int> RunAsync(McpVerb verb)
    {
        var transport = new ModelContextProtocol.Server.StdioServerTransport("welbetor");

        // Console writes go to stderr so stdout carries only the protocol.
        System.Console.SetOut(System.Console.Error);

        // Turned off for the lifetime of the server process before any tool calls run.
        Welbetor.ViewModels.Search.CountMemoEnabled = false;

        McpServer server = McpServer.Create(transport, Tools.CreateOptions());
        try
        {
            // Returns once the client disconnects; any crawl still running is then stopped before
            // exit code 0.
            await server.RunAsync();
            await CrawlSession.StopAsync();
            return 0;
        }
        finally
        {
            // Disposed even if serving or stopping the crawl throws.
            await server.DisposeAsync();
        }
    }
}
