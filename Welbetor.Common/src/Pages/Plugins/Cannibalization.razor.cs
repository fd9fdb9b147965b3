/*
 * Runs a keyword cannibalization report: a form collects keywords, a language and a page size, and
 * each submitted keyword line is run through a CannibalizationPlugin whose rows are shown in a
 * PluginResultsTable. Form values are loaded from a PluginAutoform when the component starts and
 * written back on edits; textarea input is debounced through a cancellable delay, while the
 * selects save at once. Submitting splits and deduplicates the keyword text and runs the plugin
 * for each line in turn. Each plugin row gets a rank prefix plus appended DF and IDF, and one
 * KeywordEntry is stored per line. BuildRenderTree draws the form by hand and then one table per
 * entry, using cell templates built in OnInitialized.
 */
namespace Welbetor.Pages.Plugins;

using System.Net;
using Auxiliary;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Shared;
using System.Linq;
using System.Text.Json.Nodes;
using Utils;
using ViewModels.PluginViewModels;

public class Cannibalization : ComponentBase
{
    private string keywords = "";
    private string language = "en";
    /// <summary>
    /// Bound to the per-page select as text and only parsed into perPage when a report is
    /// submitted.
    /// </summary>
    private string perPageStr = "5";
    private bool isProcessing;
    private string progressMessage = "";
    /// <summary>
    /// Replaced with an empty list at the start of each submit, so earlier tables disappear before
    /// new processing begins.
    /// </summary>
    private List<KeywordEntry> results = [];
    private PluginAutoform? _autoform;
    /// <summary>
    /// Holds the pending debounced save; every new keystroke cancels the one before it.
    /// </summary>
    private CancellationTokenSource? _saveCts;

    private record KeywordEntry(
        string Keyword,
        PluginResult Result,
        List<string> Headings,
        List<string> ExportExtraHeadings,
        List<List<string>> DisplayRows);

    private static readonly Dictionary<string, PluginResultsTable.ColumnFormat> cannibalizationFormats = new()
    {
        { "TF", PluginResultsTable.ColumnFormat.None },
        { "TF-IDF", PluginResultsTable.ColumnFormat.None },
        { "RANK", PluginResultsTable.ColumnFormat.None },
    };

    /// <summary>
    /// Display rows get DF and IDF appended in this same order in HandleSubmit, so these headings
    /// line up with the last two cells.
    /// </summary>
    private static readonly List<string> exportExtraHeadings = ["DF", "IDF"];

    /// <summary>
    /// Starts empty and is filled in OnInitialized; the same dictionary is handed to every results
    /// table.
    /// </summary>
    private Dictionary<string, RenderFragment<ValueTuple<string, string, List<string>>>> cellTemplates = [];

    [Parameter] public int ProjectId { get; set; }
    /// <summary>
    /// Read by BuildRenderTree for every table, but only updated in HandleSubmit, so changing the
    /// select affects tables only after the next submit.
    /// </summary>
    uint perPage = 5;

    protected override async Task OnInitializedAsync()
    {
        var initialSettings = new JsonObject
        {
            ["language"] = "en",
            ["perPageStr"] = "5",
        };
        // Settings are keyed by project and report path, with initialSettings supplying defaults;
        // a plugin instance is created here only to read its Version.
        _autoform = await PluginAutoform.LoadAsync((uint)ProjectId, "/reports/cannibalization/", initialSettings, new CannibalizationPlugin().Version);
        keywords = _autoform.GetString("keywords", "");
        language = _autoform.GetString("language", "en");
        perPageStr = _autoform.GetString("perPageStr", "5");
    }

    private async Task SaveAutoform()
    {
        // A save triggered before loading has finished does nothing.
        if (_autoform == null) return;
        _autoform.Set("keywords", keywords);
        _autoform.Set("language", language);
        _autoform.Set("perPageStr", perPageStr);
        var metadata = new JsonObject
        {
            ["url"] = "/reports/cannibalization/",
            ["title"] = "Keyword Cannibalization",
        };
        await _autoform.SaveAsync(metadata);
    }

    private async Task ScheduleAutoformSave()
    {
        // Debounce: typing "a" then "b" 100 ms apart cancels the save scheduled for "a", so only
        // one save runs, 400 ms after "b".
        _saveCts?.Cancel();
        _saveCts = new CancellationTokenSource();
        var token = _saveCts.Token;
        try
        {
            await Task.Delay(400, token);
            // Covers a cancel that arrives after the delay has already completed.
            if (!token.IsCancellationRequested)
                await SaveAutoform();
        }
        catch (TaskCanceledException) { }
    }

