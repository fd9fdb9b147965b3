using System.ComponentModel.DataAnnotations;
using Welbetor.Utils;
using Microsoft.Data.Sqlite;

namespace Welbetor.ViewModels
{
    /// <summary>
    /// Validation form for adding project option Disallow paths.
    /// </summary>
    public class AddProjectSettingsDisallowForm
    {
        /// <summary>
        /// Match string.
        /// </summary>
        [Required(ErrorMessage = "Please enter a path value.")]
        public string Match { get; set; } = string.Empty;

        /// <summary>
        /// Contructor that handles creating internal data elements.
        /// </summary>
        public AddProjectSettingsDisallowForm() { }

        /// <summary>
        /// Is this form value a regex.
        /// </summary>
        public bool IsRegex { get; set; } = false;

        /// <summary>
        /// Helper function that resets the form.
        /// </summary>
        public void Reset()
        {
            // IsRegex goes back to false, so a reset form treats the next path as a plain match
            // string.
            IsRegex = false;
            Match = string.Empty;
        }

        /// <summary>
        /// Handle form submission.
        /// </summary>
        /// <returns>Always returns true.</returns>
        public async Task<bool> Submit()
        {
            // Submission only yields and reports success; the Required attribute on Match is the
            // only check on the path.
            await Task.Yield();
            return true;
        }
    }
}
