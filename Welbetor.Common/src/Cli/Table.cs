/*
 * Renders rows of strings as an aligned text table on a TextWriter. The constructor checks that
 * every row has exactly one cell per column, then sizes each column and stores that width on the
 * shared TableColumn objects. Print then writes a header line, a divider line and one line per
 * row. Each cell goes either through the column's own Renderer or through a ConsoleUtils helper
 * chosen by the column's Style.
 */
using System.Linq;

namespace Welbetor.Cli;

/// <summary>Builds and prints a human-readable table to console output.</summary>
public sealed class Table {
  /// <summary>The cell separator.</summary>
  const string CellSeparator = "   ";
  /// <summary>The outer margin.</summary>
  const string Margin = " ";

  #region Columns and Rows

  /// <summary>Column definitions.</summary>
  readonly IReadOnlyList<TableColumn> columns;
  /// <summary>Rows of values.</summary>
  readonly IReadOnlyList<IReadOnlyList<string>> rows;

  #endregion

  TextWriter writer;
  public TextWriter Writer {
    get => writer;
    set => writer = value;
  }

  public Table(
    IReadOnlyList<TableColumn> columns,
    IReadOnlyList<IReadOnlyList<string>> rows,
    TextWriter writer
  ) {
    this.columns = columns;
    this.rows = rows;
    this.writer = writer;

    // Row lengths are checked before widths are computed, so row[i] in the width pass can never go
    // out of range.
    for (var a = 0; a < this.rows.Count; a++) {
      var row = this.rows[a];
      if (row.Count != this.columns.Count) {
        throw new ArgumentException(
          $"Row {a} has {row.Count} cell(s) but there are {this.columns.Count} column(s).",
          nameof(rows)
        );
      }
    }

    for (var i = 0; i < this.columns.Count; i++) {
      var col = this.columns[i];
      // With no rows the content width is 0, so the label and MinWidth alone decide the width.
      var contentWidth = this.rows.Count > 0 ? this.rows.Max(row => row[i].Length) : 0;
      // Example: label "Name" (4), longest cell 9 characters and MinWidth 6 give a width of 9. The
      // result is written onto the caller's TableColumn instance, so a column object reused in
      // another table keeps whichever width was computed last.
      col.ComputedWidth = Math.Max(Math.Max(col.Label.Length, contentWidth), col.MinWidth ?? 0);
    }
  }

  #region Output

  public void Print() {
    PrintHeader();
    PrintDivider();
    foreach (var row in rows) {
      PrintRow(row);
    }
  }

  void PrintHeader() {
    ConsoleUtils.TableBorder(" ", writer);
    for (var i = 0; i < columns.Count; i++) {
      if (i > 0) {
        ConsoleUtils.TableBorder(CellSeparator, writer);
      }
      ConsoleUtils.TableHeader(columns[i].PadHeader(), writer);
    }
    ConsoleUtils.TableBorder(" ", writer);
    ConsoleUtils.WL(writer);
  }
  void PrintDivider() {
    // The divider spans the cells plus the separators between them but not the outer single
    // spaces. Example: widths 4, 9 and 6 with the three-character separator give 19 + 2 × 3 = 25
    // dashes.
    var totalWidth = columns.Sum(c => c.ComputedWidth) + (columns.Count - 1) * CellSeparator.Length;
    // The leading and trailing spaces match the single spaces that the header and every row print
    // at each edge, so the divider lines up under them.
    ConsoleUtils.TableBorder(" " + new string('─', totalWidth) + " ", writer);
    ConsoleUtils.WL(writer);
  }
  void PrintRow(IReadOnlyList<string> row) {
    ConsoleUtils.TableBorder(" ", writer);
    for (var i = 0; i < columns.Count; i++) {
      if (i > 0) {
        ConsoleUtils.TableBorder(CellSeparator, writer);
      }
      RenderCell(columns[i], row[i]);
    }
    ConsoleUtils.TableBorder(" ", writer);
    ConsoleUtils.WL(writer);
  }
  void RenderCell(TableColumn col, string value) {
    if (col.Renderer != null) {
      // A custom renderer gets the raw, unpadded value and the column width, so it does its own
      // padding; the Style switch is skipped entirely.
      col.Renderer.Invoke(value, col.ComputedWidth, writer);
      return;
    }

    var padded = col.Pad(value);
    switch (col.Style) {
      case RenderStyle.Id:
        ConsoleUtils.TableId(padded, writer); break;
      case RenderStyle.Header:
        ConsoleUtils.TableHeader(padded, writer); break;
      case RenderStyle.Url:
        ConsoleUtils.TableUrl(padded, writer); break;
      case RenderStyle.Type:
        ConsoleUtils.TableType(padded, writer); break;
      case RenderStyle.Name:
        ConsoleUtils.TableName(padded, writer); break;
      case RenderStyle.ProjectId:
        ConsoleUtils.TableProjectId(padded, writer); break;
      case RenderStyle.Modified:
        ConsoleUtils.TableModified(padded, writer); break;
      case RenderStyle.Num:
        ConsoleUtils.TableNum(padded, writer); break;
      case RenderStyle.Flag:
        ConsoleUtils.Flag(padded, writer); break;
      // Any Style value not listed above falls back to Desc.
      default:
        ConsoleUtils.Desc(padded, writer); break;
    }
  }
  #endregion
}
