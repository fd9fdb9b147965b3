namespace Welbetor.Cli;

/// <summary>
/// Column alignment.
/// </summary>
public enum ColumnAlign
{
    Left,
    Right
}


/// <summary>
/// The kind of value a flag takes.
/// </summary>
internal enum FlagKind
{
    Str,
    Bool,
    /// <summary>
    /// An unsigned double, a value that can't be negative.
    /// </summary>
    UDouble,
    UInt
}


/// <summary>
/// Semantic rendering style for an option's value in help.
/// </summary>
public enum RenderStyle
{
    Default,
    Id,
    Header,
    Url,
    Type,
    Name,
    ProjectId,
    Modified,
    Num,
    Flag
}
