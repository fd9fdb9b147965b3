using System.Text.Json.Nodes;

namespace Welbetor.Utils;

/// <summary>
/// The choices an export dialog was last sent with: the target ("csv", "xlsx", "text", "html")
/// and the fields ticked.
/// </summary>
public class ExportSession
{
    public string Target { get; set; } = "csv";
    public List<string> Fields { get; set; } = [];
}

/// <summary>
/// Remembers each export dialog's last choices, a project and a table (or the search) a key,
/// in the options store, so the next export starts from them.
/// </summary>
public static class ExportSessions
{
    private const string KeyPrefix = "ExportSession:";

    /// <summary>The key of a project's report table, "ExportSession:7:scraper".</summary>
    public static string TableKey(uint projectId, string table) => $"{KeyPrefix}{projectId}:{table}";

    /// <summary>The key of a project's search results.</summary>
    public static string SearchKey(uint projectId) => TableKey(projectId, "search");

    /// <summary>The choices last saved under the key; null when none were, or they can't be read.</summary>
    public static async Task<ExportSession?> Load(string key)
    {
        Models.Option option = await new Models.Options().GetOrCreate(key);
        if (string.IsNullOrEmpty(option.Value))
        {
            return null;
        }

        try
        {
            if (JsonNode.Parse(option.Value) is not JsonObject stored)
            {
                return null;
            }
            return new ExportSession
            {
                Target = stored["target"]?.GetValue<string>() ?? "csv",
                Fields = stored["fields"]?.AsArray().Select(field => field?.GetValue<string>() ?? string.Empty).Where(field => field.Length > 0).ToList() ?? []
            };
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    public static async Task Save(string key, ExportSession session)
    {
        JsonArray fields = [];
        foreach (string field in session.Fields)
        {
            fields.Add(field);
        }

        Models.Option option = await new Models.Options().GetOrCreate(key);
        await option.UpdateValue(new JsonObject { ["target"] = session.Target, ["fields"] = fields }.ToJsonString());
    }
}
