/*
 * Holds a single URL entered on a project form and declares validation attributes that reject
 * missing or malformed values.
 */
using System.ComponentModel.DataAnnotations;

namespace Welbetor.ViewModels
{
    public class ProjectForm
    {
        [Required(ErrorMessage = "Please enter a valid, fully qualified URL (e.g. http://example.com).")]
        [Url(ErrorMessage = "Please enter a valid, fully qualified URL (e.g. https://example.com).")]
        public string Url { get; set; }
    }
}
