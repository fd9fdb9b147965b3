/*
 * Hosts a report route that shows either a built-in plugin component or a remote plugin in a
 * sandboxed iframe, next to a collapsible details panel. OnParametersSet resets state whenever the
 * project or slug changes. Core slugs are looked up in the static plugin table, while any other
 * slug is decoded as a base64 plugin address and turned into a PluginSession with a held-back
 * frame URL. OnAfterRenderAsync then attaches that session on the script side and only afterwards
 * publishes the iframe src. ReleaseSession is the shared teardown for route change, failure and
 * disposal, and HandlePluginExport answers the plugin's export requests through the layout's
 * overlay modal.
 */
using Welbetor.Utils;
using Welbetor.ViewModels;
using Welbetor.ViewModels.PluginViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Welbetor.Pages;

[Route("/reports/{ProjectId:int}/{PluginSlug}/")]
public class Report : ComponentBase, IDisposable
{
    /// <summary>
    /// True only while the current slug is a key of corePlugins; it selects the native branch in
    /// BuildRenderTree, which takes precedence over the notice and the iframe.
    /// </summary>
    private bool isCorePlugin;
    /// <summary>
    /// Session for the remote plugin being shown; null for core plugins, after a failed setup and
    /// after ReleaseSession.
    /// </summary>
    private Welbetor.Utils.PluginSession? pluginSession;
    /// <summary>
    /// Handle passed to script so it can call back into the session; it is owned here and disposed
    /// in ReleaseSession.
    /// </summary>
    private DotNetObjectReference<Welbetor.Utils.PluginSession>? pluginSessionRef;
    /// <summary>
    /// When non-null, this message is shown instead of the iframe.
    /// </summary>
    private string? remotePluginNotice;
    /// <summary>
    /// Set when a session is created and cleared by the next OnAfterRenderAsync that handles it, so
    /// the script attach runs once per route change.
    /// </summary>
    private bool sessionAttachPending;
    /// <summary>
    /// Completion awaited on behalf of the plugin's current export; it is replaced per request and
    /// resolved with false on teardown, so the plugin always gets a reply.
    /// </summary>
    private TaskCompletionSource<bool>? pendingPluginExport;

    private static readonly List<string> nativeCorePlugins = new()
    {
        "cannibalization",
        "exporter",
        "history",
        "issueslist",
        "linkcheck",
        "scraper",
        "spellcheck"
    };

    /// <summary>
    /// Built-in plugins keyed by Name; the keys decide which slugs count as core, and the values
    /// supply the details-panel metadata. ToDictionary throws during type initialisation if two
    /// plugins share a Name.
    /// </summary>
    private static readonly Dictionary<string, PluginBase> corePlugins = new PluginBase[]
    {
        new LinkCheckPlugin(),
        new ExporterPlugin(),
        new ScraperPlugin(),
        new SpellCheckPlugin(),
        new CannibalizationPlugin(),
        new HistoryPlugin(),
        new IssuesListPlugin()
    }.ToDictionary(p => p.Name);

