/*
 * Lists projects with their activity counts and creates new ones, turning connection failures into
 * ProjectCreateException messages meant for display. UpdateProjectsList fills List from the
 * database, and the result is kept as a cache until ClearCache resets it. Both CreateProject
 * overloads request a site's address through the crawler client first and may replace it with the
 * address it redirected to. ProjectListable wraps one Models.Project with its counts to derive
 * labels and status icons. It raises PropertyChanged with an empty name, meaning all properties,
 * after the icon or robots data is refreshed.
 */
using Welbetor.Events;
using Welbetor.Models;
using Microsoft.Data.Sqlite;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Humanizer;

namespace Welbetor.ViewModels
{
    /// <summary>
    /// Carries the text shown to the user when a project cannot be created.
    /// </summary>
    public class ProjectCreateException : Exception
    {
        public ProjectCreateException(string message) : base(message) { }
        public ProjectCreateException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class Projects : IDisposable
    {
        /// <summary>
        /// Null means the next UpdateProjectsList call reloads from the database. Otherwise it is
        /// the same list object as List, so clearing List in Dispose empties it as well.
        /// </summary>
        private List<ProjectListable>? cachedProjectList = null;
        public List<ProjectListable> List { get; set; } = [];
        private List<Models.Project> ProjectModelList { get; set; } = [];

        public Projects() { }

        public void Dispose()
        {
            List.Clear();
            ProjectModelList.Clear();

            GC.SuppressFinalize(this);
        }

        public void ClearCache()
        {
            cachedProjectList = null;
        }

        /// <summary>
        /// Runs SQLite's VACUUM, which rebuilds the database file, on a pooled connection; the
        /// connection and command are then returned to their pools.
        /// </summary>
        public async Task Vacuum()
        {
            Stopwatch sw = Stopwatch.StartNew();
            SqliteConnection connection = await Database.Instance.GetPooledConnection();

                const string sql = "VACUUM;";
                SqliteCommand vacuumCommand = Database.Instance.GetPooledCommand(connection, sql);
                await vacuumCommand.ExecuteNonQueryAsync();

                Database.Instance.PutPooledConnection(connection);
                Database.Instance.PutPooledCommand(vacuumCommand);

            sw.Stop();
        }

        /// <summary>
        /// On a cache miss, it loads every project and refreshes each one's modified time and
        /// counts before adding it. The awaits run one project at a time, so the cost grows with
        /// the number of projects.
        /// </summary>
        public async Task UpdateProjectsList()
        {
            if (cachedProjectList == null)
            {
                Stopwatch sw = Stopwatch.StartNew();
                ProjectModelList = await new Models.Projects().All();

                List.Clear();
                foreach (Models.Project project in ProjectModelList)
                {
                    await project.UpdateModified();

                    ProjectListable pl = new (project);
                    await pl.UpdateCounts();
                    List.Add(pl);
                }
                sw.Stop();

                cachedProjectList = List;
            }
            else
            {
                List = cachedProjectList;
            }
        }

        public async Task<Models.Project?> CreateProject(string inUrl)
        {
            Models.Project? project = null;

            Uri? url;
            // Only absolute URIs get through; "example.com" without a scheme fails here.
            if (System.Uri.TryCreate(inUrl, UriKind.Absolute, out url) == true)
            {
                Stopwatch sw = Stopwatch.StartNew();
                HttpResponseMessage? response = null;

                try
                {
                    Crawler.Client client = new ();
                    HttpClient httpClient = client.CreateHttpClient();
                        httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };

                        // Resulting URI could be different from input URI (http redirection).
                        response = await client.GetResult(url.AbsoluteUri, null);
                        if (response.RequestMessage != null)
                        {
                            Uri requestUri = Crawler.Client.SanitizeUri(response.RequestMessage.RequestUri);

                            if (requestUri.Host == url.Host)
                            {
                                if (requestUri.AbsolutePath == url.AbsolutePath)
                                {
                                    url = requestUri;
                                }
                            }
                            else
                            {
                                // Since the host is different, accept the redirection.
                                url = requestUri;
                            }
                        }
                    else
                    {
                        // With no request message on the response, the method returns null without
                        // creating a project.
                        return null;
                    }

                    httpClient.Dispose();
                }
                catch (Exception)
                {
                    // When the exception came before a response was assigned, the header cannot be
                    // read and the generic message is thrown.
                    string res = string.Empty;
                    IEnumerable<string>? err;
                    // The error text comes from the response's X-WelbeTor header when present.
                    if (response != null && response.Headers.TryGetValues("X-WelbeTor", out err) == true)
                    {
                        res = err!.First();
                    }
                    if (res != string.Empty)
                    {
                        string badness = res;
                        // Rewrites known low-level error fragments into user-facing wording; text
                        // without a matching fragment passes through unchanged.
                        badness = badness.Replace("but no data of the requested type was found", "but the host did not respond");
                        badness = badness.Replace("No such host is known.", "Hostname DNS could not be resolved. This means either you're not connected to the internet, or the host is not in DNS.");
                        badness = badness.Replace("System.Threading.Tasks.TaskCanceledException", "The server did not respond within the time allotted. You may increase the network timeout in options.");
                        throw new ProjectCreateException($"{badness}");
                    }
                    else
                    {
                        throw new ProjectCreateException($"Error connecting. Check that the URL is valid, and internet is available.");
                    }
                }

                Models.Projects dbProject = new ();
                // Looks up the project by its final URL and creates it when it is missing.
                project = await dbProject.GetOrCreate(url);

                // Reuses the cached list when one is held; it reloads only after ClearCache.
                await UpdateProjectsList();

                sw.Stop();
                DebugLog.Instance.Update("created new project, " + url.Host, sw.ElapsedMilliseconds);

                // Clears the processing overlay's message and hides it.
                ProcessingOverlay.Instance.Update(string.Empty, false);
            }
            else
            {
                throw new ProjectCreateException($"Could not connect to {url}. Check that the URL is formatted correctly."); 
            }

            return project;
        }

