namespace Welbetor.Cli;

/// <summary>
/// One column of a console <c>Table</c>: its label, alignment, cell style, an optional
/// minimum width and an optional renderer that writes a cell itself.
/// </summary>
/// <param name="Renderer">
/// Called with the raw cell value, the column width and the writer, in place of the padding and the
/// style; it does its own padding.
/// </param>
public sealed record TableColumn(
    string Label,
    ColumnAlign Align = ColumnAlign.Left,
    RenderStyle Style = RenderStyle.Default,
    int? MinWidth = null,
    Action<string, int, TextWriter>? Renderer = null)
{
    /// <summary>
    /// Set by the Table constructor: the largest of the label, the longest cell and MinWidth. A
    /// column shared by two tables keeps the width of the table built last.
    /// </summary>
    public int ComputedWidth { get; set; }

    /// <summary>
    /// The value padded to ComputedWidth on the side Align leaves open. A value wider than the
    /// column is returned whole.
    /// </summary>
    public string Pad(string value)
        => Align == ColumnAlign.Right ? value.PadLeft(ComputedWidth) : value.PadRight(ComputedWidth);

    /// <summary>
    /// The label padded like a cell, so the header lines up with the rows.
    /// </summary>
    public string PadHeader() => Pad(Label);
}
