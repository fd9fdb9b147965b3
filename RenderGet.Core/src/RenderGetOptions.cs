/*
 * Holds the settings for one fetch in an immutable record and classifies browser network error
 * messages. Every required member must be supplied when the record is created, while the three
 * proxy strings default to empty. Both proxy methods re-parse proxyUrl on each call, so an empty
 * or relative proxyUrl yields no server and no match. RenderNetworkError takes the first net::ERR_
 * token in a message and keeps it only if it is in the listed set or starts with a certificate or
 * SSL prefix.
 */
namespace RenderGet.Core;

public record RenderGetOptions
{
    public required Uri uri { get; init; }
    public required string outfile { get; init; }
    public required double timeoutRequest { get; init; }
    public required double timeoutPostJsRenderedReady { get; init; }
    public required bool minimized { get; init; }
    public required bool clearProfile { get; init; }
    public required string userAgent { get; init; }
    public required string authorization { get; init; }
    public required string xAuthToken { get; init; }
    public string proxyUrl { get; init; } = string.Empty;
    public string proxyUsername { get; init; } = string.Empty;
    public string proxyPassword { get; init; } = string.Empty;

    public string GetProxyServer()
    {
        if (!Uri.TryCreate(proxyUrl, UriKind.Absolute, out var uri)) return string.Empty;
        return uri.GetLeftPart(UriPartial.Authority);
    }

    public bool IsProxyChallenge(Uri challengeUri)
    {
        if (!Uri.TryCreate(proxyUrl, UriKind.Absolute, out var uri)) return false;
        return string.Equals(uri.Host, challengeUri.Host, StringComparison.OrdinalIgnoreCase)
            && uri.Port == challengeUri.Port;
    }
}

public static partial class RenderNetworkError
{
    // CDP navigation outcomes that mean a valid HTTP status was not observed (connection never established,
    // aborted, or DNS never resolved), plus certificate/TLS failures.
    private static readonly HashSet<string> Codes = new HashSet<string>
    {
        "net::ERR_ADDRESS_UNREACHABLE",
        "net::ERR_CONNECTION_ABORTED",
        "net::ERR_CONNECTION_CLOSED",
        "net::ERR_CONNECTION_FAILED",
        "net::ERR_CONNECTION_REFUSED",
        "net::ERR_CONNECTION_RESET",
        "net::ERR_CONNECTION_TIMED_OUT",
        "net::ERR_EMPTY_RESPONSE",
        "net::ERR_INTERNET_DISCONNECTED",
        "net::ERR_NAME_NOT_RESOLVED",
        "net::ERR_NAME_RESOLUTION_FAILED",
        "net::ERR_NETWORK_CHANGED",
        "net::ERR_SOCKET_NOT_CONNECTED",
        "net::ERR_TIMED_OUT"
    };

    /// <summary>
    /// These prefixes accept whole families of codes, for example net::ERR_CERT_DATE_INVALID,
    /// without listing each one.
    /// </summary>
    private static readonly string[] CodePrefixes = ["net::ERR_CERT_", "net::ERR_SSL_"];

    [global::System.Text.RegularExpressions.GeneratedRegex("net::ERR_[A-Z0-9_]+")]
    private static partial global::System.Text.RegularExpressions.Regex CodePattern();

    // Returns the ERR_* token if it indicates a non-HTTP network failure, otherwise null.
    public static string GetSignal(string message)
    {
        if (string.IsNullOrEmpty(message)) return null;
        // Only the first match counts: a message holding net::ERR_ABORTED before
        // net::ERR_TIMED_OUT returns null.
        var match = CodePattern().Match(message);
        if (!match.Success) return null;

        var code = match.Value;
        if (!Codes.Contains(code) && !CodePrefixes.Any(prefix => code.StartsWith(prefix, StringComparison.Ordinal)))
            return null;
        return code;
    }
}