    private async Task HandleSubmit()
    {
        // TrimEntries also strips the '\r' of CRLF input, so "seo\r\nseo \n\n blog" becomes
        // ["seo", "blog"]; Distinct compares case-sensitively.
        var lines = keywords.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !string.IsNullOrWhiteSpace(l)).Distinct().ToList();
        // Blank input leaves the previous results and state untouched.
        if (lines.Count == 0) return;

        isProcessing = true;
        progressMessage = "Processing…";
        results = [];
        StateHasChanged();
        // Lets the disabled button and progress message reach the screen before the long-running
        // work starts.
        await PluginBase.WaitForUiPaint();

        try
        {
            // Any text that is not a valid uint falls back to 5.
            perPage = uint.TryParse(perPageStr, out uint pp) ? pp : 5;
            // Loaded once per submit and shared by every keyword line.
            var auxiliaryColumns = await Columns.Load((uint)ProjectId);

            foreach (var line in lines)
            {
                var plugin = new CannibalizationPlugin()
                {
                    ProjectId = (uint)ProjectId,
                    Keywords = line,
                    Language = language,
                    PerPage = perPage,
                };
                plugin.OnProgress += (msg) =>
                {
                    progressMessage = msg;
                    // Progress can arrive off the render context, so the re-render is marshalled
                    // through InvokeAsync and not awaited.
                    _ = InvokeAsync(StateHasChanged);
                };
                var result = await plugin.Process();

                // Missing values default to "0", and the same lookup is repeated in
                // BuildRenderTree for the header pills.
                string df = result.Extra.TryGetValue("df", out var dfStr) ? dfStr : "0";
                string idf = result.Extra.TryGetValue("idf", out var idfStr) ? idfStr : "0";

                var altRows = new List<List<string>>();
                int rank = 1;
                foreach (var row in result.Rows)
                {
                    var altRow = new List<string>(row);
                    // D2 pads the rank to two digits: 1 gives "01.", 12 gives "12.", and 100 gives
                    // "100.".
                    altRow.Insert(0, $"{rank:D2}.");
                    altRow.Add(df);
                    altRow.Add(idf);
                    altRows.Add(altRow);
                    rank++;
                }

                // The empty first heading sits over the rank column inserted at index 0 of each
                // row.
                var headings = (new List<string> { "" }).Concat(result.Headings).ToList();
                results.Add(new KeywordEntry(
                    line,
                    result,
                    auxiliaryColumns.GetHeadings(headings),
                    auxiliaryColumns.GetExportExtraHeadings(exportExtraHeadings),
                    auxiliaryColumns.GetRows(altRows, headings.Count, 1)));
            }
        }
        finally
        {
            // If a plugin throws, the entries added before the failure stay and the form is
            // re-enabled.
            isProcessing = false;
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each option uses four sequence numbers, from sequence to sequence+3, which is why the
        // calls below are spaced by ten.
        void AddOption(int sequence, string value, string label, bool selected = false)
        {
            builder.OpenElement(sequence, "option");
            builder.AddAttribute(sequence + 1, "value", value);
            if (selected)
                builder.AddAttribute(sequence + 2, "selected");
            builder.AddContent(sequence + 3, label);
            builder.CloseElement();
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "main__form");
        builder.OpenElement(2, "form");
        builder.AddAttribute(3, "class", "main__form__cannibalization");
        builder.AddAttribute(4, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmit));
        // Prevents the browser's own form submission so the page does not reload.
        builder.AddEventPreventDefaultAttribute(5, "onsubmit", true);

