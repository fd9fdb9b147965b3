/*
 * Renders a form where the user builds up to ten scraping queries, each with a type, a capture
 * mode and a selector, picks a page size, runs a ScraperPlugin over the project and shows the
 * results table. The form state lives in a PluginAutoform bag. OnInitializedAsync loads it, and
 * every bound change, row add and row remove writes it back through SaveAutoform. HandleSubmit
 * turns the non-blank rows into ScraperQueryRow values, runs the plugin, numbers its rows and
 * extends them with the project's column settings. The render tree is built by hand, and
 * AddSavedBinding links each input to the save step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Welbetor.ViewModels.PluginViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Welbetor.Pages.Plugins;

public class Scraper : ComponentBase
{
    [Parameter]
    public int ProjectId { get; set; }

    /// <summary>
    /// Holds one editable query row as strings, which HandleSubmit later parses into enums
    /// case-insensitively. The defaults here are also the fallbacks used when a stored row lacks a
    /// key.
    /// </summary>
    private class QueryRowForm
    {
        public string Type { get; set; } = "Xpath";
        public string Capture { get; set; } = "Text";
        public string Selector { get; set; } = "";
    }

    /// <summary>
    /// Holds the raw select value. It is parsed into perPage only on submit, so the results table
    /// keeps the page size of the last run until the next Report.
    /// </summary>
    private string                    perPageStr      = "20";
    private uint                      perPage         = 20;
    private bool                      isProcessing;
    private string?                   progressMessage;
    private PluginResult?             result;
    /// <summary>
    /// The empty first heading sits over the "01."-style counter cell that HandleSubmit prepends to
    /// each result row. The list's count is also passed to Columns.GetRows.
    /// </summary>
    private static readonly List<string> ownHeadings =
        ["", "ID", "URL", "SELECTOR", "VALUE"];
    private static readonly List<string> ownExportExtraHeadings =
        ["CAPTURE", "TYPE"];
    /// <summary>
    /// Starts as the plugin's own headings and is replaced by the column-adjusted list after each
    /// run.
    /// </summary>
    private List<string>                   displayHeadings   = ownHeadings;
    private List<string>                          dimColumns = new() { "ID", "URL"   };
    private List<string>                   exportExtraHeadings = ownExportExtraHeadings;
    private List<List<string>>             displayRows       = new();
    /// <summary>
    /// Starts with one blank row. The list is kept non-empty because RemoveRow never removes index
    /// 0 and QueryRowsFromJsonArray adds a default row when nothing usable was stored.
    /// </summary>
    private List<QueryRowForm>          queryRows =
    [
        new(),
    ];
    /// <summary>
    /// Stays null until OnInitializedAsync finishes loading. SaveAutoform does nothing while it is
    /// null, so early change events are not saved.
    /// </summary>
    private PluginAutoform? _autoform;

    protected override async Task OnInitializedAsync()
    {
        // Defaults mirror the page's first render before the bag has been
        // consulted. PerPage rides alongside the queries list so the user's
        // last page-size choice persists too.
        var defaults = new JsonObject
        {
            ["perPageStr"] = "20",
        };

        // Loads the bag for this project and route, passing the defaults and the plugin's Version.
        _autoform = await PluginAutoform.LoadAsync(
            (uint)ProjectId,
            "/reports/scraper/",
            defaults,
            new ScraperPlugin().Version);

        // Falls back to "20" when the bag has no perPageStr entry.
        perPageStr = _autoform.GetString("perPageStr", "20");

        var storedQueries = _autoform.GetJsonArray("queries");
        // An empty stored array leaves the initial single blank row in place.
        if (storedQueries.Count > 0)
        {
            queryRows = QueryRowsFromJsonArray(storedQueries);
        }
    }

    /// <summary>
    /// Writes both keys before saving with the page url and title as metadata. It runs after every
    /// add, remove and bound change, so the bag tracks the form edit by edit.
    /// </summary>
    private async Task SaveAutoform()
    {
        if (_autoform is null) { return; }

        _autoform.Set("perPageStr", perPageStr);
        _autoform.SetJsonArray("queries", QueryRowsToJsonArray());

        var metadata = new JsonObject
        {
            ["url"]   = "/reports/scraper/",
            ["title"] = "Scraper",
        };

        await _autoform.SaveAsync(metadata);
    }

    /// <summary>
    /// Serialises rows in order, including rows with blank selectors, so an unfinished row survives
    /// a reload even though HandleSubmit skips it.
    /// </summary>
    private JsonArray QueryRowsToJsonArray()
    {
        var arr = new JsonArray();

        foreach (var r in queryRows)
        {
            arr.Add(new JsonObject
            {
                ["type"]     = r.Type,
                ["capture"]  = r.Capture,
                ["selector"] = r.Selector,
            });
        }

        return arr;
    }

    /// <summary>
    /// Skips array entries that are not objects and fills each missing key with the QueryRowForm
    /// default. For example, [{"type":"Css"}] gives one row with type Css, capture Text and an
    /// empty selector.
    /// </summary>
    private static List<QueryRowForm> QueryRowsFromJsonArray(JsonArray arr)
    {
        var rows = new List<QueryRowForm>();

        foreach (var node in arr)
        {
            if (node is not JsonObject j) continue;

            rows.Add(new QueryRowForm
            {
                Type     = j["type"]?.GetValue<string>()     ?? "Xpath",
                Capture  = j["capture"]?.GetValue<string>()  ?? "Text",
                Selector = j["selector"]?.GetValue<string>() ?? "",
            });
        }

        // Guarantees at least one row, since the first row carries the add button.
        if (rows.Count == 0)
        {
            rows.Add(new QueryRowForm());
        }

        return rows;
    }

    private async Task AddRow()
    {
        // Caps the form at ten rows. The new row copies the last row's Type and Capture but starts
        // with an empty selector.
        if (queryRows.Count >= 10) { return; }

        var lastRow = queryRows[^1];
        queryRows.Add(new QueryRowForm { Type = lastRow.Type, Capture = lastRow.Capture });
        await SaveAutoform();
    }

    private async Task RemoveRow(int idx)
    {
        // Index 0 is never removed, which keeps the row with the add button. Out-of-range indexes
        // are ignored, but the bag is still saved.
        if (idx > 0 && idx < queryRows.Count)
        {
            queryRows.RemoveAt(idx);
        }
        await SaveAutoform();
    }

    /// <summary>
    /// Shows a sample selector for each query type. Any other type gets an empty placeholder.
    /// </summary>
    private static string GetPlaceholder(string type) => type switch
    {
        "Regex" => "/<h1>(.+?)</h1>/",
        "Css"   => "h1",
        "Xpath" => "//h1",
        _       => "",
    };

    private async Task HandleSubmit()
    {
        // Clears the previous result and hides the table, then renders and waits for paint so the
        // progress message shows before the scrape starts.
        isProcessing    = true;
        progressMessage = "Scraping…";
        result          = null;
        displayRows     = new List<List<string>>();
        StateHasChanged();
        await PluginBase.WaitForUiPaint();

        try
        {
            // A value that does not parse falls back to 20. For example, "abc" gives 20 and "50"
            // gives 50.
            perPage = uint.TryParse(perPageStr, out var per) ? per : 20;
            // Drops rows with a blank or whitespace-only selector. Regex rows are forced to Text
            // capture whatever their stored Capture says, which matches the disabled Capture
            // select in the form. Enum.Parse throws on an unknown name, and the finally block
            // still resets the processing state.
            var queries = queryRows.Where(r => !string.IsNullOrWhiteSpace(r.Selector))
                .Select(r => new ScraperQueryRow
                {
                    Type = Enum.Parse<ScraperQueryType>(r.Type, ignoreCase: true),
                    Capture = r.Type == "Regex"
                        ? ScraperCaptureType.Text
                        : Enum.Parse<ScraperCaptureType>(r.Capture, ignoreCase: true),
                    Selector = r.Selector,
                })
                .ToList();

            var scraper = new ScraperPlugin
            {
                ProjectId = (uint)ProjectId,
                Queries   = queries,
                PerPage   = perPage,
            };

            // The progress handler updates the message and schedules a re-render through
            // InvokeAsync, so it can be raised outside the component's render context. The
            // returned task is discarded.
            scraper.OnProgress += msg =>
            {
                progressMessage = msg;
                _ = InvokeAsync(StateHasChanged);
            };

            result = await scraper.Process();

            // Prepends a counter of at least two digits: index 0 becomes "01.", index 9 becomes
            // "10." and index 99 becomes "100.".
            var ownRows = result.Rows
                .Select((row, i) => new List<string> { $"{i + 1:D2}." }.Concat(row).ToList())
                .ToList();

            // Loads the project's column settings, which produce the final headings, the extra
            // export headings and the rows. GetRows gets the five own headings' count and 1.
            var columns = await Auxiliary.Columns.Load((uint)ProjectId);
            displayHeadings           = columns.GetHeadings(ownHeadings);
            exportExtraHeadings       = columns.GetExportExtraHeadings(ownExportExtraHeadings);
            displayRows               = columns.GetRows(ownRows, ownHeadings.Count, 1);
        }
        finally
        {
            // Runs even when the scrape throws, so the Report button is enabled again. In that
            // case result stays null and no table is shown.
            isProcessing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Does by hand what a bind on the change event would do, and also saves the bag after the
    /// setter runs. It uses two sequence numbers, so each caller leaves a gap before its next
    /// number.
    /// </summary>
    private void AddSavedBinding(RenderTreeBuilder builder, int sequence, string value, Action<string> setter)
    {
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder(this, async (string? changed) =>
        {
            setter(changed!);
            await SaveAutoform();
        }, value));
        // Marks value as an attribute the element updates itself, so the renderer treats the
        // user's edit as the current value.
        builder.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// Uses three consecutive sequence numbers for the option element, its value and its text.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenElement(sequence, "option");
        builder.AddAttribute(sequence + 1, "value", value);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers are constants, so every row in the loop reuses the numbers from 8 to 69.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "main__form");

        builder.OpenElement(2, "form");
        builder.AddAttribute(3, "class", "main__form__scraper");
        builder.AddAttribute(4, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmit));
        builder.AddEventPreventDefaultAttribute(5, "onsubmit", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "main__form__scraper__rows");

        for (var i = 0; i < queryRows.Count; i++)
        {
            // Copies the index so that each row's delete lambda keeps its own value instead of the
            // loop variable.
            var idx = i;
            var row = queryRows[idx];

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "main__form__scraper__row");

            builder.OpenElement(10, "label");
            builder.AddMarkupContent(11, "<span>Type</span> ");
            builder.OpenElement(12, "select");
            builder.AddAttribute(13, "name", $"query-type-{idx}");
            AddSavedBinding(builder, 14, row.Type, v => row.Type = v);
            AddOption(builder, 16, "Regex", "Regex");
            builder.AddMarkupContent(19, " ");
            AddOption(builder, 20, "Xpath", "XPath");
            builder.AddMarkupContent(23, " ");
            AddOption(builder, 24, "Css", "CSS");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(27, " ");

            builder.OpenElement(28, "label");
            builder.AddMarkupContent(29, "<span>Capture</span> ");
            builder.OpenElement(30, "select");
            // Regex queries always capture Text, so the capture choice is disabled for them.
            builder.AddAttribute(31, "disabled", row.Type == "Regex");
            AddSavedBinding(builder, 32, row.Capture, v => row.Capture = v);
            AddOption(builder, 34, "Text", "Text");
            builder.AddMarkupContent(37, " ");
            AddOption(builder, 38, "Html", "HTML");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(41, " ");

            builder.OpenElement(42, "label");
            builder.AddMarkupContent(43, "<span>Selector</span> ");
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "type", "text");
            builder.AddAttribute(46, "name", $"selector-{idx}");
            // Gives each query type its own autocomplete token, so regex, XPath and CSS selectors
            // get separate suggestion lists.
            builder.AddAttribute(47, "autocomplete", "scraper-selector-" + row.Type.ToLower());
            builder.AddAttribute(48, "placeholder", GetPlaceholder(row.Type));
            builder.AddAttribute(49, "spellcheck", "false");
            builder.AddAttribute(50, "autocorrect", "off");
            builder.AddAttribute(51, "autocapitalize", "off");
            AddSavedBinding(builder, 52, row.Selector, v => row.Selector = v);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(54, " ");

            builder.OpenElement(55, "div");
            // Only the first row shows the add button, and every later row shows a delete button
            // for its own index.
            if (idx == 0)
            {
                builder.OpenElement(56, "button");
                builder.AddAttribute(57, "type", "button");
                builder.AddAttribute(58, "title", "Add query");
                builder.AddAttribute(59, "class", "add buttons__button icon");
                builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
                builder.AddMarkupContent(61, "<span class=\"reader\">Add Query</span>");
                builder.AddMarkupContent(62, "<span class=\"icon\" aria-hidden=\"true\">+</span>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(63, "button");
                builder.AddAttribute(64, "type", "button");
                builder.AddAttribute(65, "title", "Delete query");
                builder.AddAttribute(66, "class", "delete buttons__button icon");
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRow(idx)));
                builder.AddMarkupContent(68, "<span class=\"reader\">Delete Query</span>");
                builder.AddMarkupContent(69, "<span class=\"icon\" aria-hidden=\"true\">#</span>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(70, " ");

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "main__form__scraper__submission");

        builder.OpenElement(73, "label");
        builder.AddMarkupContent(74, "<span>Per Page</span> ");
        builder.OpenElement(75, "select");
        AddSavedBinding(builder, 76, perPageStr, v => perPageStr = v);
        AddOption(builder, 78, "5", "5");
        builder.AddMarkupContent(81, " ");
        AddOption(builder, 82, "10", "10");
        builder.AddMarkupContent(85, " ");
        AddOption(builder, 86, "20", "20");
        builder.AddMarkupContent(89, " ");
        AddOption(builder, 90, "50", "50");
        builder.AddMarkupContent(93, " ");
        AddOption(builder, 94, "100", "100");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(97, " ");

        builder.OpenElement(98, "div");
        builder.OpenElement(99, "button");
        builder.AddAttribute(100, "type", "submit");
        builder.AddAttribute(101, "class", "submit cta");
        // Disables Report while a scrape is running, so a second submit cannot start another one.
        builder.AddAttribute(102, "disabled", isProcessing);
        builder.AddContent(103, "Report");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        if (isProcessing)
        {
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "main__form__message");
            builder.AddContent(106, progressMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Shows the table only after a run completes, because HandleSubmit sets result to null at
        // the start of each run.
        if (result != null)
        {
            builder.OpenComponent<Shared.PluginResultsTable>(107);
            builder.AddComponentParameter(108, "Headings", displayHeadings);
            builder.AddComponentParameter(109, "Rows", displayRows);
            builder.AddComponentParameter(110, "PerPage", perPage);
            builder.AddComponentParameter(111, "Header", "<h2><span class=\"keywords\">Scraper Results</span></h2>");
            // Keys the export session by project and the "scraper" name.
            builder.AddComponentParameter(112, "ExportSessionKey", Utils.ExportSessions.TableKey((uint)ProjectId, "scraper"));
            builder.AddComponentParameter(113, "DimSameAsLastColumns", dimColumns);
            // Sorts results by ID and then by VALUE, both ascending.
            builder.AddComponentParameter(114, "PrimarySortHeading", "ID");
            builder.AddComponentParameter(115, "PrimarySortAscending", true);
            builder.AddComponentParameter(116, "SecondarySortHeading", "VALUE");
            builder.AddComponentParameter(117, "SecondarySortAscending", true);
            builder.AddComponentParameter(118, "ExportExtraHeadings", exportExtraHeadings);
            builder.CloseComponent();
        }
    }
}
