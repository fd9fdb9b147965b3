namespace Welbetor.Cli;

/// <summary>
/// Writes a choice list the way help, error messages and <see cref="Flag.Vals"/> show it.
/// </summary>
public static class ChoiceFormatting
{
    /// <summary>
    /// The choices in their given order, e.g. "single, gentle, standard, turbo" for the separator
    /// ", ". Blank entries are left out, so a list never shows an empty value.
    /// </summary>
    public static string Join(IEnumerable<string> choices, string separator)
        => string.Join(separator, choices.Where(choice => !string.IsNullOrWhiteSpace(choice)));
}
