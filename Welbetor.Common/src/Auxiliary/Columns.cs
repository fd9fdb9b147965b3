using Welbetor.Models;

namespace Welbetor.Auxiliary;

/// <summary>
/// The premium columns offered for a project's results, computed against that project
/// alone - never keyed on a raw project id, which Premium Scan does not bound to the
/// project in hand.
/// </summary>
/// <remarks>
/// The viewer and the export both render them, from one closed list; each caller keeps
/// its own header labels and extra columns, because the viewer and the export each carry
/// those of their own. A host lists the columns it offers; for a host that offers none,
/// <see cref="Any"/> is false and the display and the export are unchanged.
/// </remarks>
public sealed class Columns
{
    private readonly Dictionary<uint, ResourceAuxiliary> auxiliaryByResource;
    private readonly List<(string Heading, string Key)> premiumColumns;
    private readonly List<string> exportKeys;

    private Columns(
        Dictionary<uint, ResourceAuxiliary> auxiliaryByResource,
        List<(string Heading, string Key)> premiumColumns,
        List<string> exportKeys)
    {
        this.auxiliaryByResource = auxiliaryByResource;
        this.premiumColumns = premiumColumns;
        this.exportKeys = exportKeys;
    }

    /// <summary>A host that offers no premium columns.</summary>
    public static Columns None { get; } = new(
       new Dictionary<uint, ResourceAuxiliary>(),
       new List<(string, string)>(),
       new List<string>());

    /// <summary>Whether any premium column is on offer.</summary>
    public bool Any => premiumColumns.Count > 0;

    /// <summary>
    /// The premium columns offered for a project - Search's clicks and Analytics' views
    /// on the display, and every other field the offered families make available on the
    /// export - all computed against that project's resources alone.
    /// </summary>
    /// <remarks>
    /// The families are Search and Analytics: Search's clicks come first, then Analytics'
    /// views - so a host that offers neither gets <see cref="None"/>, and a host that offers
    /// some gets the same columns, in the same order, every time.
    /// </remarks>
    public static async Task<Columns> Load(uint project)
    {
        var resourcesAuxiliary = new ResourcesAuxiliary();

        (bool search, bool analytics) = await resourcesAuxiliary.GetFamilies(project);

        // Nothing on offer means the crawl's own data needs no lookup, so the per-project query is
        // skipped and the shared empty instance returned.
        if (!search && !analytics)
            return None;

        // Values are fetched only for this project's resources, so a row's id can only match an
        // entry belonging to the project in hand.
        var auxiliaryByResource = await resourcesAuxiliary.FilterByProject(project);

        return Create(auxiliaryByResource, search, analytics);
    }

    /// <summary>
    /// The offered columns, data already looked up - the family flags and the one query
    /// <see cref="Load"/> runs apart, so the column list and its values can be replayed in
    /// any environment without a captured search service answer per family.
    /// </summary>
    internal static Columns Create(
        Dictionary<uint, ResourceAuxiliary> auxiliaryByResource,
        bool search,
        bool analytics)
    {
        var premiumColumns = new List<(string Heading, string Key)>();

        // Clicks are added before views so the order of the display columns stays fixed whichever
        // families a host offers.
        if (search)
            premiumColumns.Add(("CLICKS", "search.clicks"));

        if (analytics)
            premiumColumns.Add(("VIEWS", "analytics.views"));

        // The two display columns are left out of the export keys, because GetRows already writes
        // them after the visible columns and they would otherwise appear twice.
        List<string> exportKeys = [.. Fields.Available(search, analytics).Select(field => field.Key)
                                        .Where(key => key is not "search.clicks" and not "analytics.views")];

        return new(auxiliaryByResource, premiumColumns, exportKeys);
    }

    /// <summary>The table's headings, with the offered columns appended; <paramref name="displayHeadings"/> untouched when none are offered.</summary>
    public List<string> GetHeadings(IEnumerable<string> displayHeadings)
    {
        var headings = new List<string>();
        headings.AddRange(displayHeadings);
        headings.AddRange(premiumColumns.Select(premiumColumn => premiumColumn.Heading));
        return headings;
    }

    /// <summary>The export's extra columns, the offered columns appended to the host's own.</summary>
    public List<string> GetExportExtraHeadings(IEnumerable<string>? exportExtraHeadings = null)
    {
        var headings = new List<string>();
        headings.AddRange(exportExtraHeadings ?? []);
        headings.AddRange(exportKeys);
        return headings;
    }

    /// <summary>
    /// The table's rows, with the offered columns' values each Resource holds:
    /// <see cref="premiumColumns"/> inserted after the columns the table shows, and the
    /// export's values appended after every column - so the data lands beyond the host's
    /// own, never among them.
    /// </summary>
    /// <remarks>
    /// <paramref name="visibleCount"/> is how many columns of each row the table shows, and
    /// <paramref name="idColumn"/> the index of the Resource's id - both positions in
    /// <paramref name="displayRows"/>, which offered columns would otherwise shift.
    /// </remarks>
    public List<List<string>> GetRows(List<List<string>> displayRows, int visibleCount, int idColumn)
    {
        // With nothing on offer the caller's own list is returned as is, not a copy, so the
        // display keeps its original shape.
        if (!Any)
            return displayRows;

        var rows = new List<List<string>>(displayRows.Count);

        foreach (List<string> row in displayRows)
        {
            ResourceAuxiliary? auxiliary = null;

            // A row too short to hold the id, or an id that does not parse, leaves auxiliary null,
            // and every premium cell is then filled from Fields.GetValue with no data.
            if (idColumn < row.Count && uint.TryParse(row[idColumn], out uint resource))
                auxiliaryByResource.TryGetValue(resource, out auxiliary);

            var values = new List<string>(row.Count + premiumColumns.Count + exportKeys.Count);
            // Clamped so a row shorter than visibleCount still takes all its cells before the
            // premium values and skips none; with visibleCount 5 and a 3-cell row, the premium
            // values follow cell 3.
            int visible = Math.Min(visibleCount, row.Count);
            values.AddRange(row.Take(visible));
            values.AddRange(premiumColumns.Select(premiumColumn => Fields.GetValue(auxiliary, premiumColumn.Key)));
            // Hidden cells keep their order after the premium columns, so positions past
            // visibleCount move right by premiumColumns.Count, and the export values always come
            // last.
            values.AddRange(row.Skip(visible));
            values.AddRange(exportKeys.Select(key => Fields.GetValue(auxiliary, key)));
            rows.Add(values);
        }

        return rows;
    }
}
