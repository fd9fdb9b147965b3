/*
 * Sends JSON REST requests with a bearer token supplied by a caller delegate. Get and Post both go
 * through Send, which gets the token once and builds a fresh request for each attempt. Send passes
 * each request to SendOnce, parses a 2xx body, retries one 5xx answer after a second, and
 * otherwise throws the AuxiliaryException built by GetFailure. SendOnce maps network errors and
 * client timeouts to Unavailable failures, while the caller's own cancellation propagates
 * unchanged. GetText and GetNumber read scalar values out of parsed responses.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welbetor.Auxiliary;

/// <summary>
/// The shared http client and the bearer-token rpc layer of the google data fetchers.
/// </summary>
public class Http
{
    /// <summary>
    /// Used whenever the constructor gets no client. Its 60-second Timeout applies to every request
    /// and surfaces as the TaskCanceledException that SendOnce turns into a timeout failure.
    /// </summary>
    internal static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(60) };

    readonly HttpClient client;
    /// <summary>
    /// Called at the start of every Send and by Authorize. Any sign-in it performs happens inside
    /// that call.
    /// </summary>
    readonly Func<CancellationToken, Task<string>> getAccessToken;

    /// <summary>
    /// Takes ownership of the request and disposes it whatever happens, so a retry must build a new
    /// request. The body is read for every status, which lets error responses reach GetFailure.
    /// </summary>
    internal static async Task<(HttpStatusCode Status, string Body)> SendOnce(HttpClient client, HttpRequestMessage request, CancellationToken cancellationToken, string unreachable = "network error", string timedOut = "request timed out")
    {
        using (request)
        {
            try
            {
                // The response is disposed once its body has been read.
                using var response = await client.SendAsync(request, cancellationToken);
                var status = response.StatusCode;

                var text = await response.Content.ReadAsStringAsync(cancellationToken);

                return (status, text);
            }

            catch (HttpRequestException exception)
            {
                // Connection and DNS failures become Unavailable, carrying the caller's message.
                throw new AuxiliaryException(AuxiliaryFailure.Unavailable, unreachable, exception);
            }

            // HttpClient's timeout arrives as cancellation, unlike the caller's own cancellation token.
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A TaskCanceledException caused by the caller's token is not caught here and
                // propagates unchanged.
                throw new AuxiliaryException(AuxiliaryFailure.Unavailable, timedOut, exception);
            }
        }
    }

    /// <summary>The textual value of a scalar node, the empty string for a non-scalar one.</summary>
    internal static string GetText(JsonNode? node) => node is not JsonValue value
        ? string.Empty
        : value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : value.ToJsonString();

    /// <summary>The numeric value of a scalar node, tolerating a percentage rendered as text.</summary>
    internal static double GetNumber(JsonNode? node) =>
        double.TryParse(GetText(node).TrimEnd('%').Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    public Http(Func<CancellationToken, Task<string>> getAccessToken, HttpClient? client = null)
    {
        this.getAccessToken = getAccessToken;
        // Without an explicit client, every instance shares the one static client.
        this.client = client ?? SharedClient;
    }

    /// <summary>Triggers the account's interactive sign-in flow, without any request in hand.</summary>
    public async Task Authorize(CancellationToken cancellationToken) => await getAccessToken(cancellationToken);

    /// <summary>A rest get as json.</summary>
    public Task<JsonNode?> Get(string url, CancellationToken cancellationToken) =>
        Send(HttpMethod.Get, url, null, cancellationToken);

    /// <summary>A rest post as json.</summary>
    public Task<JsonNode?> Post(string url, JsonObject body, CancellationToken cancellationToken) =>
        Send(HttpMethod.Post, url, body, cancellationToken);

    /// <summary>
    /// Sends a bearer-token request as json, retrying a 5xx answer once after a second.
    /// Timeouts are not retried.
    /// </summary>
    async Task<JsonNode?> Send(HttpMethod method, string url, JsonObject? body, CancellationToken cancellationToken)
    {
        // The token is fetched once, before the loop, so a retry reuses it.
        var accessToken = await getAccessToken(cancellationToken);
        // The body is serialized to a string once. Each attempt wraps it in a new StringContent
        // because content is disposed along with its request.
        var bodyJson = body?.ToJsonString();

        // The loop ends only by returning or throwing, after at most two attempts.
        for (var attempt = 1; ; attempt++)
        {
            using var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            if (bodyJson is not null)
                request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            var (statusCode, responseText) = await SendOnce(client, request, cancellationToken);

            // Any status from 200 to 299 counts as success.
            if (statusCode is >= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices)
                return ParseJson(responseText);

            // Example: 503 on attempt 1 waits a second and retries, and a second 503 throws via
            // GetFailure. A 4xx answer is never retried. The delay stops early if the caller
            // cancels.
            if (statusCode >= HttpStatusCode.InternalServerError && attempt == 1)
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            else
                throw GetFailure(statusCode, responseText);
        }
    }

    static JsonNode? ParseJson(string responseText)
    {
        try
        {
            // A body that is the literal null becomes an empty object. An empty or malformed body
            // throws JsonException and becomes the Unavailable failure below.
            return JsonNode.Parse(responseText) ?? new JsonObject();
        }

        catch (JsonException exception)
        {
            throw new AuxiliaryException(AuxiliaryFailure.Unavailable, "unreadable response", exception);
        }
    }

    /// <summary>Classifies a responded-with-an-error google request: rate limiting, access, availability.</summary>
    public static AuxiliaryException GetFailure(HttpStatusCode statusCode, string responseText)
    {
        // All three stay empty unless the body has the expected error shape.
        var message = string.Empty;
        var status = string.Empty;
        var reason = string.Empty;

        try
        {
            // Expected shape: {"error": {"message", "status", "errors": [{"reason"}]}}.
            var err = JsonNode.Parse(responseText)?["error"];

            if (err is JsonObject)
            {
                message = err["message"]?.GetValue<string>() ?? string.Empty;
                status = err["status"]?.GetValue<string>() ?? string.Empty;
                // An empty errors array throws ArgumentOutOfRangeException, and a non-string value
                // throws InvalidOperationException. The catch below absorbs both, keeping whatever
                // was already read.
                reason = err["errors"]?[0]?["reason"]?.GetValue<string>() ?? string.Empty;
            }
        }

        catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentOutOfRangeException)
        {
            // Not json, or an unexpected shape.
        }

        // With no message from the body, the status code stands in, for example "http 502".
        if (message == string.Empty)
            message = $"http {(int)statusCode}";

        // Only consulted for 403: a 403 that reports quota or rate limiting is treated as a quota
        // failure rather than an access one.
        var rateLimited = status == "RESOURCE_EXHAUSTED" ||
                          reason.Contains("quota", StringComparison.OrdinalIgnoreCase) ||
                          reason.Contains("rateLimit", StringComparison.OrdinalIgnoreCase) ||
                          reason.Contains("dailyLimit", StringComparison.OrdinalIgnoreCase);

        // Arms match in order, so the rate-limited 403 arm must stay above the plain Forbidden
        // one. A 404 is classed as Forbidden, and anything unlisted, 5xx included, as Unavailable.
        var type = statusCode switch
        {
            HttpStatusCode.TooManyRequests                    => AuxiliaryFailure.Quota,
            HttpStatusCode.Forbidden when rateLimited         => AuxiliaryFailure.Quota,
            HttpStatusCode.Unauthorized                       => AuxiliaryFailure.Unauthorized,
            HttpStatusCode.Forbidden or HttpStatusCode.NotFound => AuxiliaryFailure.Forbidden,
            _                                                 => AuxiliaryFailure.Unavailable
        };

        // Searches the whole raw body, not just the parsed message. "daily" and "per day" match in
        // any case, "PerDay" only exactly.
        var daily = responseText.Contains("daily", StringComparison.OrdinalIgnoreCase) ||
                    responseText.Contains("per day", StringComparison.OrdinalIgnoreCase) ||
                    responseText.Contains("PerDay", StringComparison.Ordinal);

        // Daily is set only for quota failures, whatever the body says.
        return new AuxiliaryException(type, message) { Daily = type == AuxiliaryFailure.Quota && daily };
    }
}
