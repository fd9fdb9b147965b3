using Welbetor.Crawler;

namespace Welbetor.Cli.Actions;

// Ctrl+C pauses the crawl instead of killing the process: the queues are
// already on disk, so the next `welbetor crawl` resumes where this one
// stopped. The handler pauses the crawler, waits (bounded) for it to finalize,
// then runs FinalizeCrawl so the paused summary is recorded, and the process
// exits normally. A second Ctrl+C is not intercepted and kills as usual.
internal sealed class PauseOnCancel : IDisposable
{
    private const int FinalizePollMs = 100;
    private const int MaxFinalizeWaitMs = 120_000;
    /// <summary>
    /// 120000 / 100 gives up to 1200 polls, about two minutes, before finalizing anyway.
    /// </summary>
    private const int MaxFinalizeAttempts = MaxFinalizeWaitMs / FinalizePollMs;

    private readonly Crawler.Crawler crawler;
    private readonly ProgressDisplay display;
    private readonly CrawlLogger logger;
    private readonly ConsoleCancelEventHandler handler;
    /// <summary>
    /// Continuations run asynchronously so the awaiting crawl loop does not resume on the Ctrl+C
    /// handler thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Volatile because it is set on the cancel-handler thread and read by the polling loop.
    /// </summary>
    private volatile bool triggered;
    private bool disposed;

    public PauseOnCancel(Crawler.Crawler crawler, ProgressDisplay display, CrawlLogger logger)
    {
        this.crawler = crawler;
        this.display = display;
        this.logger = logger;
        // When cancel handling is disabled, Ctrl+C keeps its default behaviour.
        if (ConsoleUtils.IsCancelEnabled)
        {
            handler = OnCancel;
            Console.CancelKeyPress += handler;
        }
        else
        {
            handler = OnCatalystCancel;
        }
    }

    public bool Triggered => triggered;

    // True when the crawl finished on its own; false once a pause has completed.
    public Task<bool> WaitForCompletionAsync()
    {
        // Without a pause the task completes with true; once a pause starts, only the handler
        // completes it.
        if (!triggered)
            completion.TrySetResult(true);
        return completion.Task;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Unsubscribes only when the constructor subscribed, which uses the same condition.
        if (ConsoleUtils.IsCancelEnabled)
            Console.CancelKeyPress -= handler;
    }

    private async void OnCatalystCancel(object? sender, ConsoleCancelEventArgs e)
    {
        // No-op: never subscribed to CancelKeyPress.
    }

    private async void OnCancel(object? sender, ConsoleCancelEventArgs e)
    {
        // A second Ctrl+C returns before setting Cancel, so the default termination goes ahead.
        if (triggered) return;
        triggered = true;
        e.Cancel = true; // do not kill - wind the crawl down cleanly

        try
        {
            // The display is stopped first so the pause message is not overdrawn by a repaint.
            display.Stop();
            display.ClearLine();
            Console.Error.WriteLine("[pause] Ctrl+C received, pausing crawl...");
            logger.Log("PAUSE", "Ctrl+C received, pausing crawl...");

            crawler.PauseCrawl();

            // Wait, bounded, for the crawl to finalize.
            var attempts = 0;
            // Finalizing runs even after the wait runs out, so a summary is recorded either way.
            while (!crawler.IsFinalized() && attempts++ < MaxFinalizeAttempts)
                await Task.Delay(FinalizePollMs);

            // Record the paused (or complete) summary.
            await crawler.FinalizeCrawl();
        }
        catch (Exception ex)
        {
            // Nothing may escape an async void handler; the queues are on disk
            // either way, so the pause still counts.
            try { logger.Log("ERROR", "Pause handler: " + ex.Message); }
            catch { /* the log file may be what failed */ }
        }
        finally
        {
            // Always completes with false, even after an error, so WaitForCompletionAsync never
            // hangs.
            completion.TrySetResult(false);
        }
    }
}
