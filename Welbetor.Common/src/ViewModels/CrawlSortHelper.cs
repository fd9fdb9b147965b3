using Welbetor.Models;

namespace Welbetor.ViewModels;

/// <summary>
/// The sort of a crawl list as one option value: the field's name in lower case for ascending,
/// "-name" for descending ("-created", the newest first).
/// </summary>
public static class CrawlSortHelper
{
    /// <summary>
    /// The field and direction an option value names; anything unknown is the default, created
    /// descending.
    /// </summary>
    public static (CrawlSortField sortField, CrawlSortDirection direction) GetSortableSplitProperties(string value)
    {
        value = (value ?? string.Empty).Trim();
        CrawlSortDirection direction = value.StartsWith('-') ? CrawlSortDirection.Descending : CrawlSortDirection.Ascending;
        return Enum.TryParse(value.TrimStart('-'), true, out CrawlSortField field) && char.IsLetter(value.TrimStart('-').FirstOrDefault())
            ? (field, direction)
            : (CrawlSortField.Created, CrawlSortDirection.Descending);
    }

    public static string GetSortableOptionValue(CrawlSortField sortField, CrawlSortDirection direction)
    {
        return (direction == CrawlSortDirection.Descending ? "-" : string.Empty) + sortField.ToString().ToLowerInvariant();
    }
}
