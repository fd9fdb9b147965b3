/*
 * Shapes one fetch result for JSON output: request metadata, the HTTP response with its headers
 * and content, and browser performance timings. The main ResultJson constructor hands its
 * arguments out to the three part constructors. The serializer's parameterless constructors and
 * ResultJson(int) build an empty result, with response code 520 or the given code. Timing data
 * arrives as JSON text and becomes lists through source-generated serializer contexts; blank, null
 * or malformed text becomes an empty list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenderGet.Core;

public class ResultJson
{
    public ResultJson(Uri uri, Uri terminalUri, int code, List<KeyValuePair<string, string>> headers, double time, double timeout, string html, string resources, string navigations)
    {
        __meta__ = new ResultMeta(uri, terminalUri, time, timeout);
        response = new ResultResponse(code, headers, html);
        performance = new ResultPerformance(resources, navigations);
    }

    // paramaterless CTOR used for JSON serialization
    [JsonConstructor]
    public ResultJson()
    {
        var headers = new List<KeyValuePair<string, string>> { };
        __meta__ = new ResultMeta();
        // A deserialized result keeps code 520 when the JSON supplies no response.
        response = new ResultResponse(520, headers, string.Empty);
        performance = new ResultPerformance();
    }

    public ResultJson(int code)
    {
        // Builds a result that has only a status code: empty headers and content, null urls and
        // empty timing lists.
        var headers = new List<KeyValuePair<string, string>> { };
        __meta__ = new ResultMeta();
        response = new ResultResponse(code, headers, string.Empty);
        performance = new ResultPerformance();
    }

    public ResultMeta __meta__ { get; set; }
    public ResultResponse response { get; set; }
    public ResultPerformance performance { get; set; }
}

public class ResultMeta
{
    public Uri requestUrl { get; set; }
    public Uri requestTerminus { get; set; }
    public double requestTimeout { get; set; }
    public double generatedTime { get; set; }
    /// <summary>
    /// Starts empty, and neither constructor fills it.
    /// </summary>
    public List<Uri> requestRedirects { get; set; } = [];
    /// <summary>
    /// Property initializers run before either constructor body, so generator and generatedOn are
    /// set on both paths. generatedOn records, in UTC, when the object was built.
    /// </summary>
    public string generator { get; set; } = $"{ProgramAssembly.Name} {ProgramAssembly.Version}";
    public DateTimeOffset generatedOn { get; set; } = DateTimeOffset.UtcNow;

    public ResultMeta(Uri uri, Uri term, double time, double timeout)
    {
        requestUrl = uri;
        requestTerminus = term;
        generatedTime = time;
        requestTimeout = timeout;
    }

    // parameterless CTOR used for JSON serialization
    [JsonConstructor]
    public ResultMeta()
    {
        requestUrl = null;
        requestTerminus = null;
        generatedTime = 0;
        requestTimeout = 0;
    }
}

/// <summary>
/// HTTP response from server
/// </summary>
public class ResultResponse
{
    public int code { get; set; }
    public List<ResultResponseHeader> headers { get; set; }
    public string content { get; set; }

    public ResultResponse(int code, List<KeyValuePair<string, string>> headers, string content)
    {
        this.code = code;
        this.content = content;
        this.headers = [];
        // Copies each pair in order and keeps duplicate keys; a null list gives no headers.
        if (headers != null) { foreach (var kvp in headers) { this.headers.Add(new ResultResponseHeader(kvp.Key, kvp.Value)); } }
    }

    // parameterless CTOR used for JSON serialization
    [JsonConstructor]
    public ResultResponse()
    {
        code = 520;
        content = string.Empty;
        headers = [];
    }
}

/// <summary>
/// Rendering timing from client
/// </summary>
public class ResultPerformance
{
    public List<ResultResponseNavigation> navigations { get; set; }
    public List<ResultResponseResource> resources { get; set; }

    public ResultPerformance(string resources, string navigations)
    {
        // Both arguments are JSON array text. For example, null, "  " or the JSON literal null
        // each gives an empty list.
        this.resources = DeserializeOrEmpty(resources, ResultResponseResourceContext.Default.ListResultResponseResource);
        this.navigations = DeserializeOrEmpty(navigations, ResultResponseNavigationContext.Default.ListResultResponseNavigation);
    }

    // parameterless CTOR used for JSON serialization
    [JsonConstructor]
    public ResultPerformance()
    {
        const string emptyJsonString = "[]";
        // Deserializing "[]" through the same contexts yields two empty lists.
        this.resources = JsonSerializer.Deserialize(emptyJsonString, ResultResponseResourceContext.Default.ListResultResponseResource);
        this.navigations = JsonSerializer.Deserialize(emptyJsonString, ResultResponseNavigationContext.Default.ListResultResponseNavigation);
    }

    /// <summary>
    /// Only JsonException is caught; other exceptions still propagate to the caller.
    /// </summary>
    private static List<T> DeserializeOrEmpty<T>(string json, System.Text.Json.Serialization.Metadata.JsonTypeInfo<List<T>> typeInfo)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize(json, typeInfo) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}

public class ResultResponseHeader
{
    public string key { get; set; }
    public string value { get; set; }

    public ResultResponseHeader(string key, string value)
    {
        this.key = key;
        this.value = value;
    }
}

//https://developer.mozilla.org/en-US/docs/Web/API/PerformanceResourceTiming/toJSON
public class ResultResponseNavigation : ResultResponseResource
{
    // parameterless CTOR used for JSON serialization
    [JsonConstructor]
    public ResultResponseNavigation() { }

    /// <summary>
    /// Adds navigation-only timing fields to the inherited resource fields; each one is read from
    /// the browser entry as a double.
    /// </summary>
    public double domComplete { get; set; }
    public double domContentLoadedEventEnd { get; set; }
    public double domContentLoadedEventStart { get; set; }
    public double domInteractive { get; set; }
    public double loadEventEnd { get; set; }
    public double loadEventStart { get; set; }
}

[JsonSerializable(typeof(List<ResultResponseResource>))]
public partial class ResultResponseResourceContext : JsonSerializerContext;

[JsonSerializable(typeof(List<ResultResponseNavigation>))]
public partial class ResultResponseNavigationContext : JsonSerializerContext;
