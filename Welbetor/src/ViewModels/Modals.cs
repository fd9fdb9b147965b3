/*
 * Provides view models for modal forms: a feedback form that posts a message to a remote service,
 * and two forms that collect project ids, field names and search options for the Api queries. Each
 * field definition list pairs a field key the Api methods check with a short description for
 * display. Both API forms load the project list synchronously, in the constructor and in
 * UpdateProjects, and block until the Projects query finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Welbetor.Utils;
using Welbetor.Models;
using System.Text.Json.Nodes;

namespace Welbetor.ViewModels
{
    /// <summary>
    /// Represents feedback entry, with validation attributes on Email and Message. Reset puts every
    /// field back to its default, including a success message in Response.
    /// </summary>
    public class FeedbackForm
    {
        public FeedbackForm()
        {
            Reset();
        }

        [Required(ErrorMessage = "Please enter a valid email (e.g. jules@example.com).")]
        [EmailAddress(ErrorMessage = "Please enter a valid email (e.g. jules@example.com).")]
        public string Email { get; set; }

        [Required(ErrorMessage = "Please enter a message.")]
        public string Message { get; set; }

        public string Type { get; set; }

        public string Response { get; set; }

        /// <summary>
        /// A new list is built on each access, and its first entry is the default Type.
        /// </summary>
        public List<string> Types => new()
        {
            "billing questions or concerns",
            "bug or program crash",
            "happy thoughts",
            "other",
        };

        public override string ToString()
        {
            return $"{Type} | {Email} | {Message}";
        }

        public void Reset()
        {
            Response = "Message sent, thanks for sharing.";
            Type = Types[0];
            Email = string.Empty;
            Message = string.Empty;
            return;
        }

        /// <summary>
        /// Posts the feedback as URL-encoded form data and then resets the form. Response is
        /// cleared first, so only an exception thrown by the post leaves error text. After Reset
        /// restores the success message, that error text, if any, is put back.
        /// </summary>
        public async Task Submit(string versionInfo, string licenceInfo, string systemInfo)
        {
            // Copy data, caputured at the time of him clicking "Submit"
            String email = Email;
            String message = Message;
            String category = Type;
            Response = string.Empty;

            // Construct message
            string bodyMessage = message;
            // The version, licence and system details follow a blank line, so they travel inside
            // the message field.
            bodyMessage += "\n\n";
            bodyMessage += $"Version: {versionInfo}\n";
            bodyMessage += $"License: {licenceInfo}\n";
            bodyMessage += $"System: {systemInfo}\n";

            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("User-Agent", Crawler.Client.UserAgent);
            var requestUri = new Uri(Settings.AtRemoteServices("https://feedback.example/api/feedback/"));
            var formContent = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "email", email },
                { "category", category },
                { "message", bodyMessage },
            });
            try
            {
                await client.PostAsync(requestUri, formContent);
            }
            catch (Exception)
            {
                Response = "An error occurred. Feedback is not currently working. Sorry.";
            }
            // Reset overwrites Response, so the current value is saved first.
            string response = Response;
            Reset();
            if (response != string.Empty)
            {
                Response = response;
            }
        }
    }

    /// <summary>
    /// Holds the selections for a project listing query. Ids and Fields start empty and gain no
    /// duplicates when changed through the Add methods.
    /// </summary>
    public class ApiProjectsForm
    {
        public List<UInt32> Ids = new();
        public List<string> Fields = new();
        /// <summary>
        /// Keys match the optional fields GetProjects reads: created, image and modified.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> fieldDefinitions = new()
        {
            new KeyValuePair<string, string>("created", "ISO 8601 date/time, project created"),
            new KeyValuePair<string, string>("image", "datauri of project icon"),
            new KeyValuePair<string, string>("modified", "ISO 8601 date/time, project modified"),
        };
        private List<Project> projectDefinitions = new();

        public ApiProjectsForm()
        {
            UpdateProjects();
        }

        public void UpdateProjects()
        {
            Projects viewProjects = new Projects();
            // Blocks on the async query through Result, so the calling thread waits for the
            // project list.
            projectDefinitions = viewProjects.All().Result;
            return;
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
            return;
        }

        /// <summary>
        /// Removing a name that is not present leaves the list unchanged.
        /// </summary>
        public void RemoveField(string name)
        {
            Fields.Remove(name);
            return;
        }

        public void AddProject(UInt32 projectId)
        {
            if (Ids.Contains(projectId))
            {
                return;
            }
            Ids.Add(projectId);
            return;
        }

        public void RemoveProject(UInt32 projectId)
        {
            Ids.Remove(projectId);
            return;
        }
    }

    public class ApiResourcesForm
    {
        public string Query { get; set; } = String.Empty;

        public List<string> Fields = new();

        /// <summary>
        /// Keys match the optional fields GetResources checks.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> fieldDefinitions = new()
        {
            new KeyValuePair<string, string>("assets", "array of assets(HTML only)"),
            new KeyValuePair<string, string>("content", "page/file contents"),
            new KeyValuePair<string, string>("headers", "HTTP headers"),
            new KeyValuePair<string, string>("links", "array of outlinks(HTML only)"),
            new KeyValuePair<string, string>("name", "page/file name"),
            new KeyValuePair<string, string>("norobots", "crawler indexable"),
            new KeyValuePair<string, string>("status", "HTTP status code"),
            new KeyValuePair<string, string>("time", "request time, in seconds"),
            new KeyValuePair<string, string>("type", "resource type, html, pdf, image, etc."),
        };

        public ResourceCollection ResourceCollection { get; set; } = ResourceCollection.Any;

        public bool IncludeExternal { get; set; } = true;

        public ApiResourcesForm()
        {
            UpdateProjects();
        }

        public UInt32 Project { get; set; }

        private List<Project> projectDefinitions = new();

        public void UpdateProjects()
        {
            Projects viewProjects = new Projects();
            projectDefinitions = viewProjects.All().Result;
            return;
        }

        public void SelectDefaultProject()
        {
            // Picks the first loaded project, or 0 when the list is empty, so the result depends
            // on the last UpdateProjects call.
            Project = projectDefinitions.Count > 0 ? projectDefinitions[0].Id : 0;
            return;
        }

        public List<KeyValuePair<string, string>> GetFieldDefinitions()
        {
            return fieldDefinitions;
        }

        public List<ResourceCollection> GetResourceCollections()
        {
            // Lists each enum value except Unknown, in enum order, as the choices for a resource
            // collection.
            List<ResourceCollection> collections = Enum.GetValues(typeof(ResourceCollection)).Cast<ResourceCollection>().ToList();
            var collectionUnknown = collections.Single(r => r == ResourceCollection.Unknown);
            collections.Remove(collectionUnknown);

            return collections;
        }

        public void AddField(string name)
        {
            if (Fields.Contains(name))
            {
                return;
            }
            Fields.Add(name);
            return;
        }

        public void RemoveField(string name)
        {
            Fields.Remove(name);
            return;
        }
    }
}
