/*
 * Wraps an in-memory table of string rows as an export source for CSV or Excel, keeping only
 * columns with a non-empty heading plus optional trailing extra columns. The constructor fixes the
 * column list once; GetFields, GetEstimate and Generate then work by position in that list.
 * Estimates are exact UTF-8 byte counts of the selected cells, and Generate passes the selected
 * columns to Export.GenerateFromJson as a report.
 */
using Welbetor.Auxiliary;
using Welbetor.Utils;

namespace Welbetor.Utils;

public class TableExportSource : IExportSource
{
    private readonly List<string>       exportHeaders;
    private readonly List<List<string>> exportRows;

    public bool SupportsWarc
    {
        get { return false; }
    }

    public TableExportSource(List<string>       headings,
                             IReadOnlyList<List<string>> rows,
                             List<string>? exportExtraHeadings = null)
    {
        // Positions of columns with a non-empty heading, in their original order; values are later
        // read from these positions.
        var exportIndices = headings
                           .Select((h, i) => (h, i))
                           .Where(x => !string.IsNullOrEmpty(x.h))
                           .Select(x => x.i)
                           .ToList();
        exportHeaders = exportIndices.Select(i => headings[i]).ToList();

        // Extra values start right after the full heading count, including columns dropped for an
        // empty heading.
        var visibleCount = headings.Count;
        var hasExtra     = exportExtraHeadings is { Count: > 0 };
        if (hasExtra)
            exportHeaders.AddRange(exportExtraHeadings!);

        exportRows = rows.Select(row =>
        {
            // Positions past the end of a short row are skipped, leaving that row with fewer
            // cells.
            var filtered = exportIndices
                          .Where(i => i < row.Count)
                          .Select(i => row[i])
                          .ToList();

            // Extra values are copied only while both the row and the extra heading list still
            // have entries.
            if (hasExtra)
                for (var c = visibleCount;
                     c < row.Count && c < visibleCount + exportExtraHeadings!.Count;
                     c++)
                    filtered.Add(row[c]);

            return filtered;
        }).ToList();
    }

    public IReadOnlyList<ExportField> GetFields()
    {
        return exportHeaders.Select(h =>
        {
            // Auxiliary columns start unselected and use their synopsis as description; all others
            // start selected, with an empty description when none is known.
            if (Fields.IsAuxiliary(h))
                return new ExportField(h, Fields.Synopsis(h), false);

            return Export.TableFieldDescriptions.TryGetValue(h, out var d)
                ? new ExportField(h, d, true)
                : new ExportField(h, string.Empty, true);
        }).ToList();
    }

    /// <summary>
    /// Works synchronously and returns a completed task; file types other than CSV and Excel get no
    /// size.
    /// </summary>
    public Task<ExportEstimate> GetEstimate(ExportFileType fileType,
                                            IReadOnlyCollection<string> selectedFields)
    {
        var maxResults   = Export.GetMaxResults(fileType);
        var total        = (uint)exportRows.Count;
        var isCapped     = total > maxResults;
        var rowsToExport = isCapped ? maxResults : total;

        var csvBytes = EstimateCsvBytes(selectedFields, rowsToExport);

        long? compressed = fileType switch
                           {
                               ExportFileType.Csv   => csvBytes,
                               ExportFileType.Excel => ExcelSizeModel.FromCsvBytes(csvBytes),
                               _                    => null
                           };

        return Task.FromResult(new ExportEstimate(total, rowsToExport, compressed,
                                                  isCapped, maxResults));
    }

    /// <summary>
    /// Example: selected headers "url" and "title" give 3 + 5 + 2 = 10 bytes; a row "a.com","Hi"
    /// adds 5 + 2 + 2 = 9.
    /// </summary>
    private long EstimateCsvBytes(IReadOnlyCollection<string> selectedFields, uint rows)
    {
        var indices  = SelectedIndices(selectedFields);
        var bytes    = indices.Sum(i => (long)System.Text.Encoding.UTF8.GetByteCount(exportHeaders[i]))
                     + indices.Count;

        // Rows is already capped at the row count, so the index stays in range.
        for (var r = 0; r < (long)rows; r++)
        {
            var row = exportRows[r];
            foreach (var i in indices)
                if (i < row.Count)
                    bytes += System.Text.Encoding.UTF8.GetByteCount(row[i]);
            bytes += indices.Count;
        }

        return bytes;
    }

    public Task<string> Generate(ExportFileType fileType,
                                 IReadOnlyCollection<string> selectedFields)
    {
        var indices      = SelectedIndices(selectedFields);
        var maxResults   = Export.GetMaxResults(fileType);

        var exportedReport = new ExportedReport
                             {
                                 format  = fileType == ExportFileType.Excel ? "xlsx" : "csv",
                                 headers = indices.Select(i => exportHeaders[i]).ToList(),
                                 rows    = exportRows.Take((int)maxResults).Select(row =>
                                              indices.Select(i => i < row.Count ? row[i] : string.Empty)
                                                     .ToList()).ToList()
                             };

        var export = new Export();
        var result = export.GenerateFromJson(exportedReport);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Indices follow header order, not the order of selectedFields, and a repeated header matches
    /// at each position.
    /// </summary>
    private List<int> SelectedIndices(IReadOnlyCollection<string> selectedFields)
    {
        var indices = new List<int>();
        for (var i = 0; i < exportHeaders.Count; i++)
            if (selectedFields.Contains(exportHeaders[i]))
                indices.Add(i);
        return indices;
    }
}
