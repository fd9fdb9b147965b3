using Microsoft.AspNetCore.Components.Forms;
using Welbetor.Models;

namespace Welbetor.ViewModels;

/// <summary>
/// The new-project form: a site (one URL) or a list (one URL a line), and whether the crawl
/// starts on its own once the project is made.
/// </summary>
public class ProjectCreateForm
{
    public ProjectType Type { get; set; } = ProjectType.CrawledUrl;
    public string Url { get; set; } = string.Empty;
    public string UrlList { get; set; } = string.Empty;
    public bool Autorun { get; set; } = true;

    /// <summary>
    /// Checks the field the type uses and puts what is wrong under it: a site needs one absolute
    /// http or https URL, a list one or more, every line such a URL (a trailing * asks for the
    /// pages below it).
    /// </summary>
    public bool ValidateProjectUrls(ValidationMessageStore messages)
    {
        messages.Clear();
        if (Type == ProjectType.CrawledList)
        {
            string[] lines = UrlList.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length == 0 || !FormUrlUtils.ValidUrls(lines.Select(line => line.TrimEnd('*')).ToArray()))
            {
                messages.Add(() => UrlList, "Please enter one valid, fully qualified URL a line (e.g. https://example.com/).");
                return false;
            }
            return true;
        }

        if (!FormUrlUtils.ValidUrl(Url))
        {
            messages.Add(() => Url, "Please enter a valid, fully qualified URL (e.g. https://example.com).");
            return false;
        }
        return true;
    }
}
