namespace Welbetor.Cli;

/// <summary>
/// One command-line option. The same descriptor serves the command line, its help, the MCP crawler
/// schema and the messages of <c>ProjectUpdateRequest</c>, so a name or a choice changes in one
/// place. Compared by reference: every option is one instance in <see cref="Flags"/>.
/// </summary>
internal sealed class Flag
{
    /// <summary>
    /// The long name with its leading dashes, e.g. "--crawler-crawl-delay". The MCP argument of a
    /// crawler option is the same name without the dashes.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// The one-letter alias with its dash, e.g. "-p", or null when the option has none.
    /// </summary>
    public string? Short { get; init; }

    /// <summary>
    /// What follows the option on the command line. Bool is a switch that takes no value; an
    /// option that is set to true or false takes the word as a Str with Vals "true, false".
    /// </summary>
    public FlagKind Kind { get; init; } = FlagKind.Str;

    /// <summary>
    /// The accepted values joined with ", ", or empty for free text. When every value is true or
    /// false the MCP schema makes the option a boolean, when every value is a number a number, and
    /// otherwise an enum.
    /// </summary>
    public string Vals { get; init; } = "";

    /// <summary>
    /// One or two sentences for help and for the MCP schema.
    /// </summary>
    public string Desc { get; init; } = "";

    /// <summary>
    /// True when setting the option needs a paid license (help and the schema say so). The check
    /// itself is made where the value is applied.
    /// </summary>
    public bool Licensed { get; init; }
}