        /// <summary>
        /// These three methods pass straight through to a fresh Models.Projects instance.
        /// </summary>
        public async Task<Models.Project?> GetById(uint id)
        {
            return await new Models.Projects().GetById(id);
        }

        public async Task<List<Models.Project>> All()
        {
            return await new Models.Projects().All();
        }

        public async Task<List<Models.Project>> FilterByIds(List<uint> ids)
        {
            return await new Models.Projects().FilterByIds(ids);
        }

        /// <summary>
        /// Creates a site (one URL) or list (one URL a line) project under the given name. A site's
        /// URL is requested first, as CreateProject(inUrl) does: an address that can't be reached
        /// is refused, and a redirect to another host, or to the same path, is taken as the
        /// project's URL. A project that already has these URLs is returned as it is.
        /// </summary>
        public async Task<Models.Project?> CreateProject(string name, ProjectType type, string urls)
        {
            List<Uri> valid = urls.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => System.Uri.TryCreate(line.TrimEnd('*'), UriKind.Absolute, out Uri? uri) ? uri : null)
                .Where(uri => uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                .Select(uri => uri!)
                .ToList();
            if (valid.Count == 0)
            {
                throw new ProjectCreateException($"Could not connect to {urls.Trim()}. Check that the URL is formatted correctly.");
            }

            Stopwatch sw = Stopwatch.StartNew();
            // Only site projects are requested before being stored.
            if (type == ProjectType.CrawledUrl)
            {
                Uri url = valid[0];
                using Crawler.Client client = new();
                HttpResponseMessage response = await client.GetResult(url.AbsoluteUri, null);
                // The client answers a failure with a response carrying the reason in X-WelbeTor,
                // and without the request it was sent for.
                if (response.RequestMessage == null)
                {
                    // Same error rewording as the single-URL overload; an empty header falls back
                    // to the generic message.
                    string badness = response.Headers.TryGetValues("X-WelbeTor", out IEnumerable<string>? err) ? err.First() : string.Empty;
                    badness = badness.Replace("but no data of the requested type was found", "but the host did not respond");
                    badness = badness.Replace("No such host is known.", "Hostname DNS could not be resolved. This means either you're not connected to the internet, or the host is not in DNS.");
                    badness = badness.Replace("System.Threading.Tasks.TaskCanceledException", "The server did not respond within the time allotted. You may increase the network timeout in options.");
                    throw new ProjectCreateException(badness != string.Empty ? badness : "Error connecting. Check that the URL is valid, and internet is available.");
                }

                Uri requestUri = Crawler.Client.SanitizeUri(response.RequestMessage.RequestUri!);
                if (requestUri.Host != url.Host || requestUri.AbsolutePath == url.AbsolutePath)
                {
                    url = requestUri;
                }
                // A site project is stored with just this one address, and any other lines are
                // dropped.
                urls = url.AbsoluteUri;
            }

            Models.Project? project = await new Models.Projects().GetOrCreate(name, type, urls);
            if (project == null)
            {
                throw new ProjectCreateException($"Could not connect to {urls.Trim()}. Check that the URL is formatted correctly.");
            }

            // Forces the next UpdateProjectsList call to reload, so the new project appears.
            ClearCache();
            sw.Stop();
            DebugLog.Instance.Update("created project, " + project.Name, sw.ElapsedMilliseconds);

            return project;
        }
    }

