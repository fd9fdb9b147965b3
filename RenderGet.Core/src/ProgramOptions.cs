/*
 * Turns command-line arguments into a RenderGetOptions record, or into null when they cannot be
 * used. One shared root command, built from static option definitions, parses the arguments.
 * RenderGetOptionsFromCommandArgs then checks the url in a fixed order: it must be absolute and
 * use http or https, must not be a private-range IPv4 literal, and must not use a listed port.
 * After those checks it clamps the timeout and copies the other values across. Each failure writes
 * to standard error and returns null; parse errors print the usage text instead.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Net;
using System.Net.Sockets;

namespace RenderGet.Core;

public class ProgramOptions
{
    /// <summary>
    /// No option sets this wait, so every record built here carries this default.
    /// </summary>
    public const double defaultTimeoutPostJsRenderedReady = 0;
    public const double maxTimeoutPostJsRenderedReady = 60;

    public const double defaultTimeoutRequest = 30;
    public const double maxTimeoutRequest = 120;

    private static readonly Option<string> urlOption = new Option<string>("--url", "-u") { Required = true };
    private static readonly Option<string> outfileOption = new Option<string>("--outfile", "-o") { Required = true };
    /// <summary>
    /// The default of 0 means "not given"; the parser later swaps it for defaultTimeoutRequest.
    /// </summary>
    private static readonly Option<double> timeoutOption = new Option<double>("--timeout", "-t") { DefaultValueFactory = _ => 0 };
    private static readonly Option<string> userAgentOption = new Option<string>("--user-agent", "-a");
    private static readonly Option<string> authorizationOption = new Option<string>("--authorization", "-b");
    private static readonly Option<string> xAuthTokenOption = new Option<string>("--xauthtoken", "-x");
    private static readonly Option<bool> minimizedOption = new Option<bool>("--minimized", "-m") { DefaultValueFactory = _ => false };
    private static readonly Option<bool> clearOption = new Option<bool>("--clear", "-c") { DefaultValueFactory = _ => false };

    /// <summary>
    /// Static initializers run in textual order, so every option exists before it is added here,
    /// and the static constructor runs after this line.
    /// </summary>
    private static readonly RootCommand rootCommand = new RootCommand(ProgramAssembly.Name) { urlOption, outfileOption, timeoutOption, userAgentOption, authorizationOption, xAuthTokenOption, minimizedOption, clearOption };

    public string Url { get; private set; }
    public string Outfile { get; private set; }
    public double Timeout { get; private set; }
    public string UserAgent { get; private set; }
    public string Authorization { get; private set; }
    public string XAuthToken { get; private set; }
    public bool Minimized { get; private set; }
    public bool ClearProfile { get; private set; }
    public bool Help { get; private set; }

    static ProgramOptions()
    {
        // The root command starts with built-in help and version options. Removing them leaves
        // only the eight options declared above. First throws if either one is absent.
        rootCommand.Options.Remove(rootCommand.Options.OfType<System.CommandLine.Help.HelpOption>().First());
        rootCommand.Options.Remove(rootCommand.Options.OfType<System.CommandLine.VersionOption>().First());
    }

    /// <summary>
    /// Writes the fixed usage text to standard error when asStdError is set, as on parse errors,
    /// and otherwise to standard output. It flushes the chosen stream right away.
    /// </summary>
    private static void DisplayHelp(bool asStdError = false)
    {
        var output = String.Format("{0} {1}", ProgramAssembly.Name, ProgramAssembly.Version) + "\n" +
            "(c)2024-6 lordanor <lordanor.example>" + "\n" + "\n" +
            "Usage: renderget [options]" + "\n" + "\n" +
            "Options:" + "\n" +
            "  -u, --url           Url of webpage to GET (required)" + "\n" +
            "  -o, --outfile       Outfile, e.g. ./output.json (required)" + "\n" +
            "  -t, --timeout       Seconds of HTTP response-time, before aborting" + "\n" +
            "  -a, --user-agent    Override user-agent header value" + "\n" +
            "  -b, --authorization Set HTTP basic authorization header value" + "\n" +
            "  -x, --xauthtoken    Set X-Auth-Token header value" + "\n" +
            "  -m, --minimized     Run from a minimized window" + "\n" +
            "  -c, --clear         Clear cache, cookies, etc. before processing (slow)" + "\n";

        if (asStdError)
        { Console.Error.WriteLine(output); Console.Error.Flush(); }
        else
        { Console.WriteLine(output); Console.Out.Flush(); }
    }

    public static RenderGetOptions? RenderGetOptionsFromCommandArgs(string[] args)
    {
        // A missing --url or --outfile, or a value that cannot be converted, shows up as a parse
        // error here.
        var parseResult = rootCommand.Parse(args);
        if (parseResult.Errors.Any())
        { DisplayHelp(true); return null; }

        var urlArg = parseResult.GetValue(urlOption);
        var outfileArg = parseResult.GetValue(outfileOption);

        var allowedSchemes = new List<string>(capacity: 2) { Uri.UriSchemeHttp, Uri.UriSchemeHttps };

        // A relative url, or a scheme other than http or https, falls through to the generic
        // invalid-url message at the end.
        if (Uri.TryCreate(urlArg, UriKind.Absolute, out var url))
        {
            if (allowedSchemes.Contains(url.Scheme))
            {
                // Only IP literals are checked here; a host name is not resolved, so it always
                // passes this test.
                if (IsPrivateNetworkAddress(url))
                {
                    Console.Error.WriteLine("Url targets a private or reserved network range, operation aborted");
                    return null;
                }
                if (IsBlockedPort(url.Port))
                {
                    Console.Error.WriteLine($"Url port {url.Port} is not permitted for web crawling, operation aborted");
                    return null;
                }

                double timeoutArg = parseResult.GetValue(timeoutOption);
                // Example: -t 0 or -t -5 gives 30, -t 45 stays 45, and -t 200 is clamped to 120.
                timeoutArg = timeoutArg > 0 ? timeoutArg : defaultTimeoutRequest;
                timeoutArg = Math.Min(timeoutArg, maxTimeoutRequest);

                var outfile = outfileArg ?? String.Empty;

                // Missing optional headers become empty strings, so none of the record's required
                // strings is null on this path.
                var userAgent = parseResult.GetValue(userAgentOption) ?? String.Empty;
                var authorization = parseResult.GetValue(authorizationOption) ?? String.Empty;
                var xAuthToken = parseResult.GetValue(xAuthTokenOption) ?? String.Empty;

                var minimized = parseResult.GetValue(minimizedOption);
                var clear = parseResult.GetValue(clearOption);

                // The proxy fields keep their empty defaults.
                return new RenderGetOptions { uri = url, outfile = outfile, timeoutRequest = timeoutArg, timeoutPostJsRenderedReady = defaultTimeoutPostJsRenderedReady, minimized = minimized, clearProfile = clear, userAgent = userAgent, authorization = authorization, xAuthToken = xAuthToken };
            }
        }

        var msg = "Url is not valid, operation aborted";
        Console.Error.WriteLine(msg);
        return null;
    }

    private static bool IsPrivateNetworkAddress(Uri uri)
    {
        // Parse hostname as IP address.
        if (!IPAddress.TryParse(uri.Host, out var ip)) return false;
        // IPv6 literals return false here, so only the four IPv4 ranges below can refuse a url.
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;

        var bytes = ip.GetAddressBytes();
        return bytes[0] == 10                                                 // 10.0.0.0/8
            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)          // 172.16.0.0/12
            || (bytes[0] == 192 && bytes[1] == 168)                           // 192.168.0.0/16
            || (bytes[0] == 169 && bytes[1] == 254);                          // 169.254.0.0/16
    }

    private static readonly int[] blockedPorts = [21, 22, 23, 25, 53, 110, 143, 445, 465, 587, 993, 995, 3306, 3389, 5432, 5900, 6379, 27017];

    private static bool IsBlockedPort(int port)
    {
        // A port of zero or below is treated as allowed.
        if (port <= 0) return false;
        return Array.IndexOf(blockedPorts, port) >= 0;
    }
}
