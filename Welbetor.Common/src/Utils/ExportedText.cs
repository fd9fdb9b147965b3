namespace Welbetor.Utils
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Represents a data structure that encapsulates datasets returnable as a blob of text.
    /// </summary>
    public class ExportedText
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExportedText"/> class with the specified report format and text.
        /// </summary>
        /// <param name="type">The format of the report (e.g., CSV, HTML, PDF).</param>
        /// <param name="text">The text blob.</param>
        public ExportedText(string type, string text)
        {
            // Both arguments are stored as given with no check, so null or empty values pass
            // straight into the serialized JSON.
            this.format = type;
            this.text = text;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportedText"/> class using default values.
        /// </summary>
        [JsonConstructor]
        public ExportedText()
        {
            // Defaults the format to "text" rather than empty, so a payload without a format field
            // still reads as plain text.
            this.format = "text";
            this.text = string.Empty;
        }

        /// <summary>
        /// Gets or sets the format of the exported report (e.g., CSV, HTML, PDF).
        /// </summary>
        public string format { get; set; }

        /// <summary>
        /// Gets or sets the exported report as transformed to text blob.
        /// </summary>
        public string text { get; set; }
    }
}
