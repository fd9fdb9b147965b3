using Welbetor.Models;

namespace Welbetor.ViewModels;

/// <summary>
/// State of the crawls form in the API explorer, beside ApiProjectsForm and ApiResourcesForm: the
/// project, which crawls (complete, incomplete or any) and the fields asked for. AddField ignores
/// duplicates, so the list holds each field once.
/// </summary>
public class ApiCrawlsForm
{
    public List<string> Fields = new();

    private readonly List<KeyValuePair<string, string>> fieldDefinitions = new()
    {
        new KeyValuePair<string, string>("created", "ISO 8601 date/time, crawl started"),
        new KeyValuePair<string, string>("modified", "ISO 8601 date/time, crawl last changed"),
        new KeyValuePair<string, string>("report", "the crawl's report, once complete"),
        new KeyValuePair<string, string>("time", "time the crawl took, in milliseconds"),
    };

    private List<Project> projectDefinitions = new();

    public ApiCrawlsForm()
    {
        UpdateProjects();
    }

    public uint Project { get; set; }

    public CrawlCompleteStatus Complete { get; set; } = CrawlCompleteStatus.Any;

    public void UpdateProjects()
    {
        Projects viewProjects = new Projects();
        projectDefinitions = viewProjects.All().Result;
    }

    /// <summary>
    /// Falls back to 0 when there are no projects.
    /// </summary>
    public void SelectDefaultProject()
    {
        Project = projectDefinitions.Count > 0 ? projectDefinitions[0].Id : 0;
    }

    public List<KeyValuePair<string, string>> GetFieldDefinitions()
    {
        return fieldDefinitions;
    }

    public List<Project> GetProjectDefinitions()
    {
        return projectDefinitions;
    }

    public void AddField(string name)
    {
        if (Fields.Contains(name))
        {
            return;
        }
        Fields.Add(name);
    }

    public void RemoveField(string name)
    {
        Fields.Remove(name);
    }
}
