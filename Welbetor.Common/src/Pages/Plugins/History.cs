/*
 * Blazor component that loads a project's crawl history through a HistoryPlugin each time its
 * parameters are set, then renders it as three chart sections and four paged tables. LoadData
 * marks the component as busy and re-renders so BuildRenderTree shows a progress message. After
 * ProcessGui returns, each report table is copied with a leading row-number column into the
 * display-table fields. BuildRenderTree reads those fields and the report's SVG strings, renders
 * nothing while the report is null, and shows a fixed notice instead of charts when the report has
 * no data.
 */
using Welbetor.Pages.Plugins.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels.PluginViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Welbetor.Pages.Plugins;

public class History : ComponentBase
{
    [Parameter]
    public int ProjectId { get; set; }

    /// <summary>
    /// True only while LoadData runs; while it is set, BuildRenderTree renders just the progress
    /// message and returns.
    /// </summary>
    bool isProcessing = false;
    string? progressMessage;
    HistoryReport? report;

    /// <summary>
    /// These start empty and are replaced only when a report has data. They are read only on the
    /// HasData path, so tables from an earlier report are never shown beside a no-data notice.
    /// </summary>
    HistoryTable statusDisplayTable = new HistoryTable();
    HistoryTable timingDisplayTable = new HistoryTable();
    HistoryTable sizeDisplayTable = new HistoryTable();
    HistoryTable crawlDisplayTable = new HistoryTable();

    /// <summary>
    /// Keys must equal the table's column headings. Each map is handed to PluginResultsTable as
    /// ColumnFormats, so a heading renamed in the report loses its format here.
    /// </summary>
    static readonly Dictionary<string, PluginResultsTable.ColumnFormat> statusFormats = new()
    {
        ["COMPLETED"] = PluginResultsTable.ColumnFormat.IsoDate,
        ["TOT"] = PluginResultsTable.ColumnFormat.Integer,
        ["Δ"] = PluginResultsTable.ColumnFormat.PercentDelta
    };

    static readonly Dictionary<string, PluginResultsTable.ColumnFormat> timingFormats = new()
    {
        ["COMPLETED"] = PluginResultsTable.ColumnFormat.IsoDate,
        ["P50"] = PluginResultsTable.ColumnFormat.Milliseconds,
        ["P90"] = PluginResultsTable.ColumnFormat.Milliseconds,
        ["Δ50"] = PluginResultsTable.ColumnFormat.PercentDelta,
        ["Δ90"] = PluginResultsTable.ColumnFormat.PercentDelta
    };

    static readonly Dictionary<string, PluginResultsTable.ColumnFormat> sizeFormats = new()
    {
        ["COMPLETED"] = PluginResultsTable.ColumnFormat.IsoDate,
        ["P50"] = PluginResultsTable.ColumnFormat.Bytes,
        ["P90"] = PluginResultsTable.ColumnFormat.Bytes,
        ["Δ50"] = PluginResultsTable.ColumnFormat.PercentDelta,
        ["Δ90"] = PluginResultsTable.ColumnFormat.PercentDelta
    };

    static readonly Dictionary<string, PluginResultsTable.ColumnFormat> crawlFormats = new()
    {
        ["COMPLETED"] = PluginResultsTable.ColumnFormat.IsoDate,
        ["PAGES"] = PluginResultsTable.ColumnFormat.Integer,
        ["ASSETS"] = PluginResultsTable.ColumnFormat.Integer
    };

