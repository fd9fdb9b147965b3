/*
 * Broadcasts elapsed crawl time: both Update overloads end in OnUpdated, which raises Updated with
 * a CrawlTimerEventArgs whose ToString shows the TimeSpan as hours, minutes and seconds.
 */
namespace Welbetor.Events
{
    public class CrawlTimer
    {
        public CrawlTimer() { }

        private static readonly CrawlTimer SingletonInstance = new CrawlTimer();
        public static CrawlTimer Instance { get { return SingletonInstance; } }

        public event CrawlTimerUpdatedEventHandler Updated;
        /// <summary>
        /// Wraps a bare TimeSpan in new args so callers need not build them.
        /// </summary>
        public void Update(TimeSpan timer)
        {
            CrawlTimerEventArgs eva = new CrawlTimerEventArgs(timer);
            OnUpdated(eva);
        }
        public void Update(CrawlTimerEventArgs eva)
        {
            OnUpdated(eva);
        }

        protected virtual void OnUpdated(CrawlTimerEventArgs eva)
        {
            // is there any anonymous subscribers?
            Updated?.Invoke(this, eva);
        }
    }
    public class CrawlTimerEventArgs : EventArgs
    {
        public CrawlTimerEventArgs(TimeSpan timer)
        {
            Timer = timer;
        }

        public TimeSpan Timer { get; set; }

        public override string ToString()
        {
            // Days are dropped, so 1 day 2 hours 3 minutes 4 seconds prints as 02:03:04.
            return string.Format("{0:00}:{1:00}:{2:00}", Timer.Hours, Timer.Minutes, Timer.Seconds);
        }
    }
}
