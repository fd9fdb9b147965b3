using System.ComponentModel.DataAnnotations;
/// <summary>
/// View models store data state and respond to events.
/// </summary>
namespace Welbetor.ViewModels
{
    /// <summary>
    /// Crawling information form.
    /// </summary>
    public class ReportForm
    {
        /// <summary>
        /// Url is nullable, so Required is what rejects a missing value; Url then checks it is a
        /// fully qualified address.
        /// </summary>
        [Required(ErrorMessage = "Please enter a valid, fully qualified URL (e.g. http://example.com).")]
        [Url(ErrorMessage = "Please enter a valid, fully qualified URL (e.g. https://example.com).")]
        public string? Url { get; set; }
    }
}
