namespace Welbetor.Utils;

/// <summary>
/// What an export would produce: the rows that match, the rows the file takes (no more than the
/// format's row limit), the expected file size when it can be measured, and whether the limit cut
/// the rows short.
/// </summary>
public sealed record ExportEstimate(uint TotalRows, uint ExportRows, long? EstimatedBytes, bool Capped, uint RowLimit);
