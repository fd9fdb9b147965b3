/*
 * Broadcasts elapsed crawl time through a shared instance. Either Update overload raises Updated
 * synchronously; the TimeSpan overload first wraps its value in CrawlTimerEventArgs.
 */
using Welbetor.ViewModels;

namespace Welbetor.Events;

public class CrawlTimer
{
    public CrawlTimer()
    {
    }

    public static CrawlTimer Instance => SingletonInstance;

    private static readonly CrawlTimer SingletonInstance = new CrawlTimer();

    public event CrawlTimerUpdatedEventHandler? Updated;

    public void Update(TimeSpan timer)
    {
        var eva = new CrawlTimerEventArgs(timer);

        OnUpdated(eva);
    }

    public void Update(CrawlTimerEventArgs eva)
    {
        OnUpdated(eva);
    }

    protected virtual void OnUpdated(CrawlTimerEventArgs eva)
    {
        Updated?.Invoke(this, eva);
    }
}

public class CrawlTimerEventArgs(TimeSpan timer) : EventArgs
{
    public TimeSpan Timer { get; set; } = timer;

    public override string ToString()
    {
        // Uses the span's hour, minute and second components and drops fractions, so 1h 2m 3.5s
        // prints 01:02:03.
        return $"{Timer.Hours:00}:{Timer.Minutes:00}:{Timer.Seconds:00}";
    }
}
