using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels.PluginViewModels;

namespace Welbetor.Pages.Plugins.Shared;

/// <summary>
/// A report's results as a table: sorted by up to three headings (a click on a heading sorts by
/// it), shown a page at a time, and exported, every row in the shown order, through the shared
/// export form in the layout's overlay. Rows may hold more cells than there are headings: those
/// are the export-only columns named by ExportExtraHeadings.
/// </summary>
public class PluginResultsTable : ComponentBase
{
    /// <summary>How a column's cells are shown; the cells themselves, and so sorting and export,
    /// keep their values.</summary>
    public enum ColumnFormat
    {
        None,
        Integer,
        IsoDate,
        PercentDelta,
        Milliseconds,
        Bytes,
    }

    [CascadingParameter] private MainLayout? mainLayout { get; set; }

    [Parameter] public List<string> Headings { get; set; } = [];
    [Parameter] public List<List<string>> Rows { get; set; } = [];
    [Parameter] public uint PerPage { get; set; } = 20;
    /// <summary>Markup shown above the table, next to the export button.</summary>
    [Parameter] public string? Header { get; set; }
    /// <summary>The key the export form remembers its choices under (ExportSessions.TableKey).</summary>
    [Parameter] public string? ExportSessionKey { get; set; }
    [Parameter] public List<string>? ExportExtraHeadings { get; set; }
    [Parameter] public bool ShowExport { get; set; } = true;
    /// <summary>Columns whose cell is dimmed when it repeats the cell above it.</summary>
    [Parameter] public List<string>? DimSameAsLastColumns { get; set; }
    [Parameter] public string? PrimarySortHeading { get; set; }
    [Parameter] public bool PrimarySortAscending { get; set; } = true;
    [Parameter] public string? SecondarySortHeading { get; set; }
    [Parameter] public bool SecondarySortAscending { get; set; } = true;
    [Parameter] public string? TertiarySortHeading { get; set; }
    [Parameter] public bool TertiarySortAscending { get; set; } = true;
    /// <summary>Formats keyed by the exact heading text; a heading without one shows its cells as they are.</summary>
    [Parameter] public Dictionary<string, ColumnFormat>? ColumnFormats { get; set; }
    /// <summary>Headings whose values sort by their place in a list (lowest first) rather than by text.</summary>
    [Parameter] public Dictionary<string, string[]>? RankedHeadings { get; set; }
    /// <summary>Cell content by heading, given the row's key (its ID cell), the cell and the whole row.</summary>
    [Parameter] public Dictionary<string, RenderFragment<(string RowKey, string Value, List<string> RowData)>>? CellTemplates { get; set; }
    /// <summary>A class for each shown row, asked in shown order.</summary>
    [Parameter] public Func<List<string>, string>? RowClass { get; set; }
    /// <summary>Told the primary and secondary sort after a click on a heading.</summary>
    [Parameter] public EventCallback<(string, bool, string, bool)> OnSortChanged { get; set; }

    private (string? Heading, bool Ascending)[] sorts = [];
    private (string?, bool, string?, bool, string?, bool) sortParameters;
    private bool sortParametersSet;
    private List<List<string>>? shownRows;
    private List<List<string>>? sortedRows;
    private int resultsOffset;

    protected override void OnParametersSet()
    {
        // The sort given by the page applies when the page changes it; otherwise the one the user
        // clicked stays.
        var given = (PrimarySortHeading, PrimarySortAscending, SecondarySortHeading, SecondarySortAscending,
            TertiarySortHeading, TertiarySortAscending);
        if (!sortParametersSet || given != sortParameters)
        {
            sortParameters = given;
            sortParametersSet = true;
            sorts = [(PrimarySortHeading, PrimarySortAscending), (SecondarySortHeading, SecondarySortAscending),
                (TertiarySortHeading, TertiarySortAscending)];
            sortedRows = null;
        }

        // New rows start at the first page.
        if (!ReferenceEquals(shownRows, Rows))
        {
            shownRows = Rows;
            sortedRows = null;
            resultsOffset = 0;
        }
    }

    private int EffectivePerPage => PerPage > 0 ? (int)PerPage : 20;

