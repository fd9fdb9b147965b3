using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using Welbetor.Utils;

namespace Welbetor.ViewModels
{
    /// <summary>
    /// Validation form for license validation.
    /// </summary>
    public class LicenseValidationForm
    {
        /// <summary>
        /// Email address that validation will be sent to.
        /// </summary>
        [Required(ErrorMessage = "Please enter a valid email (e.g. jules@example.com).")]
        [EmailAddress(ErrorMessage = "Please enter a valid email (e.g. jules@example.com).")]
        public string Email { get; set; } = string.Empty;

        /// <summary>
        /// String being validated.
        /// </summary>
        [Required(ErrorMessage = "Please enter the validation message.")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Response.
        /// </summary>
        public string Response { get; set; } = string.Empty;

        /// <summary>
        /// Constructor that handles creating internal data elements.
        /// </summary>
        public LicenseValidationForm() { }

        /// <summary>
        /// Helper function that resets the form.
        /// </summary>
        public void Reset()
        {
            Email = string.Empty;
            Message = string.Empty;
            Response = string.Empty;
        }

        /// <summary>
        /// Handle form submission, validating the email and message and storing the license when valid.
        /// </summary>
        /// <returns>True when the email and message validate, otherwise false.</returns>
        public async Task<bool> Submit()
        {
            // Leading and trailing whitespace is dropped before validation, so a pasted email or
            // message with stray spaces or newlines still validates.
            string email = Email.Trim();
            string message = Message.Trim();

            // The license is written only when the email and message validate as a pair; a failed
            // check leaves any stored license as it was.
            bool isValidLicense = LocalLicense.ValidateCompoundMessage(email, message);

            if (isValidLicense == true)
            {
                // A successful submit clears any earlier error text so a previous failure message
                // does not linger.
                Response = string.Empty;
                LocalLicense.WriteLicense(email, message);
            }
            else
            {
                Response = "The email and message could not be validated.";
            }

            // Nothing here awaits real work; the yield keeps the signature asynchronous for
            // callers that await it.
            await Task.Yield();
            return isValidLicense;
        }
    }
}
