namespace Welbetor.Utils;

/// <summary>
/// Estimates the size of an xlsx workbook from the CSV of the same cells. A workbook is zipped
/// XML: each cell is wrapped in markup, and the zip then packs the repeated markup and text well,
/// so the file comes out at a fraction of the CSV, plus the fixed parts every workbook carries
/// (styles, workbook, relationships).
/// </summary>
public static class ExcelSizeModel
{
    private const long PackageBytes = 4_000;
    private const double CompressedPerCsvByte = 0.4;

    public static long? FromCsvBytes(long csvBytes)
    {
        return csvBytes < 0 ? null : PackageBytes + (long)(csvBytes * CompressedPerCsvByte);
    }
}