    /// <summary>Every row, in the order the table shows them.</summary>
    public List<List<string>> GetSortedRows()
    {
        sortedRows ??= Sort(Rows ?? []);
        return sortedRows;
    }

    /// <summary>Shows the page starting at this row of the sorted rows.</summary>
    public void SetResultsOffset(int offset)
    {
        resultsOffset = Math.Max(0, offset);
        StateHasChanged();
    }

    private List<List<string>> Sort(List<List<string>> rows)
    {
        var keys = sorts
            .Where(sort => !string.IsNullOrEmpty(sort.Heading) && Headings.Contains(sort.Heading))
            .Select(sort => (Index: Headings.IndexOf(sort.Heading!), sort.Ascending,
                Rank: RankedHeadings != null && RankedHeadings.TryGetValue(sort.Heading!, out var rank) ? rank : null))
            .ToList();
        if (keys.Count == 0)
        {
            return [.. rows];
        }

        // A stable sort, so rows equal on every key keep the order the report gave them.
        return [.. rows.Select((row, position) => (row, position)).OrderBy(item => item, Comparer<(List<string> Row, int Position)>.Create((a, b) =>
        {
            foreach (var (index, ascending, rank) in keys)
            {
                string left = index < a.Row.Count ? a.Row[index] : string.Empty;
                string right = index < b.Row.Count ? b.Row[index] : string.Empty;
                int comparison = rank != null
                    ? RankOf(rank, left).CompareTo(RankOf(rank, right))
                    : CompareValues(left, right);
                if (comparison != 0)
                {
                    return ascending ? comparison : -comparison;
                }
            }
            return a.Position.CompareTo(b.Position);
        })).Select(item => item.row)];
    }

