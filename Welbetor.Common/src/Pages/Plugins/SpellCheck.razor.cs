/*
 * Renders a spell-check report page: a form whose language, page-size and ignore options are
 * stored through PluginAutoform, an editable ignore dictionary, and a results table filled by
 * SpellCheckPlugin. Submitting runs the plugin, loads the project's auxiliary columns and builds
 * display rows that start with a row number. Adding a term to the dictionary removes its rows and
 * places a highlight cursor where the term sat in the active three-level sort. The cursor takes
 * two render passes: the first moves the table to the right page and the second scrolls to the
 * marked row. Option changes and dictionary updates are saved as they happen.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welbetor.Pages.Plugins.Shared;
using Welbetor.ViewModels.PluginViewModels;
using Welbetor.Auxiliary;
using Welbetor.Utils;

namespace Welbetor.Pages.Plugins;

/// <summary>
/// All page state lives in fields; event handlers change it and BuildRenderTree reads it on each
/// render.
/// </summary>
public class SpellCheck : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter] public int ProjectId { get; set; }

    /// <summary>
    /// Index 0 is the display row number, so TERM is index 2; AddToDictionary, the row filter and
    /// the CONTEXT template all read the term as row[2].
    /// </summary>
    private static readonly List<string> ownHeadings = new()
        { "", "ID", "TERM", "CNT", "TOT", "CONTEXT", "URL" };

    /// <summary>
    /// BuildDisplayRows replaces this with headings that include auxiliary columns;
    /// CursorBelongsBefore finds sort columns by name in this list.
    /// </summary>
    private List<string> tableHeadings = ownHeadings;
    private List<string> exportExtraHeadings = new();
    /// <summary>
    /// Stays Columns.None until a report has run; each submit reloads it for the project.
    /// </summary>
    private Columns auxiliaryColumns = Columns.None;

    private bool isProcessing;
    private string? progressMessage;
    private string? errorMessage;
    private PluginResult? result;

    // Report options
    private string language = "en_US";
    /// <summary>
    /// perPageStr is the bound and saved select value; perPage is parsed from it only on submit, so
    /// a new selection affects the next report, not the one shown.
    /// </summary>
    private string perPageStr = "20";
    private uint perPage = 20;
    private bool ignoreNumbers = true;
    private bool ignorePunctuation = true;

    // Dictionary editor
    private bool showDictionary;
    /// <summary>
    /// Newline-joined view of ignoredTerms; textarea edits change only this string until Update is
    /// pressed.
    /// </summary>
    private string dictionaryText = "";
    /// <summary>
    /// Persisted under the root key "ignored" and passed to the plugin as its ignore list.
    /// </summary>
    private List<string> ignoredTerms = new();

    // Results display
    private List<List<string>> displayRows = new();
    /// <summary>
    /// Mirrors the table's sort so cursor placement matches the order the table shows.
    /// </summary>
    private string primarySort = "TERM";
    private bool primaryAscending = true;
    private string secondarySort = "ID";
    private bool secondaryAscending = true;
    /// <summary>
    /// Tertiary sort is fixed; HandleSortChanged updates only primary and secondary.
    /// </summary>
    private string tertiarySort = "TERM";
    private bool tertiaryAscending = true;

    /// <summary>
    /// Null until OnInitializedAsync finishes loading; SaveAutoform does nothing while it is null.
    /// </summary>
    private PluginAutoform? autoform;

    /// <summary>
    /// Jumps the results table to the page containing the cursor term.
    /// </summary>
    private void NavigateToCursor()
    {
        // Needs both the captured table reference and a pending cursor row.
        if (resultsTable is null || cursorRow is null) return;

        // Uses the whole sorted data set, not only the visible page.
        var fullSorted = resultsTable.GetSortedRows();
        if (fullSorted.Count == 0)
        {
            // With no rows, clearing the cursor stops GetRowClass from marking anything.
            cursorRow = null;
            return;
        }

        // Find the index of the first insertion point in the FULL sorted data.
        // The selected row does not need to be in fullSorted for this to work.
        int found = fullSorted.Count - 1;
        // Takes the first row the cursor sorts before; if there is none, found stays at the last
        // index, so the last page is shown.
        for (int i = 0; i < fullSorted.Count; i++)
        {
            if (CursorBelongsBefore(fullSorted[i]))
            {
                found = i;
                break;
            }
        }

        // perPageStr "0" parses to 0, so zero falls back to 20 to avoid dividing by zero.
        int effectivePer = perPage > 0 ? (int)perPage : 20;
        // Rounds down to the start of a page: found 45 with 20 per page gives 45 / 20 = 2, so the
        // offset is 40, the third page.
        resultsTable.SetResultsOffset((found / effectivePer) * effectivePer);
    }

    // Row that should receive the highlight cursor; null when no cursor is pending.
    private List<string>? cursorRow;
    /// <summary>
    /// Ensures only the first qualifying row in render order gets the cursor class in a pass.
    /// </summary>
    private bool cursorDeployed; // true once the cursor row has been applied
    // When true, the next render pass should scroll to the cursor element.
    private bool scrollPending;

    // When true, the next render pass should navigate the table to the page containing the cursor.
    // Deferred so the component re-renders with the reordered dictionary before updating the table.
    private bool cursorPending;

    // Reference to the results table, used to navigate to the page containing the cursor term.
    private PluginResultsTable? resultsTable;

    /// <summary>
    /// Loads saved options for this project and report path, with defaults and the plugin version;
    /// each read below falls back to the same defaults.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var defaults = new JsonObject
        {
            ["language"]         = "en_US",
            ["perPageStr"]       = "20",
            ["ignoreNumbers"]    = true,
            ["ignorePunctuation"] = true
        };
        autoform = await PluginAutoform.LoadAsync((uint)ProjectId, "/reports/spellcheck/", defaults, new SpellCheckPlugin().Version);
        language           = autoform.GetString("language", "en_US");
        perPageStr         = autoform.GetString("perPageStr", "20");
        ignoreNumbers      = autoform.GetBool("ignoreNumbers", true);
        ignorePunctuation  = autoform.GetBool("ignorePunctuation", true);
        ignoredTerms       = autoform.GetRootStringList("ignored");
    }

    /// <summary>
    /// Writes every option and the dictionary back, then saves them with the report's url and
    /// title.
    /// </summary>
    private async Task SaveAutoform()
    {
        if (autoform == null) return;
        autoform.Set("language",          language);
        autoform.Set("perPageStr",        perPageStr);
        autoform.Set("ignoreNumbers",     ignoreNumbers);
        autoform.Set("ignorePunctuation", ignorePunctuation);
        autoform.SetRootStringList("ignored", ignoredTerms);
        var meta = new JsonObject
        {
            ["url"]   = "/reports/spellcheck/",
            ["title"] = "Spell Check"
        };
        await autoform.SaveAsync(meta);
    }

    private async Task OnLanguageChanged()
    {
        // "more_options" is a sentinel entry: it opens an external page and resets the select to
        // en_US without saving.
        if (language == "more_options")
        {
            await Openers.ExternalUrl("https://spellcheck-vendor.example/plugins/spell-check-intl/");
            language = "en_US";
            return;
        }
        await SaveAutoform();
    }

    /// <summary>
    /// Receives the table's sort choice so cursor comparisons follow the order the user picked.
    /// </summary>
    private void HandleSortChanged((string prim, bool primAsc, string sec, bool secAsc) e)
    {
        primarySort        = e.prim;
        primaryAscending   = e.primAsc;
        secondarySort      = e.sec;
        secondaryAscending = e.secAsc;
        cursorRow          = null; // user sort supersedes cursor positioning
    }

    // Marks the row that should receive the highlight cursor.
    private string GetRowClass(List<string> row)
    {
        // Called by the table for each rendered row; after the first match in a pass, every later
        // row gets "".
        if (cursorRow == null || cursorDeployed)
            return "";

        // Rows render in sorted order, so the first row the cursor sorts before is where the
        // removed term sat.
        if (CursorBelongsBefore(row))
        {
            cursorDeployed = true; // mark as used by this render pass
            return "cursor";
        }

        return "";
    }

    /// <summary>
    /// Returns true when cursorRow should sort BEFORE `row` with the active 3-level sort.
    /// Uses numeric comparison when both values parse as numbers.
    /// </summary>
    private bool CursorBelongsBefore(List<string> row)
    {
        // Compares cursorRow against row by primary, secondary and then tertiary column, stopping
        // at the first level that differs.
        if (cursorRow == null) return false;

        // IndexOf returns -1 for a heading that is not present; such a column, or a cell beyond
        // the row's length, compares as "".
        int pIdx = tableHeadings.IndexOf(primarySort);
        int sIdx = tableHeadings.IndexOf(secondarySort);
        int tIdx = tableHeadings.IndexOf(tertiarySort);

        string cp = pIdx >= 0 && cursorRow.Count > pIdx ? cursorRow[pIdx] : "";
        string cs = sIdx >= 0 && cursorRow.Count > sIdx ? cursorRow[sIdx] : "";
        string ct = tIdx >= 0 && cursorRow.Count > tIdx ? cursorRow[tIdx] : "";
        string rp = pIdx >= 0 && row.Count > pIdx ? row[pIdx] : "";
        string rs = sIdx >= 0 && row.Count > sIdx ? row[sIdx] : "";
        string rt = tIdx >= 0 && row.Count > tIdx ? row[tIdx] : "";

        int pCmp = CompareValues(cp, rp, primaryAscending);
        // Only equal primary values move on to the secondary level.
        if (pCmp < 0) return true;
        if (pCmp > 0) return false;

        // With no secondary or tertiary column present, a primary tie counts as before.
        if (sIdx < 0 && tIdx < 0) return true;

        int sCmp = sIdx >= 0 ? CompareValues(cs, rs, secondaryAscending) : 0;
        if (sCmp < 0) return true;
        if (sCmp > 0) return false;

        if (tIdx < 0) return true;

        // A tie on all three levels counts as before, so the cursor lands on the first equal row.
        return CompareValues(ct, rt, tertiaryAscending) <= 0;
    }

    /// <summary>
    /// Returns a negative value when cursorVal sorts before rowVal in the given direction.
    /// </summary>
    private static int CompareValues(string cursorVal, string rowVal, bool ascending)
    {
        // Numeric when both sides parse as numbers
        bool cursorIsNum = double.TryParse(cursorVal, NumberStyles.Any, CultureInfo.InvariantCulture, out double cNum);
        bool rowIsNum    = double.TryParse(rowVal,    NumberStyles.Any, CultureInfo.InvariantCulture, out double rNum);

        // Numbers compare by value: "9" against "10" gives -1, so "9" comes first, while an
        // ordinal string comparison would put "10" first. Other values compare ordinally, ignoring
        // case.
        int cmp = (cursorIsNum && rowIsNum)
            ? cNum.CompareTo(rNum)
            : string.Compare(cursorVal, rowVal, StringComparison.OrdinalIgnoreCase);

        // Descending order negates the result, so "9" against "10" gives 1.
        return ascending ? cmp : -cmp;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Set by AddToDictionary; the render without the removed rows has now finished.
        if (cursorPending)
        {
            // Dictionary is now sorted and rendered; jump the table to the right page.
            cursorPending = false;
            NavigateToCursor();
            // Trigger another render so GetRowClass gets called on the new page's rows.
            cursorDeployed = false;
            scrollPending  = true;
            // Forces the second pass; scrolling waits until that pass has rendered the marked row.
            StateHasChanged();
            return;
        }

        if (scrollPending)
        {
            scrollPending  = false;
            // Calls the page's scrollToElement function with "cursor" once the marked row is in
            // the DOM.
            await JS.InvokeVoidAsync("scrollToElement", "cursor");
            // Clearing the cursor keeps later renders from marking a row again.
            cursorRow      = null;
            cursorDeployed = false;
        }
    }

    // -------------------------------------------------------------------------
    // IGNORE DICTIONARY
    // -------------------------------------------------------------------------

    private void RefreshDictionaryText()
    {
        // Sorts ignoredTerms in place, ignoring case, so the saved list is kept in that order too.
        ignoredTerms.Sort(StringComparer.OrdinalIgnoreCase);
        dictionaryText = string.Join("\n", ignoredTerms);
    }

    private void ToggleDictionary()
    {
        // Opening rebuilds the text from ignoredTerms, which discards textarea edits made before a
        // Cancel.
        showDictionary = !showDictionary;
        if (showDictionary)
            RefreshDictionaryText();
    }

    /// <summary>
    /// Only hides the editor; ignoredTerms stays as it was.
    /// </summary>
    private void CloseDictionary() => showDictionary = false;

    private async Task UpdateDictionary()
    {
        // Trimming each line also strips a trailing '\r' from CRLF input; blank lines are dropped
        // and duplicates are kept.
        var raw = dictionaryText.Trim();
        ignoredTerms = string.IsNullOrEmpty(raw)
            ? new List<string>()
            : raw.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                 .Select(t => t.Trim())
                 .Where(t => !string.IsNullOrEmpty(t))
                 .ToList();
        RefreshDictionaryText();
        showDictionary = false;
        // Saves the new list at once; it applies to the next report run.
        await SaveAutoform();
    }

    private async Task AddToDictionary(List<string> clickedRow)
    {
        // Reads the term from the TERM column; a row too short or with an empty term is ignored.
        string term = clickedRow.Count > 2 ? clickedRow[2] : "";
        if (string.IsNullOrEmpty(term)) return;

        // Contains compares case-sensitively, while the row filter below ignores case.
        if (!ignoredTerms.Contains(term))
        {
            ignoredTerms.Add(term);
            RefreshDictionaryText();
        }

        // A copy keeps the cursor values after displayRows is replaced.
        cursorRow     = new List<string>(clickedRow); // non-null clone — signals CursorBelongsBefore
        cursorDeployed = false;
        cursorPending  = true; // render now (removing row); navigate on next pass
        // Removes every row whose term matches ignoring case; rows with two cells or fewer are
        // kept.
        displayRows = displayRows.Where(r => r.Count <= 2 || !string.Equals(r[2], term, StringComparison.OrdinalIgnoreCase)).ToList();
        await SaveAutoform();
    }

    // -------------------------------------------------------------------------
    // TABLE SETUP
    // -------------------------------------------------------------------------

    private void BuildDisplayRows()
    {
        // Prepend the 01. row-number column to each row and build the extra-column list.
        displayRows = result!.Rows.Select((row, i) => new List<string>
        {
            $"{i + 1:D2}.",         // display-only sequential number
            row[0],
            row[1],
            row[2],
            row[3],
            row[4],
            row[5]
        }).ToList();

        // Merges the project's auxiliary columns into the headings, the export headings and the
        // rows.
        tableHeadings     = auxiliaryColumns.GetHeadings(ownHeadings);
        exportExtraHeadings = auxiliaryColumns.GetExportExtraHeadings();
        displayRows       = auxiliaryColumns.GetRows(displayRows, ownHeadings.Count, 1);
    }

    private static string HighlightTerm(string context, string term)
    {
        // A null context returns "", and an empty term returns the encoded context without
        // highlighting.
        if (string.IsNullOrEmpty(context) || string.IsNullOrEmpty(term))
            return System.Net.WebUtility.HtmlEncode(context ?? "");

        // Encoding before wrapping means the only markup in the output is the added strong tags.
        string safe = System.Net.WebUtility.HtmlEncode(context);
        string safeTerm = System.Net.WebUtility.HtmlEncode(term);
        // Each match, ignoring case, is replaced with the term's own casing: context "Teh cat"
        // with term "teh" gives "<strong>teh</strong> cat".
        return safe.Replace(safeTerm,
            "<strong>" + safeTerm + "</strong>",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cell renderers keyed by heading, passed to the results table as CellTemplates.
    /// </summary>
    private Dictionary<string, RenderFragment<(string Id, string Value, List<string> Row)>> cellTemplates = null!;

    protected override void OnInitialized()
    {
        // Built at initialization because the templates capture this component for their event
        // callbacks.
        cellTemplates = new()
        {
            ["TERM"] = ctx => builder =>
            {
                builder.AddMarkupContent(148, "\n");
                builder.OpenElement(149, "strong");
                builder.AddContent(150, ctx.Value);
                builder.CloseElement();
                builder.AddMarkupContent(151, "\n<br>\n");
                builder.OpenElement(152, "button");
                builder.AddAttribute(153, "class", "buttons__button text");
                // The button adds this row's term to the dictionary and starts cursor placement.
                builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await AddToDictionary(ctx.Row)));
                builder.AddMarkupContent(155, "<span aria-hidden=\"true\">+</span> Dictionary\n");
                builder.CloseElement();
                builder.AddMarkupContent(156, "\n");
            },
            ["CONTEXT"] = ctx => builder =>
            {
                // MarkupString outputs HTML as-is; HighlightTerm has already encoded the text.
                builder.AddContent(157, new MarkupString(HighlightTerm(ctx.Value, ctx.Row[2])));
            }
        };
    }

    private async Task HandleSubmit()
    {
        // Resets results, errors and cursor state so nothing from an earlier run shows.
        isProcessing  = true;
        progressMessage = "Checking spelling…";
        errorMessage  = null;
        result        = null;
        displayRows   = new();
        // Clear all cursor state so the new results start clean.
        cursorRow         = null;
        cursorDeployed    = false;
        // Sort is reset to TERM then ID; tertiary is unchanged.
        primarySort       = "TERM";
        primaryAscending  = true;
        secondarySort     = "ID";
        secondaryAscending = true;
        StateHasChanged();
        // Lets the progress message paint before the plugin work begins.
        await PluginBase.WaitForUiPaint();

        try
        {
            // Text that does not parse falls back to 20; "0" parses to 0, which NavigateToCursor
            // treats as 20.
            perPage = uint.TryParse(perPageStr, out uint pp) ? pp : 20u;

            var plugin = new SpellCheckPlugin
            {
                ProjectId         = (uint)ProjectId,
                Language          = language,
                PerPage           = perPage,
                IgnoreNumbers     = ignoreNumbers,
                IgnorePunctuation = ignorePunctuation,
                Ignored           = ignoredTerms
            };

            // Each progress message waits for a paint, then re-renders through InvokeAsync on the
            // renderer's dispatcher.
            plugin.OnProgress += async msg =>
            {
                progressMessage = msg;
                await PluginBase.WaitForUiPaint(); // ensure browser has painted before next blocking step
                await InvokeAsync(StateHasChanged);
            };

            result = await plugin.Process();

            // The plugin reports analysis errors through the "error" entry in Extra rather than by
            // throwing.
            if (result.Extra.TryGetValue("error", out string? analysisError))
            {
                errorMessage = analysisError;
                result       = null;
                return;
            }

            auxiliaryColumns = await Columns.Load((uint)ProjectId);

            BuildDisplayRows();
        }
        catch (Exception ex)
        {
            // Unwrap inner exceptions and show the innermost message
            while (ex.InnerException is not null) ex = ex.InnerException;
            // Falls back to the exception type name when the innermost message is empty.
            errorMessage = string.IsNullOrEmpty(ex.Message) ? ex.GetType().Name : ex.Message;
            result       = null;
        }
        finally
        {
            // Runs on success, error and early return, so the Report button is always re-enabled.
            isProcessing = false;
            StateHasChanged();
        }
    }

    // -------------------------------------------------------------------------
    // LAYOUT
    // -------------------------------------------------------------------------

    private static void AddOption(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        // Uses sequence, sequence + 1 and sequence + 2, so callers step by four and give the
        // fourth number to the newline markup: 12, 13 and 14 here, then 15.
        builder.OpenElement(sequence, "option");
        builder.AddAttribute(sequence + 1, "value", value);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "main__form");

        // Report form
        __builder.OpenElement(2, "form");
        __builder.AddAttribute(3, "class", "main__form__spellcheck");
        // Submit runs HandleSubmit; the next line stops the browser's default form submission.
        __builder.AddAttribute(4, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmit));
        __builder.AddEventPreventDefaultAttribute(5, "onsubmit", true);

        __builder.OpenElement(6, "label");
        __builder.AddAttribute(7, "class", "main__form__spellcheck__language");
        __builder.AddMarkupContent(8, "<span>Language</span>\n");
        __builder.OpenElement(9, "select");
        // Two-way binding: the select shows language, and a change stores the value before
        // OnLanguageChanged checks it.
        __builder.AddAttribute(10, "value", BindConverter.FormatValue(language));
        __builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            language = value;
            await OnLanguageChanged();
        }, language));
        __builder.SetUpdatesAttributeName("value");
        AddOption(__builder, 12, "en_US", "English (US)");
        __builder.AddMarkupContent(15, "\n");
        AddOption(__builder, 16, "en_GB", "English (UK)");
        __builder.AddMarkupContent(19, "\n");
        AddOption(__builder, 20, "en_AU", "English (AU)");
        __builder.AddMarkupContent(23, "\n");
        AddOption(__builder, 24, "more_options", "More options");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\n");

        __builder.OpenElement(28, "label");
        __builder.AddAttribute(29, "class", "main__form__spellcheck__perpage");
        __builder.AddMarkupContent(30, "<span>Per Page</span>\n");
        __builder.OpenElement(31, "select");
        // A new page size is saved but takes effect only on the next submit.
        __builder.AddAttribute(32, "value", BindConverter.FormatValue(perPageStr));
        __builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            perPageStr = value;
            await SaveAutoform();
        }, perPageStr));
        __builder.SetUpdatesAttributeName("value");
        AddOption(__builder, 34, "5", "5");
        __builder.AddMarkupContent(37, "\n");
        AddOption(__builder, 38, "10", "10");
        __builder.AddMarkupContent(41, "\n");
        AddOption(__builder, 42, "20", "20");
        __builder.AddMarkupContent(45, "\n");
        AddOption(__builder, 46, "50", "50");
        __builder.AddMarkupContent(49, "\n");
        AddOption(__builder, 50, "100", "100");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\n");

        __builder.OpenElement(54, "div");
        __builder.AddAttribute(55, "class", "main__form__spellcheck__button");
        __builder.OpenElement(56, "button");
        __builder.AddAttribute(57, "type", "submit");
        __builder.AddAttribute(58, "class", "submit cta");
        // Disabled while a report runs, which blocks a second submit.
        __builder.AddAttribute(59, "disabled", isProcessing);
        __builder.AddContent(60, "Report");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(61, "\n");

        __builder.OpenElement(62, "div");
        __builder.AddAttribute(63, "class", "main__form__spellcheck__ignores");
        __builder.AddMarkupContent(64, "<div class=\"main__form__spellcheck__ignores__description\">Ignore terms containing</div>\n");

        __builder.OpenElement(65, "label");
        __builder.OpenElement(66, "span");
        __builder.AddAttribute(67, "class", "checkbox");
        __builder.OpenElement(68, "input");
        __builder.AddAttribute(69, "type", "checkbox");
        __builder.AddAttribute(70, "checked", BindConverter.FormatValue(ignoreNumbers));
        // Each checkbox change saves at once; the plugin reads it on the next report.
        __builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, async (bool value) =>
        {
            ignoreNumbers = value;
            await SaveAutoform();
        }, ignoreNumbers));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();
        __builder.AddMarkupContent(72, "\n<span class=\"checkbox__tick\"></span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(73, "\n");
        __builder.AddMarkupContent(74, "<span class=\"checkbox__text\">Numbers</span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(75, "\n");

        __builder.OpenElement(76, "label");
        __builder.OpenElement(77, "span");
        __builder.AddAttribute(78, "class", "checkbox");
        __builder.OpenElement(79, "input");
        __builder.AddAttribute(80, "type", "checkbox");
        __builder.AddAttribute(81, "checked", BindConverter.FormatValue(ignorePunctuation));
        __builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder(this, async (bool value) =>
        {
            ignorePunctuation = value;
            await SaveAutoform();
        }, ignorePunctuation));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();
        __builder.AddMarkupContent(83, "\n<span class=\"checkbox__tick\"></span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(84, "\n");
        __builder.AddMarkupContent(85, "<span class=\"checkbox__text\">Punctuation</span>");
        __builder.CloseElement();
        __builder.CloseElement();

        // Shows the innermost exception message or the plugin's error text.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            __builder.OpenElement(86, "div");
            __builder.AddAttribute(87, "class", "main__form__spellcheck__errors show");
            __builder.OpenElement(88, "div");
            __builder.AddAttribute(89, "class", "field__messages field__messages--error");
            __builder.OpenElement(90, "div");
            __builder.AddAttribute(91, "class", "field__message");
            __builder.AddContent(92, errorMessage);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (isProcessing)
        {
            __builder.OpenElement(93, "div");
            __builder.AddAttribute(94, "class", "main__form__message");
            __builder.AddContent(95, progressMessage);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(96, "\n\n");

        // Dictionary editor
        __builder.OpenElement(97, "div");
        __builder.AddAttribute(98, "class", "main__form__actions");
        __builder.OpenElement(99, "div");
        __builder.AddAttribute(100, "class", "main__form__actions__dictionary");
        __builder.OpenElement(101, "div");
        __builder.AddAttribute(102, "class", "main__form__actions__head");
        __builder.OpenElement(103, "a");
        __builder.AddAttribute(104, "class", "ulink");
        __builder.AddAttribute(105, "href", "#");
        __builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDictionary));
        __builder.AddEventPreventDefaultAttribute(107, "onclick", true);
        __builder.AddContent(108, "Edit Dictionary");
        __builder.CloseElement();

        // The badge shows the dictionary size only when it is not empty.
        if (ignoredTerms.Count > 0)
        {
            __builder.OpenElement(109, "span");
            __builder.AddAttribute(110, "class", "main__form__actions__count");
            __builder.AddContent(111, ignoredTerms.Count);
            __builder.CloseElement();
        }

        __builder.CloseElement();

        if (showDictionary)
        {
            __builder.OpenElement(112, "div");
            __builder.AddAttribute(113, "class", "main__form__actions__content");
            __builder.OpenElement(114, "textarea");
            __builder.AddAttribute(115, "spellcheck", "false");
            __builder.AddAttribute(116, "rows", "8");
            __builder.AddAttribute(117, "value", BindConverter.FormatValue(dictionaryText));
            // Only updates dictionaryText; ignoredTerms changes when Update runs UpdateDictionary.
            __builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
            {
                dictionaryText = value;
            }, dictionaryText));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(119, "\n");
            __builder.OpenElement(120, "div");
            __builder.AddAttribute(121, "class", "main__form__actions__content__buttons");
            __builder.OpenElement(122, "button");
            __builder.AddAttribute(123, "class", "buttons__button text");
            __builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDictionary));
            __builder.AddContent(125, "Cancel");
            __builder.CloseElement();
            __builder.AddMarkupContent(126, "\n");
            __builder.OpenElement(127, "button");
            __builder.AddAttribute(128, "class", "buttons__button text");
            // Update parses the textarea, closes the editor and saves the dictionary.
            __builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateDictionary));
            __builder.AddContent(130, "Update");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Results
        if (result != null)
        {
            // Rendered only after a successful run, because result is reset to null on every
            // error.
            __builder.OpenComponent<PluginResultsTable>(131);
            __builder.AddComponentParameter(132, "Headings", tableHeadings);
            __builder.AddComponentParameter(133, "Rows", displayRows);
            __builder.AddComponentParameter(134, "PerPage", perPage);
            __builder.AddComponentParameter(135, "Header", "<h2><span class=\"keywords\">Reviewing Results</span></h2>");
            __builder.AddComponentParameter(136, "ExportSessionKey", ExportSessions.TableKey((uint)ProjectId, "spellcheck"));
            __builder.AddComponentParameter(137, "CellTemplates", cellTemplates);
            // Lets the table ask for each row's class, which is how the cursor row gets marked.
            __builder.AddComponentParameter(138, "RowClass", (Func<List<string>, string>)GetRowClass);
            __builder.AddComponentParameter(139, "PrimarySortHeading", primarySort);
            __builder.AddComponentParameter(140, "PrimarySortAscending", primaryAscending);
            __builder.AddComponentParameter(141, "SecondarySortHeading", secondarySort);
            __builder.AddComponentParameter(142, "SecondarySortAscending", secondaryAscending);
            __builder.AddComponentParameter(143, "TertiarySortHeading", tertiarySort);
            __builder.AddComponentParameter(144, "TertiarySortAscending", tertiaryAscending);
            __builder.AddComponentParameter(145, "ExportExtraHeadings", exportExtraHeadings);
            __builder.AddComponentParameter(146, "OnSortChanged",
                EventCallback.Factory.Create<(string, bool, string, bool)>(this, HandleSortChanged));
            // The captured reference lets NavigateToCursor read the sorted rows and set the page
            // offset.
            __builder.AddComponentReferenceCapture(147, value => resultsTable = (PluginResultsTable)value);
            __builder.CloseComponent();
        }
    }

}
