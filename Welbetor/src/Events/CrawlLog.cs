/*
 * Publishes crawl log messages: Update passes a CrawlLogEventArgs to every Updated subscriber, and
 * the args format themselves as a clock time, elapsed seconds and the message.
 */
using System.Globalization;

namespace Welbetor.Events
{
    public class CrawlLog
    {
        public CrawlLog() { }

        private static readonly CrawlLog SingletonInstance = new CrawlLog();
        /// <summary>
        /// Shared instance where publishers and subscribers meet; the public constructor still
        /// allows separate instances, each with its own subscriber list.
        /// </summary>
        public static CrawlLog Instance { get { return SingletonInstance; } }

        public event CrawlLogUpdatedEventHandler Updated;
        public void Update(CrawlLogEventArgs eva)
        {
            OnUpdated(eva);
        }

        protected virtual void OnUpdated(CrawlLogEventArgs eva)
        {
            // is there any anonymous subscribers?
            Updated?.Invoke(this, eva);
        }
    }
    public class CrawlLogEventArgs : EventArgs
    {
        public CrawlLogEventArgs(string message, long timing = 0)
        {
            Message = message;
            Timing = timing;
        }

        public string Message { get; set; }
        public long Timing { get; set; }

        public override string ToString()
        {
            DateTime now = DateTime.Now;
            string t = string.Empty;
            // Timing is read as milliseconds, e.g. 1500 gives "1.50s"; any negative value prints a
            // placeholder instead.
            if (Timing >= 0)
            {
                t = (Timing / 1000f).ToString("0.00", CultureInfo.InvariantCulture) + "s";
            }
            else
            {
                t = "—.—s";
            }
            return string.Format("{0} · {1} · {2}", now.ToString("HH:mm"), t, Message);
        }
    }
}
