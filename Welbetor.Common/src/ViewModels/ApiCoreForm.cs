/*
 * Holds the state of an API form: the chosen project id, a list of ids and a list of field names
 * kept free of duplicates. The project list comes from `Projects().All()` through
 * `UpdateProjects`, and `SelectDefaultProject` reads that list, so it only finds a project after
 * `UpdateProjects` has run.
 */
using Welbetor.Models;

namespace Welbetor.ViewModels;

public class ApiCoreForm
{
    protected List<KeyValuePair<string, string>> fieldDefinitions = [];
    protected List<Project> projectDefinitions = [];
    public uint Project { get; set; }
    public List<uint> Ids = [];
    public List<string> Fields = [];

    public List<KeyValuePair<string, string>> GetFieldDefinitions()
    {
        return fieldDefinitions;
    }

    public async Task UpdateProjects()
    {
        projectDefinitions = await new Projects().All();
    }

    public void SelectDefaultProject()
    {
        // Takes the first loaded project's Id, or 0 when no projects are loaded.
        Project = (uint)(projectDefinitions.Count > 0 ? projectDefinitions[0].Id : 0);
    }

    public List<Project> GetProjectDefinitions()
    {
        return projectDefinitions;
    }

    public void AddField(string name)
    {
        // A name already in the list is ignored, so each field name appears at most once.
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
