namespace Welbetor.Pages.Plugins;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Shared;
using System.Text.Json.Nodes;
using Utils;
using ViewModels.PluginViewModels;

/// <summary>
/// The Link Check report page: the broken links of the project's crawl, with the page that links
/// to each, all of them or one row per broken URL.
/// </summary>
public class LinkCheck : ComponentBase
{
    /// <summary>
    /// The form fields as saved in the autoform. perPage is the page size parsed from perPageStr at
    /// the last submit, and it is the value the results table uses.
    /// </summary>
    private bool distinct;
    private string perPageStr = "20";
    private uint perPage = 20;
    private bool isProcessing;
    private string? progressMessage;
    private string? errorMessage;
    private List<string> headings = [];
    private List<List<string>> rows = [];
    private PluginAutoform? autoform;

    [Parameter] public int ProjectId { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // Used when this project has no saved form or the saved one came from another plugin
        // version. The keys are the ones SaveAutoform writes.
        var defaults = new JsonObject
        {
            ["distinct"] = false,
            ["perPageStr"] = "20",
        };
        // The plugin's Version is stored with the form, so after a version change the defaults
        // come back.
        autoform = await PluginAutoform.LoadAsync((uint)ProjectId, "/reports/linkcheck/", defaults, new LinkCheckPlugin().Version);
        // The fallbacks equal the defaults, so a field of the wrong JSON type reads as its
        // default.
        distinct = autoform.GetBool("distinct", false);
        perPageStr = autoform.GetString("perPageStr", "20");
    }

    private async Task SaveAutoform()
    {
        // A change made before OnInitializedAsync has loaded the form is not saved.
        if (autoform is null) return;
        autoform.Set("distinct", distinct);
        autoform.Set("perPageStr", perPageStr);
        await autoform.SaveAsync(new JsonObject { ["url"] = "/reports/linkcheck/", ["title"] = "Link Check" });
    }

    private async Task HandleSubmit()
    {
        isProcessing = true;
        progressMessage = "Checking links…";
        errorMessage = null;
        // A new list, even an empty one, sends the results table back to its first page, because
        // the table compares rows by reference.
        rows = [];
        // Render and wait for paint so the progress message appears before the plugin work starts.
        StateHasChanged();
        await PluginBase.WaitForUiPaint();

        try
        {
            // Anything that is not a whole number from 0 up falls back to 20. "0" parses, and the
            // table then shows 20 rows a page.
            perPage = uint.TryParse(perPageStr, out var p) ? p : 20u;
            var plugin = new LinkCheckPlugin { ProjectId = (uint)ProjectId, Distinct = distinct, PerPage = perPage };
            PluginResult result = await plugin.Process();

            // A row number leads each row, under an empty heading.
            headings = ["", .. result.Headings];
            // Row numbers are one-based and padded to two digits: the first row is "01." and the
            // hundredth "100.".
            rows = [.. result.Rows.Select((row, i) => (List<string>)[$"{i + 1:D2}.", .. row])];
        }
        catch (Exception ex)
        {
            while (ex.InnerException is not null) ex = ex.InnerException;
            // An exception with an empty message shows its type name instead.
            errorMessage = string.IsNullOrEmpty(ex.Message) ? ex.GetType().Name : ex.Message;
        }
        finally
        {
            // Runs on failure too, so the button is enabled again and the error renders.
            isProcessing = false;
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "main__form");
        builder.OpenElement(2, "form");
        builder.AddAttribute(3, "class", "main__form__linkcheck");
        builder.AddAttribute(4, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmit));
        // Stops the browser's own form submission so that only HandleSubmit runs.
        builder.AddEventPreventDefaultAttribute(5, "onsubmit", true);

        builder.OpenElement(6, "label");
        builder.AddAttribute(7, "class", "main__form__linkcheck__distinct");
        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "type", "checkbox");
        builder.AddAttribute(10, "checked", BindConverter.FormatValue(distinct));
        // Each change is saved at once, so the choice is kept without a submit.
        builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, async (bool value) =>
        {
            distinct = value;
            await SaveAutoform();
        }, distinct));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(12, "<span>One row per broken URL</span>");
        builder.CloseElement();

        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "main__form__linkcheck__perpage");
        builder.AddMarkupContent(15, "<span>Per Page</span>");
        builder.OpenElement(16, "select");
        builder.AddAttribute(17, "value", BindConverter.FormatValue(perPageStr));
        builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            perPageStr = value;
            await SaveAutoform();
        }, perPageStr));
        builder.SetUpdatesAttributeName("value");
        // The five options take three sequence numbers each, 20 to 34, which stays below the 40
        // where the button block starts.
        int sequence = 20;
        foreach (string size in new[] { "5", "10", "20", "50", "100" })
        {
            builder.OpenElement(sequence, "option");
            builder.AddAttribute(sequence + 1, "value", size);
            builder.AddContent(sequence + 2, size);
            builder.CloseElement();
            sequence += 3;
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "main__form__linkcheck__button");
        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", "submit cta");
        builder.AddAttribute(44, "type", "submit");
        builder.AddAttribute(45, "disabled", isProcessing);
        builder.AddContent(46, "Report");
        builder.CloseElement();
        builder.CloseElement();

        if (isProcessing)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "main__form__message");
            builder.AddContent(49, progressMessage);
            builder.CloseElement();
        }

        if (errorMessage is not null)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "main__form__linkcheck__errors show");
            builder.AddContent(52, errorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Nothing is shown below the form until the first submit sets the headings.
        if (headings.Count == 0)
            return;

        builder.OpenComponent<PluginResultsTable>(60);
        builder.AddComponentParameter(61, "Headings", headings);
        builder.AddComponentParameter(62, "Rows", rows);
        // The page size parsed at the last submit, so changing the select does not re-page the table.
        builder.AddComponentParameter(63, "PerPage", perPage);
        builder.AddComponentParameter(64, "ExportSessionKey", ExportSessions.TableKey((uint)ProjectId, "linkcheck"));
        // When the result has no "ID" heading, the table keeps the rows in the report's order.
        builder.AddComponentParameter(65, "PrimarySortHeading", "ID");
        builder.AddComponentParameter(66, "PrimarySortAscending", true);
        builder.CloseComponent();
    }
}
