/*
 * Static methods that page script calls through JS interop. They open URLs, save exported text,
 * images and sheets through a file-save dialog, query resources, crawls and projects, and read or
 * write per-plugin data. Each call builds a fresh ViewModels.Api and returns its JsonObject.
 * Methods that need a platform service fetch it from ServiceHelper.Default and throw when it is
 * absent. Plugin URLs pass through one of two paths. Core plugin paths are kept verbatim and
 * mapped to an about:srcdoc source. Any other URL is first reduced to its scheme, lowercased
 * authority and path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Welbetor.Models;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Welbetor.Pages;

[Route("/reports/core/{ReportSlug}/")]
[InteractiveServerRenderMode]
public class ReportApi : ComponentBase
{
    [CascadingParameter]
    private MainLayout mainLayout { get; set; }

    [Parameter]
    public string ReportSlug { get; set; }

    [Inject]
    private NavigationManager navigationManager { get; set; }

    [JSInvokable]
    public static async Task OpenInBrowser(int resourceId)
    {
        IOpenInBrowser oib = ServiceHelper.Default?.GetService<IOpenInBrowser>();
        if (oib is null)
        {
            throw new Exception("Browser opener, missing service");
        }

        if (SanctionedUrlMap.TryGetValue(resourceId, out string? url))
        {
            await oib.Open(new Uri(url));
            return;
        }

        Resources resources = new();
        Models.Resource? resource = await resources.GetById((uint)resourceId);

        if (resource != null)
        {
            await oib.Open(resource.Url);
        }
    }

    [JSInvokable]
    public static async Task<JsonObject> GetVersion()
    {
        ApiPluginSource pluginApi = new(ApiPluginSource.defaultApiSrc);
        ViewModels.Api api = new();
        return await api.GetVersionSuccess(pluginApi, Settings.ApplicationVersion);
    }

    /// <summary>
    /// Leading byte patterns that ExportDataUri compares decoded image bytes against. The lengths
    /// are 2, 8 and 4, matching the spans taken there.
    /// </summary>
    private static readonly byte[] JpegSignature = [0xFF, 0xD8];
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly byte[] WebpSignature = [0x52, 0x49, 0x46, 0x46];
    /// <summary>
    /// Fixed negative ids that OpenInBrowser checks before any resource lookup.
    /// </summary>
    private static readonly Dictionary<int, string> SanctionedUrlMap = new()
   {
      { -100, "https://app.example/" },
      { -120, "https://app.example/plugins/spell-check-intl/" }
   };


    /// <summary>
    /// Splits a data URI into named groups. For "data:image/png;base64,AAAA", mediaType is
    /// "image/png", parameters is ";base64" and data is "AAAA". The separator group matches only
    /// the first comma. The data group is always base64-decoded later, whatever the parameters say.
    /// </summary>
    private static Regex dataUriPattern = new Regex(@"^data:(?<mediaType>[^;,]*)?(?<parameters>(?:;[^;,]+)*)?(?<base64>,|,)(?<data>.*)$", RegexOptions.Compiled);

    [JSInvokable]
    public static async Task<JsonObject> ExportText(JsonObject data)
    {
        IFileSaveDialogue fsd = ServiceHelper.Default?.GetService<IFileSaveDialogue>();
        if (fsd is null)
        {
            throw new Exception("File save dialogue, missing service");
        }

        // A JSON null deserializes to null and is turned into an exception rather than an empty
        // export.
        ExportedText? exportedText = JsonSerializer.Deserialize<ExportedText>(data);

        if (exportedText == null)
        {
            throw new Exception("Unable to deserialize sheet data");
        }

        // The timestamp has one-second resolution, so two exports in the same second get the same
        // name. Opening the writer with append set to false then replaces the earlier file.
        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        string tempFileName = $"welbetor.{timestamp}.txt";
        string tempFilePath = Path.Combine(Path.GetTempPath(), tempFileName);

        // UTF8Encoding(false) writes no byte-order mark. The using block closes the file before
        // Save reads it.
        using (var writer = new StreamWriter(tempFilePath, false, new UTF8Encoding(false)))
        {
            await writer.WriteAsync(exportedText.text);
        }

        await fsd.Save(tempFilePath);

        ApiPluginSource pluginApi = new(ApiPluginSource.defaultApiSrc);
        ViewModels.Api api = new();
        return await api.GetExportSuccess(pluginApi, "ExportText", true);
    }

    [JSInvokable]
    public static async Task<JsonObject> ExportDataUri(JsonObject data)
    {
        IFileSaveDialogue fsd = ServiceHelper.Default?.GetService<IFileSaveDialogue>();
        if (fsd is null)
        {
            throw new Exception("File save dialogue, missing service");
        }

        ExportedDataUri? exportedDataUri = JsonSerializer.Deserialize<ExportedDataUri>(data);

        if (exportedDataUri == null)
        {
            throw new Exception("Unable to deserialize image data");
        }

        // Stays false when the pattern fails, the media type is not allowed or the signature does
        // not match. In those cases a failure result is returned instead of an exception.
        bool success = false;
        Match match = dataUriPattern.Match(exportedDataUri.datauri);

        if (match.Success)
        {
            string mediaType = match.Groups["mediaType"].Value;

            if (mediaType == "image/png" || mediaType == "image/jpeg" || mediaType == "image/webp")
            {
                ReadOnlySpan<char> mimeType = mediaType.AsSpan();

                // Takes the text after the last slash. "image/jpeg" gives "jpeg", which is
                // shortened to "jpg", and "image/webp" gives "webp".
                int slash = mimeType.LastIndexOf('/');
                ReadOnlySpan<char> subtype = slash < 0
                   ? mimeType
                   : mimeType[(slash + 1)..];

                string fileExt = subtype.Equals("jpeg", StringComparison.Ordinal) ? "jpg" : subtype.ToString();

                string base64Data = match.Groups["data"].Value;
                // Throws FormatException when the data part is not valid base64.
                byte[] imageData = Convert.FromBase64String(base64Data);

                // At least 8 bytes are needed even for the 2-byte check. Any of the three
                // signatures is accepted whatever type was declared, so PNG bytes declared as
                // image/jpeg are still saved with a .jpg extension.
                if (imageData.Length >= 8 &&
                  (imageData.AsSpan(0, 2).SequenceEqual(JpegSignature) ||
                   imageData.AsSpan(0, 8).SequenceEqual(PngSignature) ||
                   imageData.AsSpan(0, 4).SequenceEqual(WebpSignature)))
                {

                    string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    string tempFileName = $"welbetor.{timestamp}.{fileExt}";
                    string tempFilePath = Path.Combine(Path.GetTempPath(), tempFileName);

                    await File.WriteAllBytesAsync(tempFilePath, imageData);
                    // Only this path can set success, and it takes the dialog's own result.
                    success = await fsd.Save(tempFilePath);
                }
            }
        }

        ApiPluginSource pluginApi = new(ApiPluginSource.defaultApiSrc);
        ViewModels.Api api = new();
        return await api.GetExportSuccess(pluginApi, "ExportDataUri", success);
    }

    [JSInvokable]
    public static async Task<JsonObject> ExportSheet(JsonObject data)
    {
        IFileSaveDialogue fsd = ServiceHelper.Default?.GetService<IFileSaveDialogue>();
        if (fsd is null)
        {
            throw new Exception("File save dialogue, missing service");
        }

        ExportedReport? exportedReport = JsonSerializer.Deserialize<ExportedReport>(data);

        if (exportedReport == null)
        {
            throw new Exception("Unable to deserialize sheet data");
        }

        Export e = new();
        // GenerateFromJson returns the path of the file it wrote, and that path goes straight to
        // the save dialog.
        string fn = e.GenerateFromJson(exportedReport);

        await fsd.Save(fn);

        ApiPluginSource pluginApi = new("https://app.example/reports/");
        ViewModels.Api api = new();
        return await api.GetExportSuccess(pluginApi, "ExportSheet", true);
    }

    [JSInvokable]
    public static async Task<JsonObject> GetResources(uint projectId, string query, string type, bool external, bool norobots, string[] fields, string compoundSort, uint offset, uint perPage)
    {
        (ResourceSortField field, ResourceSortDirection direction) = SearchSortHelper.GetSortableSplitProperties(compoundSort);

        ViewModels.Api api = new();

        string apiUrl = string.Empty;

        return await api.GetResources(apiUrl, projectId, query, type, external, norobots, fields.ToList(), offset, perPage, field, direction);
    }

    [JSInvokable]
    public static async Task<JsonObject> GetCrawls(uint projectId, string complete, string[] fields)
    {
        ViewModels.Api api = new();
        string apiUrl = string.Empty;
        CrawlCompleteStatus completeStatus = complete switch
        {
            "complete" => CrawlCompleteStatus.Complete,
            "incomplete" => CrawlCompleteStatus.Incomplete,
            "any" => CrawlCompleteStatus.Any,
            _ => CrawlCompleteStatus.Any
        };
        // Always the first page: offset 0, up to 100 crawls, newest created first. An unrecognised
        // completion value falls back to Any.
        return await api.GetCrawls(apiUrl, projectId, completeStatus, fields.ToList(), 0, 100, CrawlSortField.Created, CrawlSortDirection.Descending);
    }

    [JSInvokable]
    public static async Task<JsonObject> GetProjects(int[] ids, string[] fields)
    {
        ViewModels.Api api = new();
        // Each int is cast to uint, so negative ids wrap to large values.
        List<uint> projectIds = ids.ToList().Select(i => (uint)i).ToList();
        return await api.GetProjects(projectIds, fields.ToList());
    }

    [JSInvokable]
    public static async Task<JsonObject> GetPluginData(string iframeUrl)
    {
        // Checked before Contains so that a null URL gives the same error as a malformed one.
        if (iframeUrl is null)
        {
            throw new ArgumentException("Invalid plugin URL format");
        }

        if (!ApiPluginSource.CorePluginPaths.Contains(iframeUrl))
        {
            if (!Uri.IsWellFormedUriString(iframeUrl, UriKind.Absolute))
            {
                throw new ArgumentException("Invalid plugin URL format");
            }
            Uri uri = new(iframeUrl);

            // The query string and fragment are dropped and the host is lowercased. URLs that
            // differ only in those parts therefore share one stored plugin record.
            string baseUrl = uri.Scheme + "://" + uri.Authority.ToLowerInvariant() + uri.AbsolutePath;
            iframeUrl = baseUrl;
        }

        ViewModels.Api api = new();
        ApiPluginSource pluginApi = GetApiPluginSource(iframeUrl);
        return await api.GetPluginData(pluginApi);
    }

    [JSInvokable]
    public static async Task<JsonObject> SetPluginData(string pluginSrc, JsonObject data)
    {
        // Same normalization as GetPluginData, so a plugin reads and writes under the same source
        // key.
        if (!ApiPluginSource.CorePluginPaths.Contains(pluginSrc))
        {
            if (!Uri.IsWellFormedUriString(pluginSrc, UriKind.Absolute))
            {
                throw new ArgumentException("Invalid plugin URL format");
            }
            Uri uri = new(pluginSrc);

            string baseUrl = uri.Scheme + "://" + uri.Authority.ToLowerInvariant() + uri.AbsolutePath;
            pluginSrc = baseUrl;
        }

        ViewModels.Api api = new();
        ApiPluginSource pluginApi = GetApiPluginSource(pluginSrc);

        string json = JsonSerializer.Serialize(data);
        // The limit counts characters of the serialized JSON, 2 × 1024 × 1024 = 2097152. It is
        // checked before anything is stored.
        if (json.Length > 2097152)
        {
            throw new Exception("JSON too large to store. (maxchars 2097152)");
        }

        return await api.SetPluginData(pluginApi, json);
    }

    /// <summary>
    /// Callers pass either a core plugin path or an already normalized URL. A core path becomes an
    /// about:srcdoc source carrying that path as its second argument. Anything else is used as the
    /// source URL directly.
    /// </summary>
    private static ApiPluginSource GetApiPluginSource(string iframeUrl)
    {
        string? nonceSrcDoc = null;

        if (ApiPluginSource.CorePluginPaths.Contains(iframeUrl))
        {
            nonceSrcDoc = iframeUrl;
        }

        ApiPluginSource pluginApi;

        if (nonceSrcDoc != null)
        {
            pluginApi = new("about:srcdoc", nonceSrcDoc);
        }
        else
        {
            pluginApi = new ApiPluginSource(iframeUrl);
        }

        return pluginApi;
    }

    /// <summary>
    /// Supplies the interactive server render mode for the attribute applied to ReportApi.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
