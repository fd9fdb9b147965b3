using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Welbetor.Cli;

public static class CliCommand
{
    public static string Api(string method, params (string Key, string Value)[] args)
    {
        var commandBuilder = new StringBuilder(CliPlatformPath());
        commandBuilder.Append(" api -m ");
        commandBuilder.Append(method);

        foreach (var arg in args)
        {
            var key = arg.Key;
            var value = arg.Value;

            // Empty values drop the argument entirely, and the value "true" emits only the key, as
            // a bare flag.
            if (!string.IsNullOrEmpty(value))
            {
                commandBuilder.Append(' ').Append(key);

                if (value != "true")
                {
                    commandBuilder.Append(' ').Append(Quote(value));
                }
            }
        }

        return commandBuilder.ToString();
    }

    private static string Quote(string value)
    {
        // Values without whitespace, quotes, backticks, pipes or other shell metacharacters are passed through unquoted.
        if (!value.Any(static c => char.IsWhiteSpace(c) || c is '"' or '\'' or '`' or '|' or '&' or ';' or '$' or '<' or '>'))
        {
            return value;
        }

        if (OperatingSystem.IsWindows())
        {
            // On Windows the value is wrapped in double quotes, with backticks doubled and double
            // quotes and dollar signs backtick-escaped, PowerShell style.
            return "\"" + value.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$") + "\"";
        }

        // On other systems the value is single-quoted, and each embedded single quote becomes '\''
        // (close, escaped quote, reopen).
        return "'" + value.Replace("'", "'\\''") + "'";
    }

    private const string LinuxInstallFolder = "/usr/share/WelbeTor";

    /// <summary>
    /// Path to the CLI entry point, for embedding in the MCP client configuration. On Windows the bare name is used
    /// when the install folder is on the system or user PATH, otherwise the full path to welbetor.exe in that folder.
    /// </summary>
    public static string McpCommandPath()
    {
        if (OperatingSystem.IsWindows())
        {
            var installFolder = AppContext.BaseDirectory;
            return IsOnPath(installFolder, Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User))
                ? "welbetor"
                : Path.Combine(installFolder, "welbetor.exe");
        }

        var processPath = Environment.ProcessPath ?? string.Empty;
        // Binaries under the Linux install folder are invoked by bare name.
        if (OperatingSystem.IsLinux() && processPath != string.Empty && processPath.StartsWith(LinuxInstallFolder + "/", StringComparison.Ordinal))
        {
            return "welbetor";
        }

        // a usable macOS CLI is installed at /usr/local/bin
        if (OperatingSystem.IsMacOS() && MacCli.IsUsable)
        {
            return "/usr/local/bin/welbetor";
        }

        // Otherwise the running binary's path is used, or the bare name when it is unknown.
        return processPath != string.Empty ? processPath : "welbetor";
    }

    /// <summary>
    /// True when folder appears as an entry on any of the given PATH-list values — Windows' User and
    /// System PATH flavors arrive as separate strings and vary in their trailing separator, hence the normalized compare.
    /// </summary>
    public static bool IsOnPath(string folder, params string[] pathLists)
    {
        var normalizedFolder = Path.TrimEndingDirectorySeparator(folder);
        foreach (var pathList in pathLists)
        {
            // Entries may be quoted or contain environment variables, so both are resolved before
            // comparing.
            foreach (var entry in (pathList ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (string.Equals(Path.TrimEndingDirectorySeparator(Environment.ExpandEnvironmentVariables(entry.Trim('"'))), normalizedFolder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// MCP client configuration for the welbetor server as a JSON block, with the path JSON-escaped so Windows
    /// backslashes survive. Unsafe-relaxed escaping keeps international characters in install paths readable.
    /// </summary>
    public static string McpConfiguration()
    {
        return McpConfiguration(McpCommandPath());
    }

    /// <summary>
    /// The JSON configuration block embedding the given command path.
    /// </summary>
    internal static string McpConfiguration(string commandPath)
    {
        var encodedPath = JsonEncodedText.Encode(commandPath, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();
        return "{\r\n  \"mcpServers\": {\r\n    \"welbetor\": {\r\n      \"command\": \"" + encodedPath + "\",\r\n      \"args\": [\"mcp\"]\r\n    }\r\n  }\r\n}";
    }

    /// <summary>
    /// MCP client configuration as a TOML table. Single quotes around the path are TOML literal strings and keep
    /// backslash paths unescaped; a path containing a single quote uses an escaped basic string instead.
    /// </summary>
    public static string McpConfigurationToml()
    {
        return McpConfigurationToml(McpCommandPath());
    }

    /// <summary>
    /// The TOML table for the given command path.
    /// </summary>
    internal static string McpConfigurationToml(string commandPath)
    {
        // TOML literal strings cannot contain a single quote, so such paths fall back to a basic
        // string with backslashes and double quotes escaped.
        var literalPath = commandPath.Contains('\'') ? "\"" + commandPath.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : "'" + commandPath + "'";
        return "[mcp_servers.welbetor]\r\ncommand = " + literalPath + "\r\nargs = [\"mcp\"]";
    }

    public static string CliPlatformPath()
    {
        // If in MacCatalyst mode, return the install folder
        if (OperatingSystem.IsMacCatalyst())
        {
            return Welbetor.Utils.Settings.ApplicationLocalApplicationData + "/WelbeTor.App";
        }

        if (OperatingSystem.IsWindows())
        {
            return "welbetor";
        }

        if (OperatingSystem.IsLinux())
        {
            return "welbetor";
        }

        if (OperatingSystem.IsMacOS())
        {
            // the bare name when the CLI is usable, otherwise the running binary
            return MacCli.IsUsable ? "welbetor" : Environment.ProcessPath ?? "/Applications/WelbeTor.app/Contents/MacOS/WelbeTor";
        }

        return string.Empty;
    }
}
