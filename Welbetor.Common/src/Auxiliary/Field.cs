using System.Diagnostics.CodeAnalysis;
using Welbetor.Models;
using Welbetor.ViewModels;

namespace Welbetor.Auxiliary;

/// <summary>
/// Panel sorting for an inspection field - the column, and the label shown against
/// it, since a service stat's label differs between panel and export.
/// </summary>
/// <remarks>
/// Equality, hashing and printing come with the record.
/// </remarks>
public sealed record FieldSort(ResourceSortField Field, string Label);

/// <summary>
/// Searching an inspection field - the column, whether comparators apply, whether it
/// is fractional, how a typed value is read, and the SQL that yields its value.
/// </summary>
/// <remarks>
/// Equality, hashing and printing come with the record, for <see cref="Indexed"/>,
/// <see cref="CanonicalSelfOrOther"/> and <see cref="Inspected"/>
/// to be matched as one rather than held apart.
/// </remarks>
public sealed record FieldQuery(SearchField Field,
                        bool Comparators,
                        bool Fractional,
                        Func<string, string?> ReadValue,
                        string ValueSql)
{
    /// <summary>
    /// The SQL condition comparing the field's value with a parameter.
    /// </summary>
    /// <param name="op">A comparator the field permits; the parameter is cast to a real number when the field is fractional.</param>
    public string Condition(string op, string parameter)
    {
        // For fractional fields the cast keeps the comparison numeric when the parameter is bound
        // as text; with op ">=" and "@p" this yields "(SELECT col FROM ...) >= CAST(@p AS REAL)".
        string cast = Fractional ? $"CAST({parameter} AS REAL)" : parameter;
        return $"{ValueSql} {op} {cast}";
    }

    /// <summary>
    /// A correlated subquery on Resources.Id, so each condition refers to the Resource in the outer
    /// query.
    /// </summary>
    private const string AuxiliaryOfResource = "FROM ResourcesAuxiliary WHERE " +
     "ResourcesAuxiliary.Resource = Resources.Id";

    /// <summary>
    /// Inspections are matched on both project and URL, because the same URL can occur in more than
    /// one project.
    /// </summary>
    private const string InspectionOfResource = "FROM ResourcesInspections WHERE " +
        "ResourcesInspections.Project = Resources.Project AND " +
        "ResourcesInspections.Url = Resources.Url";

    /// <summary>An inspection hint the search matches by value, one the crawl did not supply being no row rather than a false one.</summary>
    public static readonly FieldQuery Indexed = new(SearchField.SearchIndexed, false, false, ReadYesNo,
                                                     $"(SELECT Indexed {InspectionOfResource})");

    /// <summary>An inspection hint the search matches as self or other - whether the canonical page is another.</summary>
    public static readonly FieldQuery CanonicalSelfOrOther = new(SearchField.SearchCanonical, false, false, ReadSelfOrOther,
                                                                  $"(SELECT Canonical != Resources.Url {InspectionOfResource})");

    /// <summary>A signal the search resolves from whether the Resource has an inspection row at all, not from a value one of its rows carries.</summary>
    public static readonly FieldQuery Inspected = new(SearchField.SearchInspected, false, false, ReadYesNo,
                                                       $"EXISTS (SELECT 1 {InspectionOfResource})");

    /// <summary>A field whose query compares the number it is stored as, the typed value read as a number.</summary>
    public static FieldQuery Compare(SearchField field, string column)
        => new(field, true, true, ReadNumber, $"(SELECT {column} {AuxiliaryOfResource})");

    /// <summary>Whether the service supplied a value for the Resource, matched as yes or no.</summary>
    public static FieldQuery HasData(SearchField field, string serviceColumn)
        => new(field, false, false, ReadYesNo, $"EXISTS (SELECT 1 {AuxiliaryOfResource} AND {serviceColumn} IS NOT NULL)");

    /// <summary>The stored number, so equality corrects the typed decimal to the stored one.</summary>
    private static string? ReadNumber(string typed)
        => double.TryParse(typed, System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out double number)
            ? number.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null;

    /// <summary>The storage a declaration's value is kept as.</summary>
    private static string? ReadYesNo(string typed)
        => typed.ToLower() switch { "1" or "true" or "yes" => "1", "0" or "false" or "no" => "0", _ => null };

    /// <summary>
    /// A canonical hint the storage holds as a flag - true when the canonical page
    /// is another - kept reachable by the words a searcher reaches for instead.
    /// </summary>
    private static string? ReadSelfOrOther(string typed)
        => typed.ToLower() switch { "other" => "1", "self" => "0", _ => null };
}

/// <summary>
/// One inspection field known to the tool.
/// </summary>
/// <remarks>
/// Its storage key is its identity: the key the export names the column by, the address
/// a panel's sorting and a search's containment refer to it by, and the URL-safe label a
/// search request carries - free to stay the same whichever view names it. Everything
/// else a column needs about it hangs off the one value: its label on each view, how
/// <see cref="Read"/> pulls it out of the storage, whether it needs the premium scan,
/// and whether a search matches it - so a further column is a change here, not in the
/// panel, the export, the search page, the search and the premium summary all apart.
/// </remarks>
public sealed record Field
{
    /// <summary>The storage key - the export's column, the tests' print of a row, and a search's and panel's URL-safe name for it.</summary>
    public required string Key { get; init; }

    /// <summary>The storage table the field's values live in.</summary>
    public required AuxiliaryFamily Family { get; init; }

    /// <summary>The panel column's short heading.</summary>
    public required string Synopsis { get; init; }

    /// <summary>How the value is typed and formatted for display.</summary>
    public required FieldKind Kind { get; init; }

    /// <summary>Pulls the field's human-readable value out of the storage, empty when the Resource has no such declaration.</summary>
    public required Func<ResourceAuxiliary, object> Read { get; init; }

    /// <summary>Whether a free project's panel shows the field, which it otherwise reserves for premium scans.</summary>
    public bool Public { get; init; }

    /// <summary>How a panel sorts the field, where it offers to.</summary>
    public FieldSort? Sort { get; init; }

    /// <summary>How a search matches the field, where it offers to at all.</summary>
    public FieldQuery? Query { get; init; }

    /// <summary>Whether the field belongs to the Search family.</summary>
    public bool Search => Family == AuxiliaryFamily.Search;

    /// <summary>Whether the field holds a number - a count, a decimal, a duration or a size.</summary>
    public bool Numeric => Kind is FieldKind.Count or FieldKind.Rate or FieldKind.Position or FieldKind.Seconds;
}
