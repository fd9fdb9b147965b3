namespace Welbetor.ViewModels;

/// <summary>
/// One linked service's figures for a resource, as its panel shows them: the service's glyph
/// (for Ui.ServiceGlyph) and name, then one row per figure. A row with an empty key shows its
/// value on its own.
/// </summary>
public sealed record AuxiliaryDisplayService(char Glyph, string Name, IReadOnlyList<KeyValuePair<string, string>> Rows);
