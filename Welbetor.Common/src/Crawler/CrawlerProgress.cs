/*
 * Relays a crawler's progress to shared listeners. Each of the three report interfaces calls its
 * handler directly on the reporting thread. The log handler also stores each line in the crawler's
 * log buffer. A one-second timer, started in the constructor, reports elapsed time while the
 * stopwatch runs, and disposing stops it.
 */
using Welbetor.Events;
using Welbetor.Utils;

namespace Welbetor.Crawler;

internal class CrawlerProgress : IDisposable
{
    private readonly Crawler crawler;

    public CrawlerProgress(Crawler crawler)
    {
        this.crawler = crawler;

        TimerInterface     = new InlineProgress<CrawlTimerEventArgs>(ReportTimerOnUpdated);
        LogInterface       = new InlineProgress<CrawlLogEventArgs>(ReportLogOnUpdated);
        UpdateInterface    = new InlineProgress<CrawlUpdateEventArgs>(ReportUpdateOnUpdated);
        Watch.Reset();

        // The timer fires at once, then every second on a thread-pool thread. oneSecond is already
        // set here because field initializers run before the constructor body.
        ProgressTimer = new Timer(_ => TimerTick(), null, TimeSpan.Zero, oneSecond);
    }

    public readonly IProgress<CrawlUpdateEventArgs> UpdateInterface;
    public readonly IProgress<CrawlLogEventArgs>    LogInterface;
    public readonly IProgress<CrawlTimerEventArgs>  TimerInterface;

    public Timer ProgressTimer;

    private readonly TimeSpan oneSecond = TimeSpan.FromSeconds(1);

    public StopWatchWithOffset Watch = new(TimeSpan.FromSeconds(0));

    private void TimerTick()
    {
        // Ticks while the stopwatch is stopped send no report.
        if (Watch.IsRunning)
        {
            var elapsedTimeSpan = Watch.ElapsedTimeSpan;

            TimerInterface.Report(new CrawlTimerEventArgs(elapsedTimeSpan));
        }
    }

    private void ReportTimerOnUpdated(CrawlTimerEventArgs args)
    {
        CrawlTimer.Instance.Update(args);
    }

    public void ReportUpdateOnUpdated(CrawlUpdateEventArgs args)
    {
        // Counts are stored on the crawler before listeners are told, so a listener reading
        // crawler.Counts sees the new values.
        crawler.Counts = args.Counts;

        CrawlUpdate.Instance.Update(args);
    }

    private void ReportLogOnUpdated(CrawlLogEventArgs args)
    {
        // A null report, or one arriving while the crawler has no project settings, is neither
        // stored nor passed on.
        if (args == null || crawler.Project?.SettingsObject == null) return;

        // AddOrUpdate may rewrite an earlier placeholder line in place instead of appending a new
        // one.
        crawler.CrawlLogEntries.AddOrUpdate(args.ToString());

        CrawlLog.Instance.Update(args);
    }

    public void Dispose()
    {
        ProgressTimer?.Dispose();
    }

    /// <summary>
    /// A lightweight in-line <see cref="IProgress{T}"/> implementation that calls its handler directly,
    /// without the <c>SynchronizationContext</c> dependency and without the dispatch that
    /// <see cref="Progress{T}"/> performs.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
    {
        /// <summary>
        /// The handler runs synchronously on the caller's thread, so the timer and crawl threads
        /// may invoke handlers at the same time.
        /// </summary>
        public void Report(T value) => handler(value);
    }
}
