/*
 * Export formats, Csv or Excel; zero, the default, means Undefined.
 */
namespace Welbetor.Utils;

public enum ExportFileType
{
    Undefined = 0,
    Csv = 1,
    Excel = 2
}
