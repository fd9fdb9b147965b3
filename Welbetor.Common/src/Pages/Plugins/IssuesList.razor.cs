/*
 * Backs a Razor page that lets a user choose issue levels, categories and a page size, remembers
 * those choices per project through a PluginAutoform, runs an IssuesListPlugin on submit and turns
 * its rows into table rows. OnInitializedAsync loads the saved choices over built-in defaults, and
 * every checkbox change saves them again. HandleSubmit checks the selection, runs the plugin with
 * live progress, loads the project's auxiliary Columns and calls BuildDisplayRows.
 * BuildDisplayRows reorders each raw row and lets Columns merge in extra headings and cells. The
 * LEVEL and ISSUE cells are drawn by the templates in cellTemplates.
 */
using System.Text.Json.Nodes;
using Welbetor.Auxiliary;
using Welbetor.Pages.Plugins.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels.PluginViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;

namespace Welbetor.Pages.Plugins;

public partial class IssuesList : ComponentBase
{
    /// <summary>
    /// The empty first heading sits over the row-number cell such as "01." that BuildDisplayRows
    /// puts first in each row.
    /// </summary>
    private static readonly List<string> ownHeadings =
    [
        "",
        "ID",
        "LEVEL",
        "ISSUE",
        "DETAIL",
        "URL",
    ];

    /// <summary>
    /// These follow the six display cells in each shaped row: raw row[3] becomes CNT, row[6] KEY
    /// and row[7] CATEGORY.
    /// </summary>
    private static readonly List<string> ownExportExtraHeadings =
    [
        "CNT",
        "KEY",
        "CATEGORY",
    ];

    private List<string> displayHeadings = ownHeadings;
    private List<string> exportExtraHeadings = ownExportExtraHeadings;
    private Columns auxiliaryColumns = Columns.None;
    private List<List<string>> displayRows = [];

    /// <summary>
    /// Levels are listed in reverse enum order, and that order is used for both the checkboxes and
    /// the saved string.
    /// </summary>
    private static readonly IssueLevel[] allLevels = Enum.GetValues<IssueLevel>().Reverse().ToArray();
    private static readonly IssueCategory[] allCategories = Enum.GetValues<IssueCategory>();

    private static readonly Dictionary<IssueCategory, (string Label, string Synopsis)> categoryLabels = new()
    {
        [IssueCategory.Crawl]         = ("Crawl",           "links, redirects, status"),
        [IssueCategory.Indexing]      = ("Indexing",        "canonicals, sitemaps"),
        [IssueCategory.Content]       = ("Content",         "titles, descriptions, images"),
        [IssueCategory.Structured]    = ("Structured Data", "JSON-LD"),
        [IssueCategory.Language]      = ("Language",        "hreflang, lang"),
        [IssueCategory.Performance]   = ("Performance",     "speed, weight"),
        [IssueCategory.Accessibility] = ("Accessibility",   "ARIA, names, labels"),
    };

    private static readonly Dictionary<string, IssueDefinition> issuesByKey =
        IssuesListCatalog.All.ToDictionary(issue => issue.Key);

    /// <summary>
    /// Everything starts selected, and OnInitializedAsync replaces these sets with the saved
    /// choices.
    /// </summary>
    private HashSet<IssueLevel> selectedLevels = [.. allLevels];
    private HashSet<IssueCategory> selectedCategories = [.. allCategories];
    private string perPageStr = "20";
    private uint perPage = 20;
    private bool isProcessing;
    private string? progressMessage;
    private string? errorMessage;
    private PluginResult? result;
    private PluginAutoform? autoform;

    [Parameter]
    public int ProjectId { get; set; }

    protected override async Task OnInitializedAsync()
    {
        var defaults = new JsonObject
        {
            ["levels"] = string.Join("|", allLevels.Select(level => level.ToString().ToLowerInvariant())),
            ["categories"] = string.Join("|", allCategories.Select(category => category.ToString().ToLowerInvariant())),
            ["perPageStr"] = "20",
        };
        autoform = await PluginAutoform.LoadAsync((uint)ProjectId, "/reports/issueslist/", defaults,
            new IssuesListPlugin().Version);
        perPageStr = autoform.GetString("perPageStr", "20");
        // ParseName yields null for a name it cannot read, and OfType drops those nulls, so
        // unknown saved names are ignored.
        selectedLevels = [.. autoform.GetPiped("levels").Select(IssuesListPlugin.ParseName<IssueLevel>).OfType<IssueLevel>()];
        selectedCategories = [.. autoform.GetPiped("categories").Select(IssuesListPlugin.ParseName<IssueCategory>).OfType<IssueCategory>()];
    }

    private async Task SaveAutoform()
    {
        if (autoform is null) return;
        // Walking allLevels instead of the HashSet keeps the saved piped string in a fixed order.
        autoform.SetPiped("levels", allLevels.Where(selectedLevels.Contains)
            .Select(level => level.ToString().ToLowerInvariant()));
        autoform.SetPiped("categories", allCategories.Where(selectedCategories.Contains)
            .Select(category => category.ToString().ToLowerInvariant()));
        autoform.Set("perPageStr", perPageStr);
        var registration = new JsonObject { ["url"] = "/reports/issueslist/", ["title"] = "Issues List" };
        await autoform.SaveAsync(registration);
    }

