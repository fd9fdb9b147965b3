namespace Welbetor.Utils
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Represents a data structure that encapsulates datasets returnable as a report.
    /// </summary>
    public class ExportedReport
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExportedReport"/> class with the specified report format.
        /// </summary>
        /// <param name="type">The format of the report (e.g., CSV, HTML, PDF).</param>
        /// <param name="headers">The headers of the report.</param>
        /// <param name="rows">The rows of the report.</param>
        public ExportedReport(string type, List<string> headers, List<List<string>> rows)
        {
            // The lists are stored by reference, not copied, so later changes the caller makes to
            // headers or rows show up in this report; null arguments are kept as null.
            this.format = type;
            this.headers = headers;
            this.rows = rows;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportedReport"/> class using default values.
        /// </summary>
        [JsonConstructor]
        public ExportedReport()
        {
            // Gives every property a non-null value, so a JSON payload that omits a field
            // deserializes to an empty format and empty lists rather than null.
            this.format = string.Empty;
            this.headers = new List<string>();
            this.rows = new List<List<string>>();
        }

        /// <summary>
        /// Gets or sets the format of the exported report (e.g., CSV, HTML, PDF).
        /// </summary>
        public string format { get; set; }

        /// <summary>
        /// Gets or sets the headers of the exported report.
        /// </summary>
        public List<string> headers { get; set; }

        /// <summary>
        /// Gets or sets the rows of the exported report.
        /// </summary>
        public List<List<string>> rows { get; set; }
    }
}
