/*
 * Runs the crawl command for one project and returns its exit code. It resolves the project and
 * crawl mode, exiting early when the project is missing or the mode is refused. A full project
 * crawl drives the shared crawler with a live stderr display and a Ctrl+C pause, then renders a
 * summary. Any other target goes through RunServiceAsync, which awaits the mode's own task while
 * echoing inspection status. CrawlLogger receives START, DONE, ERROR and per-request lines on both
 * paths.
 */
using System.Text.Json.Nodes;
using Welbetor.Auxiliary;
using Welbetor.Models;
using Welbetor.ViewModels;

namespace Welbetor.Cli.Actions;

internal static class CrawlAction
{
    /// <summary>
    /// Shared by both paths: the full crawl's indexing poll and the service run's status poll.
    /// </summary>
    private const int PollIntervalMs = 500;
    private const int EventDrainMs = 250; // give the final Log events time to flush

    public static async Task<int> RunAsync(CrawlVerb verb)
    {
        // Started before project resolution, so the elapsed time printed at the end covers the
        // whole command.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var api = new Api();

        var project = await ProjectResolver.ResolveAsync(verb.Project);
        if (project == null)
        {
            ConsoleUtils.ExitWithHelp(2, $"Error: Project not found: {verb.Project}");
        }

        // A null mode means a refusal; only NothingToDo counts as success and prints the message
        // with exit code 0.
        var (mode, message, refusal) = await CrawlMode.Resolve(project, verb.Mode);
        if (mode == null)
        {
            if (refusal == CrawlModeRefusal.NothingToDo)
            {
                Console.WriteLine(message);
                return 0;
            }
            // AlreadyRunning maps to exit code 7 and every other refusal to 1.
            ConsoleUtils.ExitWithHelp(refusal == CrawlModeRefusal.AlreadyRunning ? 7 : 1,
                $"Error: {message}");
        }

        var crawler = Crawler.Crawler.Instance;
        await crawler.SetProject(project, primeLog: false);

        // With no log path the logger's writer stays null and every log call does nothing; the
        // using disposes it after either path returns.
        using var logger = new CrawlLogger(verb.Log);

        // Any target other than Project takes the service path, which reuses this crawler, logger
        // and stopwatch.
        if (mode.Target != CrawlTarget.Project)
            return await RunServiceAsync(verb, project, mode, crawler, logger, stopwatch);

        // ── Store (full crawl): streaming progress display ──
        try
        {
            // Render-Get is the only supported JavaScript engine. If the project
            // turns that on but Chromium cannot be located, the crawl falls back
            // to a plain HTTP fetch - and we say so up front (and in the
            // summary) instead of silently delivering a different link graph.
            string? chromiumWarning = null;
            if (project.SettingsObject.JavascriptEnabled && !Crawler.RenderGetProxy.IsAvailable())
            {
                chromiumWarning = "JavaScript rendering is configured but Chromium is unavailable; defaulting to the HTTP crawler.";
                logger.Log("WARN", chromiumWarning);
            }

            // Live progress display via CrawlLog events.
            using var display = new ProgressDisplay(crawler);

            // Soft-cancel hook: Ctrl+C pauses the crawl instead of killing it.
            using var pauser = new PauseOnCancel(crawler, display, logger);

            // The handlers are kept in locals so the finally block can unsubscribe the same
            // delegate instances.
            Events.CrawlUpdateUpdatedEventHandler onUpdate = (_, ev) => display.UpdateCounts(ev.Counts);
            Events.CrawlLogUpdatedEventHandler onLog = (_, ev) =>
            {
                display.UpdateLastMessage(ev.Message, ev.Timing);
                logger.RecordConnectionEvent(ev.Message, ev.Timing);
            };

            Events.CrawlUpdate.Instance.Updated += onUpdate;
            Events.CrawlLog.Instance.Updated += onLog;
            try
            {
                display.Start();
                if (mode.Resume)
                {
                    logger.Log("START", $"resume crawl for {project.Name} (id: {project.Id})");
                    await crawler.ResumeCrawl();
                }
                else
                {
                    logger.Log("START", $"new crawl for {project.Name} (id: {project.Id})");
                    await crawler.StartCrawl();
                }
                // The loop ends when the crawler stops indexing or when Ctrl+C has triggered a
                // pause, checking every PollIntervalMs.
                while (crawler.IsIndexing() && !pauser.Triggered)
                    await Task.Delay(PollIntervalMs);
                // Completes at once if no pause was triggered; otherwise this waits until the
                // pause handler has finished finalizing the crawl.
                await pauser.WaitForCompletionAsync();
                await Task.Delay(EventDrainMs);
            }
            finally
            {
                // Unsubscribing first means late events no longer reach the display or the logger
                // while they shut down.
                Events.CrawlUpdate.Instance.Updated -= onUpdate;
                Events.CrawlLog.Instance.Updated -= onLog;
                // Stop waits until no timer tick is in flight, so ClearLine is not overwritten by
                // a final repaint and the summary starts on a blank line.
                display.Stop();
                logger.FlushOpenConnections();
                display.ClearLine();
            }

            ApiCache.Clear();

            // Summary output.
            var isJson = string.Equals(verb.Format, "json", StringComparison.OrdinalIgnoreCase);
            if (chromiumWarning != null)
                api.AddError(chromiumWarning);

            var renderer = new CrawlResultRenderer(api, project, verb, stopwatch, chromiumWarning);
            // The returned line is also appended to the log file, unless it is empty.
            string warnLogLine = await renderer.RenderAsync(isJson);
            Console.Out.Flush();

            // The crawl log ends where the terminal output ends.
            logger.Log("0.00s", "");
            if (!string.IsNullOrEmpty(warnLogLine)) logger.WriteRaw(warnLogLine);
            return ExitCodes.Success;
        }
        catch (CliExitException)
        {
            // Rethrown so the generic catch below does not turn an intended CLI exit into
            // CrawlError.
            throw;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: {ex.Message}");
            // Requests still open are written before the ERROR line, so the log shows what was in
            // flight when the crawl failed.
            logger.FlushOpenConnections();
            logger.Log("ERROR", ex.Message);
            return ExitCodes.CrawlError;
        }
    }

