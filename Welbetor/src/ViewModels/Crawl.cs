/*
 * Holds the state behind a project crawl view: the current Project, derived display strings and
 * status values, and a history list of finished crawls. SetProject swaps the project and raises
 * property-change notifications so bound views refresh. GetHistory then fills History from stored
 * crawls. The display and status properties are computed on each get, and their setters discard
 * any assigned value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Welbetor.Models;
using Welbetor.Utils;

namespace Welbetor.ViewModels
{
    /// <summary>
    /// Represents one point in the crawl history: a display label and the local modification time.
    /// Value is not set by the constructor and stays 0 unless assigned.
    /// </summary>
    public class CrawlHistoryItem
    {
        public CrawlHistoryItem(string name, DateTimeOffset modified)
        {
            Name = name;
            Modified = modified;
        }

        public string Name { get; set; }

        public int Value { get; set; }

        public DateTimeOffset Modified { get; set; }
    }

    /// <summary>
    /// Represents a named count; both values come from the constructor.
    /// </summary>
    public class CrawlDistributionItem
    {
        public CrawlDistributionItem(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public int Value { get; set; }
    }

    public class Crawl : INotifyPropertyChanged, IDisposable
    {
        public List<CrawlHistoryItem> History { get; set; } = new();

        public Crawl()
        {
            Project = null;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public Project? Project { get; private set; }

        public String DisplayTitle
        {
            get
            {
                if (Project == null)
                {
                    return String.Empty;
                }
                // Only the host, lower-cased, forms the title; the scheme and path are left out.
                return Project.Url.Host.ToLower();
            }
            set
            {
                return;
            }
        }

        public String DisplayUrl
        {
            get
            {
                if (Project == null)
                {
                    return String.Empty;
                }
                return Project.Url.AbsoluteUri;
            }
            set
            {
                return;
            }
        }

        /// <summary>
        /// Disabled when robots data is older than 365 days; Error when robots rules disallow the
        /// project's root path for the "welbetor" agent.
        /// </summary>
        public ProjectIconStatus CrawlerStatus
        {
            get
            {
                // This span is 365 days; robots data updated before now minus this span counts as
                // stale. When RobotsUpdated is null, the age check is skipped and the robots rules
                // are evaluated.
                TimeSpan thresholdTimeSpan = new TimeSpan(365, 0, 0, 0);
                if (Project?.RobotsUpdated is not null && Project.RobotsUpdated < (DateTimeOffset.UtcNow - thresholdTimeSpan))
                {
                    return ProjectIconStatus.Disabled;
                }
                if (!Project!.GetRobots().Allowed(Project.Url.AbsolutePath, "welbetor"))
                {
                    return ProjectIconStatus.Error;
                }
                return ProjectIconStatus.Ok;
            }
            set
            {
                return;
            }
        }

        public ProjectIconStatus NetworkStatus
        {
            get
            {
                // The value is read live from the shared network status instance on each get, so
                // NotifyNetwork only needs to raise the change event.
                if (NetworkStatusInformation.Instance.IsInternetAvailable)
                {
                    return ProjectIconStatus.Ok;
                }
                else
                {
                    return ProjectIconStatus.Error;
                }
            }
            set
            {
                return;
            }
        }

        /// <summary>
        /// Raises change notifications for the two display properties and for the
        /// CrawlerStatusColor and NetworkStatusColor names. Listeners bound to those names re-read
        /// their values for the new project.
        /// </summary>
        public void SetProject(Project project)
        {
            Project = project;
            NotifyPropertyChanged("DisplayTitle");
            NotifyPropertyChanged("DisplayUrl");
            NotifyPropertyChanged("CrawlerStatusColor");
            NotifyPropertyChanged("NetworkStatusColor");
            return;
        }

        public void NotifyNetwork()
        {
            NotifyPropertyChanged("NetworkStatusColor");
            return;
        }

        /// <summary>
        /// Rebuilds History from the project's stored crawls and does nothing when no project is
        /// set. It reverses the order FilterByProject returns and keeps only complete crawls. The
        /// label puts the date and a 12-hour time on two lines, so a crawl at 14:05 local time
        /// shows 02:05 PM on the second line.
        /// </summary>
        public async Task GetHistory()
        {
            if (Project == null)
            {
                return;
            }
            Crawls viewCrawls = new Crawls();
            List<Models.Crawl> crawls = await viewCrawls.FilterByProject(Project.Id, false);
            crawls.Reverse();
            History.Clear();
            foreach (Models.Crawl crawl in crawls)
            {
                if (crawl.Complete)
                {
                    History.Add(new CrawlHistoryItem(crawl.Modified.ToLocalTime().ToString("yyyy-MM-dd\nhh:mm tt"), crawl.Modified.ToLocalTime()));
                }
            }
        }

        /// <summary>
        /// Drops the project reference and empties History. It also calls GC.SuppressFinalize, as
        /// in the standard dispose pattern.
        /// </summary>
        public void Dispose()
        {
            Project = null;
            History.Clear();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With CallerMemberName, a call that gives no name reports the calling member's name.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
