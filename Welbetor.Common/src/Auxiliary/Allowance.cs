using System.Collections.Concurrent;

namespace Welbetor.Auxiliary;

/// <summary>
/// API call quotas are metered by the day.
/// Whether to stop asking for a property is remembered here, in memory, for the rest of the day.
/// </summary>
public static class Allowance
{
    private static readonly ConcurrentDictionary<string, DateOnly> refusedOn = new();

    /// <summary>
    /// The day is local time, so a refusal expires at local midnight.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Marking again replaces any earlier day for the same property.
    /// </summary>
    public static void MarkRefused(string property, DateOnly day) => refusedOn[property] = day;

    /// <summary>
    /// A mark from another day does not count. Stale entries stay until overwritten.
    /// </summary>
    public static bool IsRefused(string property, DateOnly day)
        => refusedOn.TryGetValue(property, out var marked) && marked == day;

    public static bool IsRefused(string property) => IsRefused(property, Today);
}