    // A bounded service run: the mode's own service task, a status poller for
    // inspection's per-URL lines, and the wrapped response.
    private static async Task<int> RunServiceAsync(CrawlVerb verb, Project project, CrawlMode mode,
        Crawler.Crawler crawler, CrawlLogger logger, System.Diagnostics.Stopwatch stopwatch)
    {
        var isJson = string.Equals(verb.Format, "json", StringComparison.OrdinalIgnoreCase);
        var label = mode.Target == CrawlTarget.Inspect ? "inspecting" : $"refreshing {mode.Name}";
        logger.Log("START", $"{label} for {project.Name} (id: {project.Id})");

        // Ctrl+C asks inspection to stop rather than kill the process mid-update.
        Events.CrawlLogUpdatedEventHandler onLog = (_, ev) => logger.RecordConnectionEvent(ev.Message, ev.Timing);
        ConsoleCancelEventHandler? onCancel = null;
        // Only inspection with cancel handling enabled intercepts Ctrl+C; other service modes keep
        // the default behaviour.
        if (mode.Target == CrawlTarget.Inspect && ConsoleUtils.IsCancelEnabled)
        {
            onCancel = (_, e) =>
            {
                // Keeping the process alive lets StopInspecting end the run, so the polling loop
                // exits once the run task completes.
                e.Cancel = true;
                logger.Log("PAUSE", "Ctrl+C received, stopping inspection...");
                crawler.StopInspecting();
            };
            Console.CancelKeyPress += onCancel;
        }
        Events.CrawlLog.Instance.Updated += onLog;

        AuxiliaryOutcome outcome;
        try
        {
            if (!isJson) ConsoleUtils.WriteSectionHeader($"{label} \"{project.Name}\"", Console.Out);

            var run = mode.RunServiceAsync(crawler);
            string said = string.Empty;
            while (!run.IsCompleted)
            {
                // Wakes on whichever comes first, the run finishing or PollIntervalMs passing, so
                // completion is never delayed by a full interval.
                await Task.WhenAny(run, Task.Delay(PollIntervalMs));
                var inspection = crawler.Inspection; // snapshot - Running+Message read coherently
                string status = inspection is { Running: true } ? inspection.Message : string.Empty;
                // The status is only rewritten when it changes; "\r" returns to the line start and
                // PadRight(60) blanks leftovers of a longer previous status.
                if (!isJson && status != string.Empty && status != said)
                {
                    said = status;
                    Console.Error.Write(("\r" + said).PadRight(60));
                }
            }
            // Ends the status line so the outcome message does not overwrite it.
            if (said != string.Empty)
                Console.Error.WriteLine();
            // The task has already completed here; awaiting it returns the outcome or rethrows its
            // exception.
            outcome = await run;
        }
        finally
        {
            Events.CrawlLog.Instance.Updated -= onLog;
            if (onCancel != null) Console.CancelKeyPress -= onCancel;
        }
        logger.Log(outcome.IsError ? "ERROR" : "DONE", outcome.Message);

        if (isJson)
        {
            // The meta block carries the outcome text under "said".
            var apiJson = new Api();
            // The JSON response echoes the project id and mode name as the request, with the
            // outcome message added to the meta block.
            var response = Api.WrappedRequest("Crawl", new JsonObject
            {
                ["project"] = project.Id,
                ["mode"] = mode.Name
            });
            if (outcome.IsError)
                apiJson.AddError(outcome.Message);
            ConsoleUtils.WriteJsonPretty(apiJson.WrapMeta(response, new JsonObject
            {
                ["said"] = outcome.Message
            }));
        }
        else
        {
            Console.Out.WriteLine($"{outcome.Message} ({ConsoleUtils.FTime(stopwatch.Elapsed)})");
            Console.Out.WriteLine();
        }

        // A failed service outcome exits with code 4, a successful one with 0.
        return outcome.IsError ? 4 : 0;
    }
}
