/*
 * Renders a form that exports a project's resources as CSV, Excel, or WARC text or HTML, and keeps
 * the form's settings saved between visits. On initialisation it works out which spreadsheet
 * fields the project offers, restores the last saved settings through the autoform, and computes
 * an estimate. Each later change writes every setting back through SaveAutoform and refreshes the
 * estimate. Query text and checkbox edits are debounced through ScheduleEstimateUpdate, while
 * target and collection changes apply at once. Submitting builds the export with
 * Export.GenerateResults and passes it to a file save dialogue if one is registered.
 */
using System.Text.Json.Nodes;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Welbetor.ViewModels.PluginViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Welbetor.Pages.Plugins;

/// <summary>
/// Builds its markup by hand in BuildRenderTree; the private fields below serve both as render
/// state and as the values persisted through the autoform.
/// </summary>
public class Exporter : ComponentBase
{
    /// <summary>
    /// Cast to uint for every lookup: the auxiliary, the autoform, the project fetch and the
    /// estimate plugin.
    /// </summary>
    [Parameter]
    public int ProjectId { get; set; }

    /// <summary>
    /// The value is what gets stored and passed to Api.GetCollectionFromInput; the label is shown
    /// beside the radio button, and array order is radio order.
    /// </summary>
    private static readonly (string value, string label)[] collections =
    [
        ("page", "Pages"),
        ("asset", "Assets"),
        ("any", "Any")
    ];

    /// <summary>
    /// One of csv, xlsx, text or html from the select; any other value exports as Csv in
    /// HandleSubmit.
    /// </summary>
    private string target = "html";
    private string collection = "page";
    private string query = "";
    private bool external = false;
    private bool norobots = false;
    /// <summary>
    /// While true, the Export button is disabled and progressMessage is rendered under it.
    /// </summary>
    private bool isProcessing = false;
    private string progressMessage = "";
    private string estimateText = "";
    private string toggleLabel = "select all";
    /// <summary>
    /// Spreadsheet column names; the status and time defaults survive only when no saved fields
    /// exist.
    /// </summary>
    private HashSet<string> selectedFields = ["status", "time"];
    /// <summary>
    /// Starts with both data families off, so the first render has a list before OnInitializedAsync
    /// replaces it; each key is the field name shown and stored, each value its synopsis.
    /// </summary>
    private List<KeyValuePair<string, string>> resourceFields = Export.GetResourceFields(false, false);
    /// <summary>
    /// Belongs to the most recent debounced estimate; each new edit cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? estimateCts;

    /// <summary>
    /// Null until LoadAsync finishes; SaveAutoform returns early until then, so edits made during
    /// loading are not persisted.
    /// </summary>
    private PluginAutoform? _autoform;

    /// <summary>
    /// Only controls whether the field checkboxes render; selectedFields keeps its contents while
    /// they are hidden.
    /// </summary>
    private bool IsSpreadsheetTarget =>
        target is "csv" or "xlsx";

    /// <summary>
    /// The order matters: the field list must be final before saved fields are filtered against it,
    /// and the estimate must run after the saved query and flags are restored.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var auxiliary = new ResourcesAuxiliary();
        // The two flags report whether the project has search and analytics data; each one widens
        // the field list.
        var (hasSearch, hasAnalytics) = await auxiliary.GetFamilies((uint)ProjectId);

        resourceFields = Welbetor.Utils.Export.GetResourceFields(
            hasSearch,
            hasAnalytics);

        var defaults = new JsonObject { ["target"] = "html" };
        _autoform = await PluginAutoform.LoadAsync((uint)ProjectId, "/reports/exporter/", defaults, new ExporterPlugin().Version);

        // Each fallback matches its field's initial value, so a missing key leaves that part of
        // the form at its default.
        target = _autoform.GetString("target", "html");
        collection = _autoform.GetString("collection", "page");
        external = _autoform.GetBool("external", false);
        norobots = _autoform.GetBool("norobots", false);
        query = _autoform.GetString("query", "");

        var savedFields = _autoform.GetPiped("fields");
        // Saved field names are filtered against the fields available now, so a field saved when
        // the project had search or analytics data is dropped if those families are
        // gone; an empty saved list keeps the default status and time selection.
        if (savedFields.Count > 0)
        {
            // Because the Count check is on the saved list, an all-stale saved list yields an
            // empty selection, not the default; a saved name absent from resourceFields is simply
            // dropped.
            selectedFields = new HashSet<string>(
                savedFields.Where(saved => resourceFields.Any(f => f.Key == saved)));
            // Needed so the link text matches the restored selection rather than the default one.
            UpdateToggleLabel();
        }

