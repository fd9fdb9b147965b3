using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.JSInterop;
using Welbetor.Pages;
using Welbetor.ViewModels;

namespace Welbetor.Utils;

/// <summary>
/// One remote plugin shown in a report page's frame: the address the frame loads, and the calls its
/// script may make. The page hands the session to its script (welbetor.reportResizer.attachSession),
/// which passes on only messages from the plugin's own origin. Each call is ReportApi's bridge with
/// the session's project and the plugin's own address filled in, so a plugin reads the project of
/// its report and keeps only its own data; a sheet it exports goes to the page, which asks the user
/// before saving.
/// </summary>
public sealed class PluginSession
{
    private readonly uint projectId;
    private readonly Func<ExportedReport, Task<bool>> onExport;

    private PluginSession(uint projectId, Uri pluginUri, Func<ExportedReport, Task<bool>> onExport)
    {
        this.projectId = projectId;
        this.onExport = onExport;
        PluginUri = pluginUri;
    }

    /// <summary>The plugin's page, without query or fragment: the page adds its own query.</summary>
    public Uri PluginUri { get; }

    /// <summary>
    /// False when the address can't be loaded as a plugin: not an absolute http or https address, or
    /// one on the app's own origin (baseUri), whose frame would reach the app's script directly.
    /// </summary>
    public static bool TryCreate(uint projectId, string address, Uri baseUri,
        Func<ExportedReport, Task<bool>> onExport, [NotNullWhen(true)] out PluginSession? session)
    {
        session = null;
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.Equals(uri.GetLeftPart(UriPartial.Authority), baseUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        session = new PluginSession(projectId, new Uri(uri.GetLeftPart(UriPartial.Path)), onExport);
        return true;
    }

    [JSInvokable]
    public Task<JsonObject> GetVersion() => ReportApi.GetVersion();

    [JSInvokable]
    public Task<JsonObject> GetProjects(string[] fields) => ReportApi.GetProjects([(int)projectId], fields);

    [JSInvokable]
    public Task<JsonObject> GetResources(string query, string type, bool external, bool norobots, string[] fields,
        string compoundSort, uint offset, uint perPage) =>
        ReportApi.GetResources(projectId, query, type, external, norobots, fields, compoundSort, offset, perPage);

    [JSInvokable]
    public Task<JsonObject> GetCrawls(string complete, string[] fields) => ReportApi.GetCrawls(projectId, complete, fields);

    [JSInvokable]
    public Task<JsonObject> GetPluginData() => ReportApi.GetPluginData(PluginUri.AbsoluteUri);

    [JSInvokable]
    public Task<JsonObject> SetPluginData(JsonObject data) => ReportApi.SetPluginData(PluginUri.AbsoluteUri, data);

    [JSInvokable]
    public Task OpenInBrowser(int resourceId) => ReportApi.OpenInBrowser(resourceId);

    [JSInvokable]
    public Task<JsonObject> ExportText(JsonObject data) => ReportApi.ExportText(data);

    [JSInvokable]
    public Task<JsonObject> ExportDataUri(JsonObject data) => ReportApi.ExportDataUri(data);

    /// <summary>
    /// The sheet goes to the page's export form; the answer says whether the user saved it.
    /// </summary>
    [JSInvokable]
    public async Task<JsonObject> ExportSheet(JsonObject data)
    {
        ExportedReport report = JsonSerializer.Deserialize<ExportedReport>(data)
            ?? throw new Exception("Unable to deserialize sheet data");
        bool saved = await onExport(report);
        return await new ViewModels.Api().GetExportSuccess(new ApiPluginSource(PluginUri.AbsoluteUri), "ExportSheet", saved);
    }
}
