namespace Welbetor.Utils
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Represents a data structure that encapsulates datasets returnable as a data URI.
    /// </summary>
    public class ExportedDataUri
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExportedDataUri"/> class with the specified data URI.
        /// </summary>
        /// <param name="datauri">The data URI.</param>
        public ExportedDataUri(string datauri)
        {
            // The format is fixed here and not taken from a parameter, so every instance reports
            // "datauri" however it was created.
            this.format = "datauri";
            this.datauri = datauri;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportedDataUri"/> class using default values.
        /// </summary>
        [JsonConstructor]
        public ExportedDataUri()
        {
            // Matches the fixed format of the other constructor; only datauri starts empty, so a
            // payload missing that field yields an empty string, not null.
            this.format = "datauri";
            this.datauri = string.Empty;
        }

        /// <summary>
        /// Gets or sets the format of the exported report.
        /// </summary>
        public string format { get; set; }

        /// <summary>
        /// Gets or sets the exported report as transformed to a data URI.
        /// </summary>
        public string datauri { get; set; }
    }
}
