/*
 * Relays crawl log lines through a shared instance. Update raises Updated synchronously with the
 * caller's CrawlLogEventArgs, and those args render themselves as a timed line.
 */
using Welbetor.ViewModels;

namespace Welbetor.Events;

public class CrawlLog
{
    public const string TimingPlaceholder = "—.—s";

    public CrawlLog()
    {
    }

    public static CrawlLog Instance => SingletonInstance;

    private static readonly CrawlLog SingletonInstance = new CrawlLog();

    public event CrawlLogUpdatedEventHandler? Updated;

    public void Update(CrawlLogEventArgs eva)
    {
        OnUpdated(eva);
    }

    protected virtual void OnUpdated(CrawlLogEventArgs eva)
    {
        Updated?.Invoke(this, eva);
    }
}

public class CrawlLogEventArgs(string message, long timing = 0) : EventArgs
{
    public string Message { get; set; } = message;

    public long Timing { get; set; } = timing;

    public override string ToString()
    {
        // The stamp is the local hours and minutes at the moment ToString runs, not when the args
        // were made. Timing is in milliseconds, so 1234 shows as 1.23s, 0 as 0.00s, and any
        // negative value as the placeholder.
        var index = DateTime.Now;
        var timing = string.Empty;

        if (Timing >= 0)
            timing = (Timing / 1000F).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "s";
        else
            timing = CrawlLog.TimingPlaceholder;

        return $"{index:HH:mm} · {timing} · {Message}";
    }
}
