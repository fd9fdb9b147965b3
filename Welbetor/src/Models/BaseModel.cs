/*
 * Holds the shared base for model types: an ISO 8601 format with an exact parser, static SQL
 * builders that return empty values, and string helpers that shorten text or normalise its
 * whitespace.
 */
using System.ComponentModel.DataAnnotations;
using Humanizer;
using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

public class BaseModel : IDisposable
{

    /// <summary>
    /// The F digits drop trailing zero fractions and K writes the offset, so only strings in
    /// exactly this shape parse back.
    /// </summary>
    protected const string Iso8601Format = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK";

    public bool IsNewlyInserted { get; set; }
    
    public static DateTimeOffset Iso8601ToDateTime(string iso8601String)
    {
        // Invariant culture keeps parsing independent of the machine locale; a string that doesn't
        // match the format throws FormatException.
        return DateTimeOffset.ParseExact(iso8601String, Iso8601Format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
    }

    public static string SqlTableCreateCommand() {
        return string.Empty;
    }

    public static List<string> SqlIndexCreateCommands() {
        return new List<string>();
    }

    public static string SqlOrderedColumns() {
        return string.Empty;
    }

    public static string Truncate(string? value, int maxLength) {
        if (string.IsNullOrEmpty(value)) return value;
        // The result can be one character longer than maxLength because of the ellipsis:
        // ("abcdef", 3) gives "abc…". Null and empty input come back unchanged.
        return value.Length <= maxLength ? value : value.Substring(0, maxLength) + "…";
    }

    public static string TrimAndCollapseWhitespace(string? value) {
        // replaces all whitespace with a single space
        if (string.IsNullOrEmpty(value)) return value;
        // Trimming first stops leading and trailing runs from turning into a space: "  a \t\n b "
        // gives "a b".
        return System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"\s+", " ");
    }

	public void Dispose()
	{
	}

}