    /// <summary>
    /// Runs again whenever parameters are set, so a new ProjectId triggers a fresh load.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadData();
    }

    // Prepend an empty "#" header and a row counter to every row of a table.
    static HistoryTable WithRowNumbers(HistoryTable source)
    {
        // The source is not modified. Headings gain an empty first entry, and NumericHeadings is
        // reused as is. A row ["7","ok"] at index 0 becomes ["01.","7","ok"], and index 9 gives
        // "10.". D2 pads only to two digits, so the hundredth row reads "100.".
        return new HistoryTable
        {
            Headings = [.. new[] { "" }.Concat(source.Headings)],
            NumericHeadings = source.NumericHeadings,
            Rows = [.. source.Rows.Select((row, i) => new List<string> { $"{i + 1:D2}." }.Concat(row).ToList())]
        };
    }

    async Task LoadData()
    {
        isProcessing = true;
        progressMessage = "Loading crawl history…";
        // Clearing the report means a failed load renders nothing, rather than the previous
        // project's data.
        report = null;
        // Forces a render before the await so the progress message appears while ProcessGui is
        // running.
        StateHasChanged();

        try
        {
            HistoryPlugin plugin = new() { ProjectId = (uint)this.ProjectId };
            report = await plugin.ProcessGui();

            if (report.HasData == true)
            {
                statusDisplayTable = WithRowNumbers(report.StatusTable);
                timingDisplayTable = WithRowNumbers(report.TimingTable);
                sizeDisplayTable = WithRowNumbers(report.SizeTable);
                crawlDisplayTable = WithRowNumbers(report.CrawlTable);
            }
        }
        finally
        {
            // Runs even if ProcessGui throws, so the progress message is always removed. The
            // exception still leaves OnParametersSetAsync.
            isProcessing = false;
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0–4 belong to this branch only. The main layout starts at 5, so the two
        // branches never share a number.
        if (isProcessing)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "main__form");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "main__form__message");
            builder.AddContent(4, progressMessage);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Reached before the first load ends or after a load that threw. Nothing is rendered.
        if (report == null)
        {
            return;
        }

        if (!report.HasData)
        {
            // Rendered as a fixed markup block because the text never varies.
            builder.AddMarkupContent(5, "<div class=\"charts\"><p><strong>Not Enough Data</strong>.</p>\n<p>Crawl History requires at least one completed crawl in order to render data.</p></div>");
            return;
        }

        // Outer wrapper for every section. It is closed at the end of the method, after the crawl
        // table.
        builder.OpenElement(6, "div");

        // Crawl totals
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "charts counts");
        RenderSynopsis(builder, 9, "Crawl Totals",
            "The number of internal pages and assets crawled on a website changes when the site " +
            "content or robots.txt is updated, or when crawl settings are modified. External pages " +
            "and assets change when new links are added or existing ones are removed.");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "charts__group");
        // Each inner array goes unchanged to SvgLegend as one entry of its Groups parameter.
        RenderChart(builder, 12, "Page Status",
            [["ok", "pageInternal ok", "pageExternal ok"], ["error", "pageInternal error", "pageExternal error"]],
            report.PageCountsSvg);
        RenderChart(builder, 13, "Asset Status",
            [["ok", "assetInternal ok", "assetExternal ok"], ["error", "assetInternal error", "assetExternal error"]],
            report.AssetCountsSvg);
        builder.CloseElement();
        // Detailed mode adds the export button and a secondary TYPE sort. It shows four rows per
        // page.
        RenderTable(builder, 14, "Status History", "HTTP status counts by type and location, per-crawl.",
            statusDisplayTable, 4u, "history-status", statusFormats, true);
        builder.CloseElement();

        // Download times
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "charts sizes");
        RenderSynopsis(builder, 17, "Download Times",
            "Monitoring page and asset download times on your site is useful for trends, " +
            "but individual measurements can be misleading due to variable network conditions like Wi-Fi.");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "charts__group");
        RenderChart(builder, 20, "Page Download Time",
            [["median", "pageInternal ok", "pageExternal ok"], ["90%", "pageInternal ok", "pageExternal ok"]],
            report.PageTimingsSvg);
        RenderChart(builder, 21, "Asset Download Time",
            [["median", "assetInternal ok", "assetExternal ok"], ["90%", "assetInternal ok", "assetExternal ok"]],
            report.AssetTimingsSvg);
        builder.CloseElement();
        RenderTable(builder, 22, "Downloads History",
            "Time in milliseconds taken to complete the HTTP request. This time can indicate " +
            "changes in server performance and/or network conditions.",
            timingDisplayTable, 4u, "history-timings", timingFormats, true);
        builder.CloseElement();

        // Resource sizes
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "charts timings");
        RenderSynopsis(builder, 25, "Resource Sizes",
            "Tracking the size of pages and assets on your website can alert you to changes in download size. " +
            "Useful for identifying trends that impact load times and user experience.");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "charts__group");
        RenderChart(builder, 28, "Page Download Size",
            [["median", "pageInternal ok", "pageExternal ok"], ["90%", "pageInternal ok", "pageExternal ok"]],
            report.PageSizesSvg);
        RenderChart(builder, 29, "Asset Download Size",
            [["median", "assetInternal ok", "assetExternal ok"], ["90%", "assetInternal ok", "assetExternal ok"]],
            report.AssetSizesSvg);
        builder.CloseElement();
        RenderTable(builder, 30, "Size History", null,
            sizeDisplayTable, 4u, "history-sizes", sizeFormats, true);
        builder.CloseElement();

        // Crawl list
        RenderTable(builder, 31, "Crawl History", null,
            crawlDisplayTable, 5u, "history-crawl", crawlFormats, false);

        // Closes the outer wrapper. The Crawl History table before it passes detailed as false, so
        // it has no export button, sorts only by ID and shows five rows per page.
        builder.CloseElement();
    }

    /// <summary>
    /// Wrapping the output in a region scopes sequence numbers 0–5 to this call, so callers pass
    /// one outer number. A null description omits the paragraph, as the Size and Crawl History
    /// tables do.
    /// </summary>
    static void RenderSynopsis(RenderTreeBuilder builder, int sequence, string title, string? description)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "charts__synopsis");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, title);
        builder.CloseElement();
        if (description != null)
        {
            builder.OpenElement(4, "p");
            builder.AddContent(5, description);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The svg string is cast to MarkupString, so it is inserted as raw markup rather than encoded
    /// text. It must therefore already be complete SVG markup. The legend component sits between
    /// the heading and the chart.
    /// </summary>
    static void RenderChart(RenderTreeBuilder builder, int sequence, string title, string[][] legendGroups, string svg)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "charts__chart");
        builder.OpenElement(2, "h4");
        builder.AddContent(3, title);
        builder.CloseElement();
        builder.OpenComponent<SvgLegend>(4);
        builder.AddComponentParameter(5, "Groups", legendGroups);
        builder.CloseComponent();
        builder.AddContent(6, (MarkupString)svg);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Nests RenderSynopsis at inner sequence 2. This works because each helper opens its own
    /// region. The export key combines the project id and exportName, giving each table its own key
    /// per project.
    /// </summary>
    void RenderTable(RenderTreeBuilder builder, int sequence, string title, string? description,
        HistoryTable table, uint perPage, string exportName,
        Dictionary<string, PluginResultsTable.ColumnFormat> formats, bool detailed)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "charts table");
        RenderSynopsis(builder, 2, title, description);
        builder.OpenComponent<PluginResultsTable>(3);
        builder.AddComponentParameter(4, "Headings", table.Headings);
        builder.AddComponentParameter(5, "Rows", table.Rows);
        builder.AddComponentParameter(6, "PerPage", perPage);
        // When not detailed, ShowExport and the secondary sort are left unset, so
        // PluginResultsTable uses its own defaults. Their fixed sequence numbers stay valid
        // whether or not they are emitted.
        if (detailed)
        {
            builder.AddComponentParameter(7, "ShowExport", true);
        }
        // Rows sort by the "ID" column, descending. This relies on the report's tables having an
        // ID heading; the added row-number column has an empty heading and never matches.
        builder.AddComponentParameter(8, "PrimarySortHeading", "ID");
        builder.AddComponentParameter(9, "PrimarySortAscending", false);
        if (detailed)
        {
            builder.AddComponentParameter(10, "SecondarySortHeading", "TYPE");
            builder.AddComponentParameter(11, "SecondarySortAscending", false);
        }
        builder.AddComponentParameter(12, "ExportSessionKey", ExportSessions.TableKey((uint)ProjectId, exportName));
        builder.AddComponentParameter(13, "ColumnFormats", formats);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
