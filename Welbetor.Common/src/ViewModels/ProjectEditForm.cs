using Microsoft.AspNetCore.Components.Forms;
using Welbetor.Models;

namespace Welbetor.ViewModels;

/// <summary>
/// The edit form of one project row: its name, its URLs (a list's can change, a site's is shown
/// only) and an icon uploaded to replace the stored one.
/// </summary>
public class ProjectEditForm
{
    private readonly Project? project;

    public ProjectEditForm()
    {
        Reset();
    }

    public ProjectEditForm(Project project)
    {
        this.project = project;
        Reset();
    }

    public uint ProjectId { get; private set; }
    public ProjectType Type { get; private set; }
    public string TypeDisplay { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string UrlList { get; set; } = string.Empty;
    /// <summary>The uploaded icon, already made a PNG; null until one is chosen.</summary>
    public byte[]? NewIconBytes { get; set; }
    /// <summary>The uploaded icon as a data URI for the preview; empty shows the stored icon.</summary>
    public string? IconPreviewUri { get; set; }

    /// <summary>
    /// Puts the project's stored values back and drops an uploaded icon.
    /// </summary>
    public void Reset()
    {
        ProjectId = project?.Id ?? 0;
        Type = project?.Type ?? ProjectType.Unknown;
        TypeDisplay = Type == ProjectType.CrawledList ? "List" : "Site/Directory";
        Name = project?.Name ?? string.Empty;
        Url = project?.Url.AbsoluteUri ?? string.Empty;
        UrlList = project?.Urls ?? string.Empty;
        NewIconBytes = null;
        IconPreviewUri = null;
    }

    /// <summary>
    /// A name is required and may not be another project's; a list's URLs must each be an
    /// absolute http or https URL, and not be the same list as another project's.
    /// </summary>
    public bool ValidateEdit(List<ProjectListable> projects, ValidationMessageStore messages)
    {
        messages.Clear();
        bool valid = true;
        string name = Name.Trim();
        List<Project> others = projects.Where(listed => listed.Id != ProjectId).Select(listed => listed.GetProject()).ToList();

        if (name.Length == 0)
        {
            messages.Add(() => Name, "Please enter a project name.");
            valid = false;
        }
        else if (others.Any(other => string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            messages.Add(() => Name, "Another project already has this name.");
            valid = false;
        }

        if (Type == ProjectType.CrawledList)
        {
            string[] lines = UrlList.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length == 0 || !FormUrlUtils.ValidUrls(lines.Select(line => line.TrimEnd('*')).ToArray()))
            {
                messages.Add(() => UrlList, "Please enter one valid, fully qualified URL a line (e.g. https://example.com/).");
                valid = false;
            }
            else if (others.Any(other => other.Urls == string.Join('\n', lines)))
            {
                messages.Add(() => UrlList, "Another project already has these URLs.");
                valid = false;
            }
        }

        return valid;
    }
}