        await UpdateEstimate();
    }

    /// <summary>
    /// Writes all six settings on every call, not only the one that changed, then saves them with
    /// the page's url and title as metadata.
    /// </summary>
    private async Task SaveAutoform()
    {
        if (_autoform == null) return;

        _autoform.Set("target", target);
        _autoform.Set("collection", collection);
        _autoform.Set("external", external);
        _autoform.Set("norobots", norobots);
        _autoform.Set("query", query);
        _autoform.SetPiped("fields", selectedFields);

        var meta = new JsonObject { ["url"] = "/reports/exporter/", ["title"] = "Exporter" };
        await _autoform.SaveAsync(meta);
    }

    /// <summary>
    /// Add and Remove on a HashSet ignore repeats, so a duplicate change event leaves the set
    /// unchanged; the estimate is not refreshed because it takes no field list.
    /// </summary>
    private async Task ToggleField(string field, bool selected)
    {
        if (selected) selectedFields.Add(field);
        else selectedFields.Remove(field);
        UpdateToggleLabel();
        await SaveAutoform();
    }

    /// <summary>
    /// If any available field is unselected, everything is selected; otherwise the set is cleared.
    /// For example, with 3 fields and 2 selected, all 3 become selected and the label turns to
    /// clear all; a second click empties the set.
    /// </summary>
    private async Task ToggleAllFields()
    {
        if (resourceFields.Any(f => !selectedFields.Contains(f.Key)))
        {
            foreach (var field in resourceFields)
                selectedFields.Add(field.Key);
        }
        else
        {
            selectedFields.Clear();
        }
        UpdateToggleLabel();
        await SaveAutoform();
    }

    private void UpdateToggleLabel()
    {
        // All is true for an empty resourceFields, so an empty list shows clear all.
        var allSelected = resourceFields.All(f => selectedFields.Contains(f.Key));
        toggleLabel = allSelected ? "clear all" : "select all";
    }

    /// <summary>
    /// By the time this runs the select binder has already set target; the estimate runs after the
    /// save and reads the new target.
    /// </summary>
    private async Task OnTargetChanged()
    {
        await SaveAutoform();
        await UpdateEstimate();
    }

    private async Task OnCollectionChanged(string value)
    {
        collection = value;
        await SaveAutoform();
        await UpdateEstimate();
    }

    /// <summary>
    /// Debounce: each call cancels the previous pending delay, so only the last edit within 400 ms
    /// saves and estimates. Typing three characters 100 ms apart cancels the first two waits, and
    /// the third completes 400 ms after the last key.
    /// </summary>
    private async Task ScheduleEstimateUpdate()
    {
        estimateCts?.Cancel();
        estimateCts = new CancellationTokenSource();
        var token = estimateCts.Token;

        try
        {
            await Task.Delay(400, token);
            // The token is checked again after the delay so that a run cancelled after its delay
            // finished still does no work.
            if (!token.IsCancellationRequested)
            {
                await SaveAutoform();
                // The token is not passed on, so once these calls have started a newer edit cannot
                // abort them.
                await UpdateEstimate();
            }
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Uses a throwaway plugin that carries only the project and the target; the other inputs go as
    /// arguments, and StateHasChanged makes the new text render.
    /// </summary>
    private async Task UpdateEstimate()
    {
        var plugin = new ExporterPlugin
        {
            ProjectId = (uint)ProjectId,
            Target = target
        };

        var result = await plugin.GetEstimate(query, collection, external, norobots);
        estimateText = result;
        StateHasChanged();
    }

    private async Task HandleSubmit()
    {
        var projects = new Models.Projects();
        var project = await projects.GetById((uint)ProjectId);
        // An unknown project returns before isProcessing is set, so nothing is shown to the user.
        if (project == null) return;

        isProcessing = true;
        progressMessage = "Exporting…";
        StateHasChanged();
        // Awaited after StateHasChanged so the disabled button and the Exporting message can
        // render before the export work begins.
        await PluginBase.WaitForUiPaint();

        try
        {
            ExportFileType type = target switch
            {
                "csv" => ExportFileType.Csv,
                "xlsx" => ExportFileType.Excel,
                "text" => ExportFileType.WarcText,
                "html" => ExportFileType.WarcHtml,
                _ => ExportFileType.Csv
            };

            // The stored collection string (page, asset or any) is converted here.
            var resourceCollection = ViewModels.Api.GetCollectionFromInput(collection);

            var exporter = new Export();
            // The sort is fixed to ascending Id, and the selected fields are passed whatever the
            // file type.
            var result = await exporter.GenerateResults(
                project,
                query,
                resourceCollection,
                external,
                norobots,
                ResourceSortField.Id,
                ResourceSortDirection.Ascending,
                type,
                selectedFields);

            progressMessage = "Saving…";
            StateHasChanged();
            // If ServiceHelper.Default is null or no IFileSaveDialogue is registered, the
            // generated result is dropped without notice.
            var saver = ServiceHelper.Default?.GetService<IFileSaveDialogue>();
            if (saver != null)
                await saver.Save(result);
        }
        finally
        {
            // Runs even when the export throws, so the button is re-enabled; the exception still
            // propagates.
            isProcessing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sequence numbers are fixed constants so that Blazor's diff can match elements across
    /// renders; inside the loops every item reuses the same numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "main__form");
        builder.OpenElement(2, "form");
        builder.AddAttribute(3, "class", "main__form__exporter");
        builder.AddAttribute(4, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmit));
        // Stops the browser from posting the form, so HandleSubmit is the only thing that acts on
        // a submit.
        builder.AddEventPreventDefaultAttribute(5, "onsubmit", true);

        // export target
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "main__form__exporter__target");
        builder.OpenElement(8, "label");
        builder.AddMarkupContent(9, "<p>Export Target</p>\r\n                ");
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "value", BindConverter.FormatValue(target));
        // The binder passes the chosen option's value, sets target before saving, and refreshes
        // the estimate through OnTargetChanged.
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            target = value;
            await OnTargetChanged();
        }, target));
        // Tells the renderer that the element itself changes value, so the diff doesn't fight the
        // user's choice.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(13, "optgroup");
        builder.AddAttribute(14, "label", "Spreadsheet");
        builder.OpenElement(15, "option");
        builder.AddAttribute(16, "value", "csv");
        builder.AddContent(17, "CSV (spreadsheet)");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n                        ");
        builder.OpenElement(19, "option");
        builder.AddAttribute(20, "value", "xlsx");
        builder.AddContent(21, "Excel (spreadsheet)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n                    ");
        builder.OpenElement(23, "optgroup");
        builder.AddAttribute(24, "label", "AI/LLM WARC");
        builder.OpenElement(25, "option");
        builder.AddAttribute(26, "value", "text");
        builder.AddContent(27, "Text (LLM content analysis)");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\r\n                        ");
        builder.OpenElement(29, "option");
        builder.AddAttribute(30, "value", "html");
        builder.AddContent(31, "HTML (LLM technical analysis)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n\r\n        ");

        // query
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "main__form__exporter__query");
        builder.OpenElement(35, "label");
        builder.AddMarkupContent(36, "<p>Query <span>&nbsp; leave blank for unfiltered</span></p>\r\n                ");
        builder.OpenElement(37, "textarea");
        builder.AddAttribute(38, "placeholder", "any valid field or fulltext query");
        builder.AddAttribute(39, "spellcheck", "false");
        builder.AddAttribute(40, "autocorrect", "off");
        builder.AddAttribute(41, "autocapitalize", "off");
        builder.AddAttribute(42, "value", BindConverter.FormatValue(query));
        // Fires on every keystroke; ScheduleEstimateUpdate collapses a burst of keystrokes into
        // one save and one estimate.
        builder.AddAttribute(43, "oninput", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            query = value;
            await ScheduleEstimateUpdate();
        }, query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\r\n\r\n        ");

        // options
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "main__form__exporter__options");
        builder.OpenElement(47, "div");
        // Each radio's checked state is worked out from collection on every render, so a restored
        // value selects the right button.
        foreach (var col in collections)
        {
            builder.OpenElement(48, "label");
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "radio");
            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "type", "radio");
            builder.AddAttribute(53, "name", "collection");
            builder.AddAttribute(54, "value", col.value);
            builder.AddAttribute(55, "checked", collection == col.value);
            // The lambda captures this iteration's col, so each radio passes its own value.
            builder.AddAttribute(56, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => OnCollectionChanged(col.value)));
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n                            <span class=\"radio__tick\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n                        ");
            builder.OpenElement(59, "span");
            builder.AddAttribute(60, "class", "radio__text");
            builder.AddContent(61, col.label);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n            ");
        builder.OpenElement(63, "div");
        builder.OpenElement(64, "label");
        builder.OpenElement(65, "span");
        builder.AddAttribute(66, "class", "checkbox");
        builder.OpenElement(67, "input");
        builder.AddAttribute(68, "type", "checkbox");
        builder.AddAttribute(69, "checked", BindConverter.FormatValue(external));
        // Uses the same debounce path as the query box, so a quick run of toggles triggers one
        // save and one estimate.
        builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, async (bool value) =>
        {
            external = value;
            await ScheduleEstimateUpdate();
        }, external));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(71, "\r\n                        <span class=\"checkbox__tick\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(72, "\r\n                    ");
        builder.AddMarkupContent(73, "<span class=\"checkbox__text\">Include External</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(74, "\r\n            ");
        builder.OpenElement(75, "div");
        builder.OpenElement(76, "label");
        builder.OpenElement(77, "span");
        builder.AddAttribute(78, "class", "checkbox");
        builder.OpenElement(79, "input");
        builder.AddAttribute(80, "type", "checkbox");
        builder.AddAttribute(81, "checked", BindConverter.FormatValue(norobots));
        builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder(this, async (bool value) =>
        {
            norobots = value;
            await ScheduleEstimateUpdate();
        }, norobots));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(83, "\r\n                        <span class=\"checkbox__tick\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(84, "\r\n                    ");
        builder.AddMarkupContent(85, "<span class=\"checkbox__text\">Include NoRobots</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(86, "\r\n\r\n        ");

        // submit
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "main__form__exporter__submit");
        builder.OpenElement(89, "button");
        builder.AddAttribute(90, "class", "submit cta");
        builder.AddAttribute(91, "type", "submit");
        // Disabled while an export runs, so the form cannot start a second one.
        builder.AddAttribute(92, "disabled", isProcessing);
        builder.AddContent(93, "Export");
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n            &nbsp;\r\n            ");
        builder.OpenElement(95, "span");
        builder.AddAttribute(96, "id", "ExporterFormEstimate");
        builder.AddContent(97, estimateText);
        builder.CloseElement();
        // The progress message exists only during an export; HandleSubmit switches it from
        // Exporting to Saving.
        if (isProcessing)
        {
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "main__form__message");
            builder.AddContent(100, progressMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        // spreadsheet fields
        if (IsSpreadsheetTarget)
        {
            // Rendered only for csv and xlsx targets.
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "main__form__exporter__fields");
            builder.AddAttribute(103, "style", "display: block");
            builder.OpenElement(104, "label");
            builder.OpenElement(105, "p");
            builder.AddContent(106, "Spreadsheet Fields \u00A0 ");
            builder.OpenElement(107, "small");
            builder.OpenElement(108, "a");
            builder.AddAttribute(109, "class", "ulink");
            builder.AddAttribute(110, "href", "#");
            // preventDefault on the next line keeps the href of # from navigating.
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAllFields));
            builder.AddEventPreventDefaultAttribute(112, "onclick", true);
            builder.AddContent(113, toggleLabel);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // One checkbox per available field, with the key as its label and the value as its
            // synopsis.
            foreach (var field in resourceFields)
            {
                builder.OpenElement(114, "label");
                builder.OpenElement(115, "span");
                builder.AddAttribute(116, "class", "checkbox");
                builder.OpenElement(117, "input");
                builder.AddAttribute(118, "type", "checkbox");
                builder.AddAttribute(119, "checked", selectedFields.Contains(field.Key));
                builder.AddAttribute(120, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
                {
                    // A checkbox change event carries a bool value, which is cast here and passed
                    // on as the new selected state.
                    await ToggleField(field.Key, (bool)e.Value!);
                }));
                builder.CloseElement();
                builder.AddMarkupContent(121, "\r\n                            <span class=\"checkbox__tick\"></span>");
                builder.CloseElement();
                builder.AddMarkupContent(122, "\r\n                        ");
                builder.OpenElement(123, "span");
                builder.AddAttribute(124, "class", "checkbox__text");
                builder.AddContent(125, field.Key);
                builder.CloseElement();
                builder.AddMarkupContent(126, "\r\n                        ");
                builder.OpenElement(127, "span");
                builder.AddAttribute(128, "class", "checkbox__text__synopsis");
                builder.AddContent(129, field.Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Closes the form and the outer div opened at the start.
        builder.CloseElement();
        builder.CloseElement();
    }
}
