/*
 * Carries project count snapshots to listeners: Update hands a CrawlUpdateEventArgs holding a
 * ProjectCounts to every Updated subscriber.
 */
using Welbetor.Models;

namespace Welbetor.Events
{
    public class CrawlUpdate
    {
        public CrawlUpdate() { }

        private static readonly CrawlUpdate SingletonInstance = new CrawlUpdate();
        /// <summary>
        /// Single shared publisher; subscribers attached here see only updates sent through this
        /// same instance.
        /// </summary>
        public static CrawlUpdate Instance { get { return SingletonInstance; } }

        public event CrawlUpdateUpdatedEventHandler Updated;
        public void Update(CrawlUpdateEventArgs eva)
        {
            OnUpdated(eva);
        }

        protected virtual void OnUpdated(CrawlUpdateEventArgs eva)
        {
            // is there any anonymous subscribers?
            Updated?.Invoke(this, eva);
        }
    }
    public class CrawlUpdateEventArgs : EventArgs
    {
        public CrawlUpdateEventArgs(ProjectCounts counts)
        {
            Counts = counts;
        }

        public ProjectCounts Counts { get; set; }

        /// <summary>
        /// Prints a fixed label only; the counts themselves are not included.
        /// </summary>
        public override string ToString() { return string.Format("{{ CrawlUpdateEventArgs }}"); }
    }
}