    private async Task Toggle<T>(HashSet<T> selection, T value, ChangeEventArgs e)
    {
        // Only a boxed true adds the value; false, null or any other value removes it.
        if (e.Value is true)
        {
            selection.Add(value);
        }
        else
        {
            selection.Remove(value);
        }
        await SaveAutoform();
    }

    private async Task ToggleAll<T>(HashSet<T> selection, T[] all)
    {
        // If even one value is missing, everything is selected, and the set is cleared only when
        // all are already chosen; ToggleAllLabel uses the same test.
        if (all.Any(value => !selection.Contains(value)))
        {
            selection.UnionWith(all);
        }
        else
        {
            selection.Clear();
        }
        await SaveAutoform();
    }

    private static string ToggleAllLabel<T>(HashSet<T> selection, T[] all) =>
        all.All(selection.Contains) ? "clear all" : "select all";

    private static string LevelText(string value) =>
        IssuesListPlugin.ParseName<IssueLevel>(value)?.ToString() ?? value;

    private string IssueHelp(List<string> row)
    {
        // The KEY cell comes one past the display columns, after CNT: with no auxiliary columns
        // there are 6 headings, so KEY is at index 7.
        var keyIndex = displayHeadings.Count + 1;
        if (row.Count > keyIndex && issuesByKey.TryGetValue(row[keyIndex], out var issue))
        {
            return issue.Description + " " + issue.Fix;
        }
        return "";
    }

    private void BuildDisplayRows()
    {
        // Called only after Process has succeeded, so result is set here.
        var shaped = result!.Rows.Select((row, i) => new List<string>
        {
            $"{i + 1:D2}.",
            row[0],
            row[1],
            row[2],
            row[4],
            row[5],
            row[3],
            row[6],
            row[7],
        }).ToList();

        displayHeadings = auxiliaryColumns.GetHeadings(ownHeadings);
        exportExtraHeadings = auxiliaryColumns.GetExportExtraHeadings(ownExportExtraHeadings);
        displayRows = auxiliaryColumns.GetRows(shaped, ownHeadings.Count, 1);
    }

    private async Task HandleSubmit()
    {
        if (selectedLevels.Count == 0)
        {
            errorMessage = "Choose at least one level.";
            return;
        }
        if (selectedCategories.Count == 0)
        {
            errorMessage = "Choose at least one category.";
            return;
        }

        // Clear the old output and let the UI repaint before the long plugin run, so the progress
        // text shows at once.
        isProcessing = true;
        progressMessage = "Indexing resources…";
        errorMessage = null;
        result = null;
        displayRows = [];
        StateHasChanged();
        await PluginBase.WaitForUiPaint();

        try
        {
            // Text that does not parse as an unsigned number, such as "abc" or "-5", falls back to
            // 20.
            perPage = uint.TryParse(perPageStr, out var p) ? p : 20u;
            var plugin = new IssuesListPlugin
            {
                ProjectId = (uint)ProjectId,
                Categories = [.. selectedCategories],
                Levels = [.. selectedLevels],
                PerPage = perPage,
            };
            // InvokeAsync re-renders on the component's dispatcher, and the returned task is not
            // awaited so the plugin is not held up.
            plugin.OnProgress += msg =>
            {
                progressMessage = msg;
                _ = InvokeAsync(StateHasChanged);
            };
            result = await plugin.Process();
            // The plugin can report a failure through an "error" entry in Extra instead of
            // throwing; the finally block still clears isProcessing.
            if (result.Extra.TryGetValue("error", out var error))
            {
                errorMessage = error;
                result = null;
                return;
            }
            auxiliaryColumns = await Columns.Load((uint)ProjectId);
            BuildDisplayRows();
        }
        catch (Exception ex)
        {
            while (ex.InnerException is not null) ex = ex.InnerException;
            errorMessage = string.IsNullOrEmpty(ex.Message) ? ex.GetType().Name : ex.Message;
            result = null;
        }
        finally
        {
            isProcessing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Assigned in OnInitialized, which Blazor runs before the first render, so templates are ready
    /// when the table draws.
    /// </summary>
    private Dictionary<string, RenderFragment<(string RowKey, string Value, List<string> RowData)>> cellTemplates = null!;

    protected override void OnInitialized() => cellTemplates = new()
    {
        ["LEVEL"] = ctx => __builder =>
        {
            __builder.OpenElement(0, "span");
            // The raw value becomes a CSS class beside "level", while the text shows the parsed
            // enum name, or the raw value if it cannot be parsed.
            __builder.AddAttribute(1, "class", "level " + ctx.Value);
            __builder.AddContent(2, LevelText(ctx.Value));
            __builder.CloseElement();
        },
        ["ISSUE"] = ctx => __builder =>
        {
            __builder.OpenElement(0, "span");
            // The tooltip holds the catalog description and fix found through the row's KEY cell,
            // or is empty when the key is unknown.
            __builder.AddAttribute(1, "title", IssueHelp(ctx.RowData));
            __builder.AddContent(2, ctx.Value);
            __builder.CloseElement();
        },
    };
}
