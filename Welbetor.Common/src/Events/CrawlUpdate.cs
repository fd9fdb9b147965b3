/*
 * Passes a crawl's project counts to subscribers through a shared instance. Update raises Updated
 * synchronously, and nothing happens when no one has subscribed.
 */
using Welbetor.Models;

namespace Welbetor.Events;

public class CrawlUpdate
{
    public CrawlUpdate()
    {
    }

    public static CrawlUpdate Instance => SingletonInstance;

    private static readonly CrawlUpdate SingletonInstance = new CrawlUpdate();

    public event CrawlUpdateUpdatedEventHandler? Updated;

    public void Update(CrawlUpdateEventArgs eva)
    {
        OnUpdated(eva);
    }

    protected virtual void OnUpdated(CrawlUpdateEventArgs eva)
    {
        Updated?.Invoke(this, eva);
    }
}

public class CrawlUpdateEventArgs(ProjectCounts counts) : EventArgs
{
    public ProjectCounts Counts { get; set; } = counts;

    public override string ToString()
    {
        // Returns a fixed label; Counts does not appear in it.
        return "{{ CrawlUpdateEventArgs }}";
    }
}