        builder.OpenElement(6, "label");
        builder.AddAttribute(7, "class", "main__form__cannibalization__keywords");
        builder.AddMarkupContent(8, "<span>Keywords (line-separated)</span>");
        builder.OpenElement(9, "textarea");
        builder.AddAttribute(10, "placeholder", "target keyword phrase");
        builder.AddAttribute(11, "spellcheck", "false");
        builder.AddAttribute(12, "autocorrect", "off");
        builder.AddAttribute(13, "autocapitalize", "off");
        builder.AddAttribute(14, "rows", "5");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(keywords));
        // Each keystroke updates keywords and schedules a debounced save instead of saving
        // immediately.
        builder.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            keywords = value;
            await ScheduleAutoformSave();
        }, keywords));
        // Tells the renderer that the oninput binding keeps the value attribute current.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "label");
        builder.AddAttribute(18, "class", "main__form__cannibalization__language");
        builder.AddMarkupContent(19, "<span>Language</span>");
        builder.OpenElement(20, "select");
        builder.AddAttribute(21, "value", BindConverter.FormatValue(language));
        // Select changes save straight away without debouncing.
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            language = value;
            await SaveAutoform();
        }, language));
        builder.SetUpdatesAttributeName("value");
        AddOption(30, "", "None");
        AddOption(40, "da", "Danish");
        AddOption(50, "nl", "Dutch");
        // English carries the selected attribute on every render, alongside the bound value.
        AddOption(60, "en", "English", selected: true);
        AddOption(70, "fi", "Finnish");
        AddOption(80, "fr", "French");
        AddOption(90, "de", "German");
        AddOption(100, "hu", "Hungarian");
        AddOption(110, "it", "Italian");
        AddOption(120, "no", "Norwegian");
        AddOption(130, "pt", "Portuguese");
        AddOption(140, "ro", "Romanian");
        AddOption(150, "ru", "Russian");
        AddOption(160, "es", "Spanish");
        AddOption(170, "sv", "Swedish");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(200, "label");
        builder.AddAttribute(201, "class", "main__form__cannibalization__perpage");
        builder.AddMarkupContent(202, "<span>Per Page</span>");
        builder.OpenElement(203, "select");
        builder.AddAttribute(204, "value", BindConverter.FormatValue(perPageStr));
        builder.AddAttribute(205, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            perPageStr = value;
            await SaveAutoform();
        }, perPageStr));
        builder.SetUpdatesAttributeName("value");
        AddOption(210, "5", "5");
        AddOption(220, "10", "10");
        AddOption(230, "20", "20");
        AddOption(240, "50", "50");
        AddOption(250, "100", "100");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "main__form__cannibalization__button");
        builder.OpenElement(302, "button");
        builder.AddAttribute(303, "class", "submit cta");
        builder.AddAttribute(304, "type", "submit");
        // Disabling the button while processing stops a second submit from starting a parallel
        // run.
        builder.AddAttribute(305, "disabled", isProcessing);
        builder.AddContent(306, "Report");
        builder.CloseElement();
        builder.CloseElement();

        if (isProcessing)
        {
            builder.OpenElement(307, "div");
            builder.AddAttribute(308, "class", "main__form__message");
            builder.AddContent(309, progressMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        foreach (var entry in results)
        {
            string df = entry.Result.Extra.TryGetValue("df", out var dfStr) ? dfStr : "0";
            string idf = entry.Result.Extra.TryGetValue("idf", out var idfStr) ? idfStr : "0";
            // The plugin's "keywords" extra takes priority over the submitted line as the table
            // title, and it is HTML-encoded before it goes into the header markup.
            string keywordsLabel = entry.Result.Extra.TryGetValue("keywords", out var keywordsStr) ? keywordsStr : entry.Keyword;
            string header = $"<h2><span class=\"keywords\">{WebUtility.HtmlEncode(keywordsLabel)}</span>"
                + $"<span class=\"pills\"><span title=\"Document Frequency\" class=\"pills__pill\"><span>DF:</span> {df}%</span>"
                + $"<span title=\"Inverse Document Frequency\" class=\"pills__pill\"><span>IDF:</span> {idf}</span></span></h2>";

            // One table is rendered per stored entry, all sharing the same format and template
            // dictionaries.
            builder.OpenComponent<PluginResultsTable>(400);
            builder.AddComponentParameter(401, "Headings", entry.Headings);
            builder.AddComponentParameter(402, "Rows", entry.DisplayRows);
            builder.AddComponentParameter(403, "PerPage", perPage);
            builder.AddComponentParameter(404, "Header", header);
            builder.AddComponentParameter(405, "ExportSessionKey", ExportSessions.TableKey((uint)ProjectId, "cannibalization"));
            builder.AddComponentParameter(406, "ColumnFormats", cannibalizationFormats);
            builder.AddComponentParameter(407, "CellTemplates", cellTemplates);
            // Rows sort by RANK in descending order, and ties are ordered by ID in ascending
            // order.
            builder.AddComponentParameter(408, "PrimarySortHeading", "RANK");
            builder.AddComponentParameter(409, "PrimarySortAscending", false);
            builder.AddComponentParameter(410, "SecondarySortHeading", "ID");
            builder.AddComponentParameter(411, "SecondarySortAscending", true);
            builder.AddComponentParameter(412, "ExportExtraHeadings", entry.ExportExtraHeadings);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs before OnInitializedAsync, so the templates exist before the first table can render.
    /// </summary>
    protected override void OnInitialized()
    {
        cellTemplates = new Dictionary<string, RenderFragment<(string, string, List<string>)>>
        {
            ["RANK"] = ctx => __builder =>
            {
                // Only a RANK that parses to a number from 0.9 to 1.0 inclusive gets the "emoji"
                // class, so "0.95" is marked while "0.85" and non-numeric text get an empty class.
                var cssClass = double.TryParse(ctx.Item2, out double v) && v >= 0.9 && v <= 1.0 ? "emoji" : "";
                __builder.OpenElement(0, "span");
                __builder.AddAttribute(1, "class", cssClass);
                __builder.AddContent(2, ctx.Item2);
                __builder.CloseElement();
            },
        };
    }
}
