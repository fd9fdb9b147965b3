using System.ComponentModel.DataAnnotations;
using Welbetor.Utils;
using Microsoft.Data.Sqlite;

namespace Welbetor.ViewModels
{
    /// <summary>
    /// Validation form for adding project option Custom HTTP Headers.
    /// </summary>
    public class AddProjectSettingsHeaderForm
    {
        /// <summary>
        /// HTTP header name.
        /// </summary>
        [Required(ErrorMessage = "Please enter a HTTP header name.")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// HTTP header value.
        /// </summary>
        [Required(ErrorMessage = "Please enter a HTTP header value.")]
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Constructor that handles creating internal data elements.
        /// </summary>
        public AddProjectSettingsHeaderForm() { }

        /// <summary>
        /// Helper function that resets the form.
        /// </summary>
        public void Reset()
        {
            // Both fields are required, so after a reset the form is invalid until they are filled
            // in again.
            Name = string.Empty;
            Value = string.Empty;
        }

        /// <summary>
        /// Handle form submission.
        /// </summary>
        /// <returns>Always returns true.</returns>
        public async Task<bool> Submit()
        {
            // Submission only yields and reports success; the Required attributes are the only
            // checks on name and value.
            await Task.Yield();
            return true;
        }
    }
}
