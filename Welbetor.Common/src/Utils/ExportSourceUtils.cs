/*
 * Defines the export formats and the contract of an exportable source: it lists its fields, then
 * estimates or generates an export for a format and a set of chosen field names.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welbetor.Utils;

public enum ExportFileType
{
    Undefined,
    Csv,
    Excel,
    WarcHtml,
    WarcText,
}

public interface IExportSource
{
    bool SupportsWarc { get; }
    IReadOnlyList<ExportField> GetFields();
    Task<ExportEstimate> GetEstimate(ExportFileType fileType, IReadOnlyCollection<string> selectedFields);
    Task<string> Generate(ExportFileType fileType, IReadOnlyCollection<string> selectedFields);
}
