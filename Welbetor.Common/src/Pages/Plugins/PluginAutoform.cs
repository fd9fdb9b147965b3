using System.Globalization;
using System.Text.Json.Nodes;
using Welbetor.Models;
using Welbetor.ViewModels;

namespace Welbetor.Pages.Plugins;

/// <summary>
/// A built-in report page's form as the user left it, kept in the report's plugin data (the
/// <c>Plugins</c> row of its core path, the same store the report API reads and writes). The form
/// fields are kept per project, under "autoform", and only for the plugin version that saved them;
/// lists such as a spell check's ignored words are kept at the root, for every project.
/// </summary>
public class PluginAutoform
{
    private const string FormsKey = "autoform";
    private const string VersionKey = "version";

    private readonly ApiPluginSource source;
    private readonly JsonObject data;
    private readonly JsonObject form;

    private PluginAutoform(ApiPluginSource source, JsonObject data, JsonObject form)
    {
        this.source = source;
        this.data = data;
        this.form = form;
    }

    /// <summary>
    /// The saved form of <paramref name="projectId"/> on the report at <paramref name="url"/>
    /// (e.g. "/reports/scraper/"), or <paramref name="defaults"/> when none was saved or it was
    /// saved by another version of the plugin.
    /// </summary>
    public static async Task<PluginAutoform> LoadAsync(uint projectId, string url, JsonObject defaults, string version)
    {
        var source = new ApiPluginSource("about:srcdoc", url);
        Plugin? plugin = await new Models.Plugins().GetBySrc(source);

        JsonObject data = [];
        if (!string.IsNullOrEmpty(plugin?.Data))
        {
            try
            {
                data = JsonNode.Parse(plugin.Data) as JsonObject ?? [];
            }
            catch (System.Text.Json.JsonException)
            {
                // Unreadable data is started over rather than failing the page.
            }
        }

        if (data[FormsKey] is not JsonObject forms)
        {
            forms = [];
            data[FormsKey] = forms;
        }

        string key = projectId.ToString(CultureInfo.InvariantCulture);
        if (forms[key] is not JsonObject form || form[VersionKey]?.GetValue<string>() != version)
        {
            form = (JsonObject)defaults.DeepClone();
            form[VersionKey] = version;
            forms[key] = form;
        }

        return new PluginAutoform(source, data, form);
    }

    public string GetString(string key, string fallback) =>
        form[key] is JsonValue value && value.TryGetValue(out string? text) ? text : fallback;

    public bool GetBool(string key, bool fallback) =>
        form[key] is JsonValue value && value.TryGetValue(out bool flag) ? flag : fallback;

    public void Set(string key, string value) => form[key] = value;

    public void Set(string key, bool value) => form[key] = value;

    /// <summary>A "|"-joined field as its parts; empty parts are left out.</summary>
    public List<string> GetPiped(string key) =>
        [.. GetString(key, string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries)];

    public void SetPiped(string key, IEnumerable<string> values) => form[key] = string.Join("|", values);

    /// <summary>A copy of the array field, or an empty array.</summary>
    public JsonArray GetJsonArray(string key) => form[key] is JsonArray array ? (JsonArray)array.DeepClone() : [];

    public void SetJsonArray(string key, JsonArray values) => form[key] = values.DeepClone();

    /// <summary>A list kept at the root of the plugin's data, shared by every project.</summary>
    public List<string> GetRootStringList(string key) =>
        data[key] is JsonArray array ? [.. array.OfType<JsonValue>().Select(item => item.GetValue<string>())] : [];

    public void SetRootStringList(string key, List<string> values) =>
        data[key] = new JsonArray([.. values.Select(value => (JsonNode)JsonValue.Create(value))]);

    /// <summary>
    /// Stores the form with <paramref name="registration"/> (the report's url and title) as the
    /// plugin data's meta.
    /// </summary>
    public async Task SaveAsync(JsonObject registration)
    {
        data["meta"] = registration.DeepClone();
        await new Models.Plugins().CreateOrIgnoreOrUpdate(source, data.ToJsonString());
    }
}
