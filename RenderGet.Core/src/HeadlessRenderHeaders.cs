/*
 * Moves one render request's user agent, credentials and proxy settings between processes as a
 * single JSON line. FromOptions copies a RenderGetOptions with nulls turned into empty strings,
 * ToLine serialises it through the source-generated context, and ReadStdin reads one stdin line
 * that Parse turns back into an instance. Missing input, malformed JSON or a read error all yield
 * an instance with empty fields, so callers need no null checks.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenderGet.Core;

// Out-of-band options for a headless render request, exchanged as one JSON line on stdin.
public sealed class HeadlessRenderHeaders
{
    public string userAgent { get; set; } = string.Empty;
    public string authorization { get; set; } = string.Empty;
    public string xAuthToken { get; set; } = string.Empty;
    public string proxyUrl { get; set; } = string.Empty;
    public string proxyUsername { get; set; } = string.Empty;
    public string proxyPassword { get; set; } = string.Empty;

    public static HeadlessRenderHeaders FromOptions(RenderGetOptions rgo) => new()
    {
        userAgent = rgo.userAgent ?? string.Empty,
        authorization = rgo.authorization ?? string.Empty,
        xAuthToken = rgo.xAuthToken ?? string.Empty,
        proxyUrl = rgo.proxyUrl ?? string.Empty,
        proxyUsername = rgo.proxyUsername ?? string.Empty,
        proxyPassword = rgo.proxyPassword ?? string.Empty,
    };

    public string ToLine() => JsonSerializer.Serialize(this, HeadlessRenderHeadersContext.Default.HeadlessRenderHeaders);

    public static HeadlessRenderHeaders Parse(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return new HeadlessRenderHeaders();
        }

        try
        {
            // Deserialize returns null for the literal JSON "null", which falls back to an empty
            // instance.
            return JsonSerializer.Deserialize(line, HeadlessRenderHeadersContext.Default.HeadlessRenderHeaders) ?? new HeadlessRenderHeaders();
        }
        catch (JsonException)
        {
            return new HeadlessRenderHeaders();
        }
    }

    public static HeadlessRenderHeaders ReadStdin()
    {
        // Skipping an interactive console keeps ReadLine from blocking when nothing is piped in.
        if (!Console.IsInputRedirected)
        {
            return new HeadlessRenderHeaders();
        }

        try
        {
            // Only the first line is read; anything after it stays on stdin.
            return Parse(Console.In.ReadLine());
        }
        catch (IOException)
        {
            return new HeadlessRenderHeaders();
        }
    }
}

[JsonSerializable(typeof(HeadlessRenderHeaders))]
public partial class HeadlessRenderHeadersContext : JsonSerializerContext;
