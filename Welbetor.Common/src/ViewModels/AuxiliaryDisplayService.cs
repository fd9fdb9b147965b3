namespace Welbetor.ViewModels;

/// <summary>
/// One linked service's values for a resource, as the resource page lists them: the service's
/// glyph and name, then a row a value. An empty key shows the value on its own.
/// </summary>
public sealed record AuxiliaryDisplayService(char Glyph, string Name, IEnumerable<KeyValuePair<string, string>> Rows);