    private static int RankOf(string[] rank, string value) =>
        Array.FindIndex(rank, entry => string.Equals(entry, value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Numbers compare as numbers when both cells are numbers ("9" before "10"); anything else
    /// compares as text, ignoring case.
    /// </summary>
    private static int CompareValues(string left, string right)
    {
        bool leftIsNumber = double.TryParse(left, NumberStyles.Any, CultureInfo.InvariantCulture, out double leftNumber);
        bool rightIsNumber = double.TryParse(right, NumberStyles.Any, CultureInfo.InvariantCulture, out double rightNumber);
        return leftIsNumber && rightIsNumber
            ? leftNumber.CompareTo(rightNumber)
            : string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private async Task SortBy(string heading)
    {
        // The clicked heading becomes the primary sort (turned round when it already was), and
        // the previous primary the secondary.
        var primary = sorts.Length > 0 ? sorts[0] : (null, true);
        bool ascending = primary.Heading == heading ? !primary.Ascending : true;
        var secondary = primary.Heading == heading ? (sorts.Length > 1 ? sorts[1] : (null, true)) : primary;
        sorts = [(heading, ascending), secondary, sorts.Length > 2 ? sorts[2] : (null, true)];
        sortedRows = null;
        resultsOffset = 0;
        await OnSortChanged.InvokeAsync((heading, ascending, secondary.Heading ?? string.Empty, secondary.Ascending));
    }

    private void OpenExport()
    {
        var overlay = mainLayout?.overlay;
        if (overlay is null)
        {
            return;
        }

        var exportSource = new TableExportSource(Headings, GetSortedRows(), ExportExtraHeadings);
        RenderFragment body = builder =>
        {
            builder.OpenComponent<ExportForm>(0);
            builder.AddComponentParameter(1, nameof(ExportForm.Source), exportSource);
            builder.AddComponentParameter(2, nameof(ExportForm.RecallKey), ExportSessionKey);
            builder.AddComponentParameter(3, nameof(ExportForm.OnRequestClose), EventCallback.Factory.Create(this, async () =>
            {
                await overlay.CloseContentModal();
            }));
            // A new export builds a fresh form rather than reusing the previous one's state.
            builder.SetKey(exportSource);
            builder.CloseComponent();
        };
        overlay.OpenContentModal("Export Data", body);
    }

    private static string Format(ColumnFormat format, string value)
    {
        if (value.Length == 0)
        {
            return value;
        }
        bool isNumber = double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double number);
        return format switch
        {
            ColumnFormat.Integer when isNumber => Math.Round(number).ToString("#,0", CultureInfo.InvariantCulture),
            ColumnFormat.IsoDate when DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
                => date.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            ColumnFormat.PercentDelta when isNumber => (number > 0 ? "+" : "") + number.ToString("0.#", CultureInfo.InvariantCulture) + "%",
            ColumnFormat.Milliseconds when isNumber => Math.Round(number).ToString("#,0", CultureInfo.InvariantCulture) + " ms",
            ColumnFormat.Bytes when isNumber => ExporterPlugin.HumanizeBytes((long)Math.Round(number)),
            _ => value,
        };
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        List<List<string>> rows = GetSortedRows();
        int perPage = EffectivePerPage;
        // An offset past the end (rows removed since it was set) shows the last page.
        int offset = rows.Count == 0 ? 0 : Math.Min(resultsOffset, (rows.Count - 1) / perPage * perPage);
        int rowKeyIndex = Headings.IndexOf("ID");

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "results");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "results__header");
        if (!string.IsNullOrEmpty(Header))
        {
            builder.AddMarkupContent(4, Header);
        }
        if (ShowExport && rows.Count > 0)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "buttons__button results__export");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenExport));
            builder.AddContent(9, "Export");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(10, "table");
        builder.AddAttribute(11, "class", "results__table");
        builder.OpenElement(12, "thead");
        builder.OpenElement(13, "tr");
        foreach (string heading in Headings)
        {
            builder.OpenElement(14, "th");
            // The row-number column has no heading and does not sort.
            if (heading.Length > 0)
            {
                int sortIndex = Array.FindIndex(sorts, sort => sort.Heading == heading);
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "type", "button");
                builder.AddAttribute(17, "class", "results__table__sort");
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(heading)));
                builder.AddContent(19, heading);
                if (sortIndex == 0)
                {
                    builder.AddContent(20, sorts[0].Ascending ? " ▲" : " ▼");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "tbody");
        List<string>? previous = null;
        foreach (List<string> row in rows.Skip(offset).Take(perPage))
        {
            string rowClass = RowClass?.Invoke(row) ?? string.Empty;
            builder.OpenElement(22, "tr");
            if (rowClass.Length > 0)
            {
                builder.AddAttribute(23, "class", rowClass);
                // The class is the row's id too, so a page can scroll to the row it marked.
                builder.AddAttribute(24, "id", rowClass);
            }
            string rowKey = rowKeyIndex >= 0 && rowKeyIndex < row.Count ? row[rowKeyIndex] : string.Empty;
            for (int column = 0; column < Headings.Count; column++)
            {
                string heading = Headings[column];
                string value = column < row.Count ? row[column] : string.Empty;
                bool dim = previous != null && DimSameAsLastColumns != null && DimSameAsLastColumns.Contains(heading)
                    && column < previous.Count && previous[column] == value;
                builder.OpenElement(25, "td");
                if (dim)
                {
                    builder.AddAttribute(26, "class", "dim");
                }
                if (CellTemplates != null && CellTemplates.TryGetValue(heading, out var template))
                {
                    builder.AddContent(27, template((rowKey, value, row)));
                }
                else
                {
                    ColumnFormat format = ColumnFormats != null && ColumnFormats.TryGetValue(heading, out var given) ? given : ColumnFormat.None;
                    builder.AddContent(28, Format(format, value));
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            previous = row;
        }
        builder.CloseElement();
        builder.CloseElement();

        // Paging, when there is more than one page.
        if (rows.Count > perPage)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "results__paging");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "type", "button");
            builder.AddAttribute(33, "class", "buttons__button");
            builder.AddAttribute(34, "disabled", offset == 0);
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => resultsOffset = Math.Max(0, offset - perPage)));
            builder.AddContent(36, "‹ Previous");
            builder.CloseElement();
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "results__paging__position");
            builder.AddContent(39, $"{offset + 1}–{Math.Min(offset + perPage, rows.Count)} of {rows.Count}");
            builder.CloseElement();
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "buttons__button");
            builder.AddAttribute(43, "disabled", offset + perPage >= rows.Count);
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => resultsOffset = offset + perPage));
            builder.AddContent(45, "Next ›");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
