namespace Welbetor.Utils;

/// <summary>
/// One column an export source offers: its key, the short description shown beside it, and
/// whether the field picker starts with it ticked.
/// </summary>
public sealed record ExportField(string Key, string Synopsis, bool DefaultSelected);