    [CascadingParameter] private Welbetor.Pages.Shared.MainLayout? mainLayout { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager navigationManager { get; set; } = null!;
    [Parameter] public int ProjectId { get; set; }
    [Parameter] public string PluginSlug { get; set; } = null!;

    /// <summary>
    /// Either "open" or "closed"; it is appended to the aside's class and flipped by the toggle
    /// button.
    /// </summary>
    private string metaDisplayClass = "open";
    private string iframeSrc = "";
    private string iframeProject = "";
    private string iframeMode = "";
    private string iframeOrigin = "";
    private string iframeReport = "";
    /// <summary>
    /// Frame URL held back until the session is attached; OnAfterRenderAsync copies it into
    /// iframeSrc.
    /// </summary>
    private string pendingIframeSrc = "";
    /// <summary>
    /// Last processed (ProjectId, PluginSlug); it starts at (0, null), so the first parameter set
    /// always runs the setup.
    /// </summary>
    private (int ProjectId, string? PluginSlug) routeKey = (0, null);
    private string pluginTitle = "";
    private string pluginCategory = "";
    private string pluginVersion = "";
    private string pluginAuthor = "";
    private string pluginSynopsis = "";
    private string pluginDescription = "";

    protected override void OnParametersSet()
    {
        // Only redo the setup when the route parameters actually change.
        if (routeKey == (ProjectId, PluginSlug)) return;
        routeKey = (ProjectId, PluginSlug);

        // Get dark/light mode value from storage
        string isDarkMode = ViewModels.Options.Instance.IsDarkMode ? "1" : "0";

        // Compute a parent-origin hint passed along to the plugin frame.
        string parentOrigin = string.Empty;
        // TryCreate guards against a current URI that isn't absolute, in which case the origin
        // hint stays empty.
        if (Uri.TryCreate(navigationManager.Uri, UriKind.Absolute, out var navUri))
        {
            parentOrigin = navUri.GetLeftPart(UriPartial.Authority); // "scheme://host[:port]"
        }

        // These data-* values are computed for every slug but are only rendered on the iframe.
        iframeProject = ProjectId.ToString();
        iframeMode = isDarkMode.ToString();
        iframeOrigin = parentOrigin;
        iframeReport = PluginSlug;
        // Clearing the frame and notice here means the render after a route change never shows the
        // previous plugin's frame or message.
        iframeSrc = "";
        pendingIframeSrc = "";
        remotePluginNotice = null;

        isCorePlugin = false;
        // Any session from the previous route is torn down before a new one can be created, so at
        // most one session and one script reference exist at a time.
        ReleaseSession();

        if (corePlugins.ContainsKey(PluginSlug))
        {
            // Core plugin, rendered natively inside this page.
            isCorePlugin = true;
            mainLayout?.SetMainClass("report core");
        }
        else
        {
            // Remote plugin — the {PluginSlug} route segment is the plugin
            // address, base64-encoded so it can round-trip through the route.
            mainLayout?.SetMainClass("report remote");

            string decodedAddress = string.Empty;
            try
            {
                // FromBase64String throws FormatException on input that is not valid base64; the
                // catch below turns that into an empty address, which is still passed to
                // TryCreate.
                var bytes = Convert.FromBase64String(PluginSlug);
                decodedAddress = Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                // best-effort: an unexpected slug just leaves the address empty.
            }

            IPlatform? platform = ServiceHelper.Default?.GetService<IPlatform>();
            // A missing platform service is treated like a None gate, so remote plugins are
            // refused outright.
            if ((platform?.GetPluginBridgeGate() ?? PluginBridgeGate.None) == PluginBridgeGate.None)
            {
                remotePluginNotice = "Remote plugins are not available in this edition.";
            }
            else if (!PluginSession.TryCreate(
                (uint)ProjectId,
                decodedAddress,
                new Uri(navigationManager.BaseUri),
                HandlePluginExport,
                out pluginSession))
            {
                // No attach is scheduled on this path, so OnAfterRenderAsync returns at once and
                // the page shows only this notice.
                remotePluginNotice = "This plugin address can't be loaded.";
            }
            else
            {
                // Example: project 7 in dark mode gives PluginUri?project=7&mode=1&origin=…, with
                // the origin URL-encoded so its colon and slashes stay inside the query value.
                pendingIframeSrc = $"{pluginSession.PluginUri}?project={ProjectId}&mode={isDarkMode}&origin={WebUtility.UrlEncode(parentOrigin)}";
                sessionAttachPending = true;
            }

        }

        // Remote slugs have no entry here, so their details panel shows empty fields.
        if (corePlugins.TryGetValue(PluginSlug, out var plugin))
        {
            pluginTitle = plugin.Title;
            pluginCategory = plugin.Category;
            pluginVersion = plugin.Version;
            pluginAuthor = plugin.Author;
            pluginSynopsis = plugin.Synopsis;
            pluginDescription = plugin.Description;
        }
        else
        {
            pluginTitle = pluginCategory = pluginVersion = "";
            pluginAuthor = pluginSynopsis = pluginDescription = "";
        }

        base.OnParametersSet();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs after every render but acts once per new session; firstRender is ignored
        // because a route change on the same component instance also needs an attach.
        if (!sessionAttachPending || pluginSession is null) return;
        // The flag is cleared before the awaits, so a render that happens while they are pending
        // cannot start a second attach.
        sessionAttachPending = false;

        try
        {
            // Refuse page-script bridging when the page isn't guarded, leaving
            // the route loaded.
            IPlatform? platform = ServiceHelper.Default?.GetService<IPlatform>();
            // Only the PageScript gate asks script whether the bridge is guarded; other non-None
            // gates go straight to attach.
            if (platform?.GetPluginBridgeGate() == PluginBridgeGate.PageScript &&
                !await JS.InvokeAsync<bool>("welbetor.reportResizer.isBridgeGuarded"))
            {
                remotePluginNotice = "Remote plugins are not available in this edition.";
                ReleaseSession();
                StateHasChanged();
                return;
            }

            pluginSessionRef = DotNetObjectReference.Create(pluginSession);

            // Attach the session on the script side before the frame URL is written.
            await JS.InvokeVoidAsync("welbetor.reportResizer.attachSession", pluginSessionRef, pluginSession.PluginUri.ToString());

            // Write the real src only now, after the session is attached.
            iframeSrc = pendingIframeSrc;
        }
        catch (Exception)
        {
            // Surface a failed connection in the report area instead of
            // letting it propagate, and re-render so the message shows.
            remotePluginNotice = "This plugin could not be connected.";
            // Any exception from the interop calls ends here, and the session and its reference
            // are released so nothing stays attached.
            ReleaseSession();
        }

        // An explicit re-render is needed because finishing OnAfterRenderAsync doesn't trigger
        // one; this render shows either the iframe or the notice.
        StateHasChanged();
    }

    private void ReleaseSession()
    {
        // After disposal, script calls made through the old reference are rejected by the runtime.
        pluginSessionRef?.Dispose();
        pluginSessionRef = null;
        pluginSession = null;
        sessionAttachPending = false;
        // The field is not cleared, but TrySetResult on an already completed source does nothing,
        // so repeated releases have no further effect.
        pendingPluginExport?.TrySetResult(false);
    }

    public void Dispose()
    {
        // Disposal reuses the teardown, so the script reference and any awaited export are
        // released when the page goes away.
        ReleaseSession();
    }

    /// <summary>
    /// Builds the report column, the resize handle and the details aside. Each sequence number
    /// marks a fixed position in this method and must stay unique and stable for Blazor's diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content__main");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "content__main__wrap");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "content__main__report");

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "vistoggle buttons__button");
        builder.AddAttribute(8, "title", "Toggle details visibility");
        // A click only needs to flip the field, because an EventCallback created with this as
        // receiver re-renders the component afterwards.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            metaDisplayClass = metaDisplayClass == "open" ? "closed" : "open";
        }));
        builder.OpenElement(10, "span");
        builder.AddContent(11, metaDisplayClass == "open" ? "»" : "«");
        builder.CloseElement();
        builder.CloseElement();

        // At most one of core content, notice or iframe is drawn. A remote plugin still waiting
        // for its attach matches none of them, so the report area stays empty until
        // OnAfterRenderAsync sets iframeSrc.
        if (isCorePlugin)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "report report__core");
            builder.OpenComponent<Plugins.Shared.MainHeading>(14);
            builder.AddComponentParameter(15, "ProjectId", ProjectId);
            builder.CloseComponent();
            // A core slug that matches none of these cases renders only the heading.
            switch (PluginSlug)
            {
                case "linkcheck":
                    builder.OpenComponent<Plugins.LinkCheck>(16);
                    builder.AddComponentParameter(17, "ProjectId", ProjectId);
                    builder.CloseComponent();
                    break;
                case "exporter":
                    builder.OpenComponent<Plugins.Exporter>(18);
                    builder.AddComponentParameter(19, "ProjectId", ProjectId);
                    builder.CloseComponent();
                    break;
                case "scraper":
                    builder.OpenComponent<Plugins.Scraper>(20);
                    builder.AddComponentParameter(21, "ProjectId", ProjectId);
                    builder.CloseComponent();
                    break;
                case "spellcheck":
                    builder.OpenComponent<Plugins.SpellCheck>(22);
                    builder.AddComponentParameter(23, "ProjectId", ProjectId);
                    builder.CloseComponent();
                    break;
                case "cannibalization":
                    builder.OpenComponent<Plugins.Cannibalization>(24);
                    builder.AddComponentParameter(25, "ProjectId", ProjectId);
                    builder.CloseComponent();
                    break;
                case "history":
                    builder.OpenComponent<Plugins.History>(26);
                    builder.AddComponentParameter(27, "ProjectId", ProjectId);
                    builder.CloseComponent();
                    break;
                case "issueslist":
                    builder.OpenComponent<Plugins.IssuesList>(28);
                    builder.AddComponentParameter(29, "ProjectId", ProjectId);
                    builder.CloseComponent();
                    break;
            }
            builder.CloseElement();
        }
        else if (remotePluginNotice != null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "report");
            builder.OpenElement(32, "p");
            builder.AddContent(33, remotePluginNotice);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (iframeSrc != "")
        {
            builder.OpenElement(34, "iframe");
            builder.AddAttribute(35, "class", "report");
            builder.AddAttribute(36, "id", "report");
            builder.AddAttribute(37, "allowfullscreen", "allowfullscreen");
            builder.AddAttribute(38, "frameborder", "0");
            // Without allow-top-navigation or allow-popups in this list, the frame cannot navigate
            // the parent page or open new windows.
            builder.AddAttribute(39, "sandbox", "allow-same-origin allow-scripts allow-forms");
            builder.AddAttribute(40, "src", iframeSrc);
            builder.AddAttribute(41, "data-project", iframeProject);
            builder.AddAttribute(42, "data-mode", iframeMode);
            builder.AddAttribute(43, "data-origin", iframeOrigin);
            builder.AddAttribute(44, "data-report", iframeReport);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(45, "\r\n");
        builder.AddMarkupContent(46, "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>\r\n");

        builder.OpenElement(47, "div");
        // The open/closed suffix here is what the toggle button changes.
        builder.AddAttribute(48, "class", "content__aside " + metaDisplayClass);
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "content__aside__wrap");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "content__aside__reports");
        builder.AddMarkupContent(53, "<div><h2>Report Details</h2></div>\r\n            ");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "content__aside__reports__details");
        builder.AddMarkupContent(56, "<span class=\"content__aside__reports__details__label\">Plugin:</span>\r\n                ");
        builder.OpenElement(57, "span");
        builder.AddAttribute(58, "class", "content__aside__reports__details__value");
        builder.OpenElement(59, "span");
        builder.AddAttribute(60, "id", "reportMetaTitle");
        builder.AddContent(61, pluginTitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n            ");

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "content__aside__reports__details");
        builder.AddMarkupContent(65, "<span class=\"content__aside__reports__details__label\">Category:</span>\r\n                ");
        builder.OpenElement(66, "span");
        builder.AddAttribute(67, "class", "content__aside__reports__details__value");
        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "id", "reportMetaCategory");
        builder.AddContent(70, pluginCategory);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(71, "\r\n            ");

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "content__aside__reports__details");
        builder.AddMarkupContent(74, "<span class=\"content__aside__reports__details__label\">Version:</span>\r\n                ");
        builder.OpenElement(75, "span");
        builder.AddAttribute(76, "class", "content__aside__reports__details__value");
        builder.OpenElement(77, "span");
        builder.AddAttribute(78, "id", "reportMetaVersion");
        builder.AddContent(79, pluginVersion);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\r\n            ");

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "content__aside__reports__details");
        builder.AddMarkupContent(83, "<span class=\"content__aside__reports__details__label\">Author:</span>\r\n                ");
        builder.OpenElement(84, "span");
        builder.AddAttribute(85, "class", "content__aside__reports__details__value");
        builder.OpenElement(86, "span");
        builder.AddAttribute(87, "id", "reportMetaAuthor");
        builder.AddContent(88, pluginAuthor);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(89, "\r\n            ");

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "id", "reportMetaDescription");
        builder.AddAttribute(92, "class", "content__aside__reports__sum");
        // Paragraphs are split on blank lines. For example, "A\n\nB" gives two <p> elements, and
        // an empty description gives none. A single newline stays inside its paragraph.
        foreach (string paragraph in pluginDescription.Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            builder.OpenElement(93, "p");
            builder.AddContent(94, paragraph);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // Shows the remote plugin's exported table in the shared overlay modal,
    // then replies with whether the user actually completed the file export.
    private async Task<bool> HandlePluginExport(ExportedReport report)
    {
        // Without a layout or overlay, the export is answered with false at once.
        var overlay = mainLayout?.overlay;
        if (overlay is null) return false;

        var completion = new TaskCompletionSource<bool>();
        // A newer request supersedes any export still open and answers the older one with false,
        // so only one export is awaited at a time.
        pendingPluginExport?.TrySetResult(false);
        pendingPluginExport = completion;

        var exportSource = new TableExportSource(report.headers, report.rows);
        // The key combines the project with the slug, so each project and plugin pair recalls its
        // own export settings.
        var recallKey = ExportSessions.TableKey((uint)ProjectId, "plugin-" + PluginSlug);
        RenderFragment body = builder =>
        {
            builder.OpenComponent<Welbetor.Pages.Shared.ExportForm>(0);
            builder.AddComponentParameter(1, nameof(Welbetor.Pages.Shared.ExportForm.Source), exportSource);
            builder.AddComponentParameter(2, nameof(Welbetor.Pages.Shared.ExportForm.RecallKey), recallKey);
            builder.AddComponentParameter(3, nameof(Welbetor.Pages.Shared.ExportForm.OnCompleted), EventCallback.Factory.Create<bool>(this, saved =>
            {
                // Whichever of OnCompleted and the modal's close callback runs first decides the
                // result. For example, a save reporting true followed by closing the modal still
                // yields true, because the later TrySetResult(false) is ignored.
                completion.TrySetResult(saved);
            }));
            builder.AddComponentParameter(4, nameof(Welbetor.Pages.Shared.ExportForm.OnRequestClose), EventCallback.Factory.Create(this, async () =>
            {
                await overlay.CloseContentModal();
            }));
            // Keying on the new source makes Blazor build a fresh ExportForm for each export
            // instead of reusing one from an earlier request.
            builder.SetKey(exportSource);
            builder.CloseComponent();
        };

        // InvokeAsync opens the modal on the component's dispatcher, since this callback can be
        // entered from a script interop call rather than from a render.
        await InvokeAsync(() => overlay.OpenContentModal("Export Data", body, () =>
        {
            completion.TrySetResult(false);
            return Task.CompletedTask;
        }));

        // The plugin's reply waits here until the form completes, the modal's close callback runs,
        // a newer export supersedes this one or the session is released.
        return await completion.Task;
    }
}