    /// <summary>
    /// Wraps one project for list display; counts stay null until UpdateCounts runs.
    /// </summary>
    public class ProjectListable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        readonly Welbetor.Models.Project project;
        Welbetor.Models.ProjectCounts? counts = null;

        public ProjectListable(Welbetor.Models.Project project)
        {
            this.project = project;
        }

        public uint Id { get { return project.Id; } }
        public string Host { get { return project.Url.Host.ToLower(); } }
        public string Title { get { return $"{project.Url.Host}{(project.Url.AbsolutePath == "/" ? "" : project.Url.AbsolutePath)}"; } }
        public string HistoricalLabel 
        { 
            get 
            {
                // With null counts, the lifted comparisons are false, so a project without loaded
                // counts reads as "created".
                return (counts?.TotalPagesOrAssetsIndexed > 0 || counts?.TotalQueuerQueued > 0)  ? "updated" : "created";
            }
        }
        public string HistoricalTime { get { return project.Modified.Humanize(); } }

        public ProjectIconStatus LinkStatus
        {
            get
            {
                // Allow to go unchecked until first activity.
                if ((counts?.TotalPagesOrAssetsIndexed > 0 || counts?.TotalQueuerQueued > 0))
                {
                    // Counts are non-null here, because the lifted comparison above is true only
                    // for a loaded value.
                    if (counts.PagesInternalError > 0)
                    {
                        return ProjectIconStatus.Error;
                    }
                    return ProjectIconStatus.Ok;
                }

                return ProjectIconStatus.Disabled;
            }
        }

        public ProjectIconStatus CrawlerStatus
        {
            get
            {
                // Allow to go unchecked for one year.
                TimeSpan year = new TimeSpan(365, 0, 0, 0);
                // A robots update older than 365 days shows as disabled, whatever the rules say.
                if (project.RobotsUpdated < DateTimeOffset.UtcNow - year)
                {
                    return ProjectIconStatus.Disabled;
                }

                // Checks whether robots rules allow the user agent "welbetor" to crawl the
                // project's start path.
                if (!project.GetRobots().Allowed(project.Url.AbsolutePath, "welbetor"))
                {
                    return ProjectIconStatus.Error;
                }

                return ProjectIconStatus.Ok;
            }
        }

        public string IconDataURI { get { return project.GetProjectIconDataURI(); } }
        /// <summary>
        /// These two counts read zero until UpdateCounts has run.
        /// </summary>
        public uint IndexCount { get { return counts?.TotalPagesOrAssetsIndexed ?? 0; } }
        public uint QueueCount { get { return counts?.TotalQueuerQueued ?? 0; } }

        public Models.Project GetProject()
        {
            return project;
        }

        public async Task UpdateCounts()
        {
            // Replaces the counts with a fresh query for this project.
            counts = await new Models.ProjectCounts(project).Get();
        }

        public async Task UpdateCrawls()
        {
            await Task.Yield();
        }

        // Stores icon inside of database if applicable, and returns if it's new.
        public async Task<bool> UpdateProjectIcon()
        {
            bool newIcon = false;

            // Fetches only when no icon is stored, and returns true whenever it tried, without
            // checking what GetInitialIcon stored.
            if (project.Icon.Length == 0)
            {
                await project.GetInitialIcon();

                NotifyPropertyChanged("");
                newIcon = true;
            }

            return newIcon;
        }

        // Returns true if robots.txt got updated.
        public async Task<bool> UpdateRobotsText()
        {
            // Results equal true if robots file was actually requested w/ async side effects happen.
            bool result = await project.UpdateRobotsLazy();
            // Notifies only when UpdateRobotsLazy reports that it actually requested the file.
            if (result == true)
            {
                NotifyPropertyChanged("");
            }

            return result;
        }

        /// <summary>
        /// The empty default name tells listeners that every property may have changed.
        /// </summary>
        private void NotifyPropertyChanged(string prop = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
