using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// <c>welbetor mcp</c> as an MCP host starts it: the built program on a fresh HOME, spoken to over
/// its stdin and stdout by the package's own stdio client.
/// </summary>
public class McpProgramTests
{
    /// <summary>What the client's transport logs, kept to see whether it met a line it couldn't read.</summary>
    private sealed class LogRecorder : ILoggerFactory, ILogger
    {
        public List<string> Events { get; } = [];

        public ILogger CreateLogger(string categoryName) => this;
        public void AddProvider(ILoggerProvider provider) { }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (Events)
            {
                Events.Add(eventId.Name + ": " + formatter(state, exception));
            }
        }
        public void Dispose() { }
    }

    [Fact]
    public async Task WelbetorMcpServesEveryToolOverStdio()
    {
        using TestSite site = McpServerTests.Site();
        // The program checks its network at RemoteServicesUrl (the stand-in, named in the
        // environment the child inherits) when it starts serving.
        await RemoteStandIn.Serve(new JsonObject());
        string home = Directory.CreateTempSubdirectory("welbetor-home-").FullName;
        LogRecorder log = new();
        List<string> errors = [];
        StdioClientTransport transport = new(new StdioClientTransportOptions
        {
            Name = "welbetor",
            Command = ProgramTests.Binary,
            Arguments = ["mcp"],
            EnvironmentVariables = new Dictionary<string, string?> { ["HOME"] = home, ["XDG_DATA_HOME"] = null },
            StandardErrorLines = line => { lock (errors) errors.Add(line); },
        }, log);

        await using (McpClient client = await McpClient.CreateAsync(transport, loggerFactory: log))
        {
            Assert.Equal("welbetor", client.ServerInfo.Name);
            await McpServerTests.ExchangeEveryTool(client, site, home);
        }

        // Nothing but the protocol came out on stdout: every line the client read was a message.
        lock (log.Events)
        {
            Assert.Empty(log.Events.Where(e => e.StartsWith("LogTransportMessageParse", StringComparison.Ordinal)));
        }
    }
}
