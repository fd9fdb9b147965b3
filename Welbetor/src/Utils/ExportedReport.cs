/*
 * Carries a report as a format tag, one header row and rows of string cells for JSON
 * serialization.
 */
using System.Text.Json.Serialization;

namespace Welbetor.Utils;

public class ExportedReport
{
    public ExportedReport(string type, List<string> headers, List<List<string>> rows)
    {
        format = type;
        this.headers = headers;
        this.rows = rows;
    }

    [JsonConstructor]
    public ExportedReport()
    {
        // JSON that omits a property keeps this default: csv, or an empty list.
        format = "csv";
        headers = new List<string>();
        rows = new List<List<string>>();
    }
    public string format { get; set; }
    public List<string> headers { get; set; }
    public List<List<string>> rows { get; set; }
}
