using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welbetor.Auxiliary;
using Welbetor.Cli;
using Welbetor.Crawler;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;

namespace Welbetor.Mcp;

/// The one crawl of a project that MCP tools start.
///
/// The crawler runs on its own task while a tool returns, so the client can
/// keep asking how it is going, but two crawls in one session would share the
/// database and the state of the one crawler instance. So one at a time, and
/// the session's database write lock held for the whole run, so more than one
/// Welbetor app can't crawl at the same time either. It takes off the lock
/// when the crawl ends on its own too.
internal static class CrawlSession
{
    /// How long `PauseAsync` waits for the crawl to come to rest.
    private static readonly TimeSpan finalizeWait = TimeSpan.FromMinutes(2);

    private static readonly object gate = new();
    private static readonly HashSet<uint> writingProjectIds = [];
    private static Task? running;
    private static string? lastError;
    private static (uint ProjectId, string Name, AuxiliaryOutcome Outcome)? lastServiceOutcome;

    /// <summary>
    /// Set while StartAsync is between its checks and the start of the run, so a second start or a
    /// write can't slip in during the awaits.
    /// </summary>
    private static uint? startingProjectId;

    /// The project the running crawl belongs to, and the mode it runs in.
    public static uint? RunningProjectId { get; private set; }
    public static CrawlMode? RunningMode { get; private set; }

    public static bool IsRunning
    {
        get
        {
            lock (gate)
            {
                return running is { IsCompleted: false };
            }
        }
    }

    public static bool IsRunningFor(uint projectId)
    {
        // Reads RunningProjectId outside the lock, so it can pair with a different run than
        // IsRunning saw.
        return IsRunning && RunningProjectId == projectId;
    }

    /// The error the last crawl ended with, once.
    public static string? TakeLastError()
    {
        lock (gate)
        {
            string? error = lastError;
            lastError = null;
            return error;
        }
    }

    /// The name, whether it's running, message and whether it stopped in error
    /// of the crawl or inspection that last ran against the project, or null.
    public static (string Name, bool Running, string Message, bool IsError)? ServiceRunFor(uint projectId)
    {
        lock (gate)
        {
            // Only inspections and refreshes are reported here. A plain crawl falls through to the
            // last recorded service outcome.
            if (running is { IsCompleted: false } && RunningProjectId == projectId
                && RunningMode is { Target: not CrawlTarget.Project } mode)
            {
                string message = mode.Target == CrawlTarget.Inspect
                    ? Crawler.Crawler.Instance.Inspection?.Message ?? "Inspecting."
                    : $"Refreshing {mode.Name}.";

                return (mode.Name, true, message, false);
            }

            return lastServiceOutcome is { } last && last.ProjectId == projectId
                ? (last.Name, false, last.Outcome.Message, last.Outcome.IsError)
                : null;
        }
    }

    /// Starts the crawl mode, or returns the reason it can't be started.
    public static async Task<string?> StartAsync(Project project, CrawlMode mode)
    {
        lock (gate)
        {
            if (running is { IsCompleted: false })
            {
                return $"A crawl is already running in this session (project id {RunningProjectId}, mode {RunningMode?.Name}). " +
                    "Pause it first, one crawl runs at a time.";
            }

            if (startingProjectId is uint startingId)
            {
                return $"A crawl is already starting in this session (project id {startingId}). One crawl runs at a time.";
            }

            if (writingProjectIds.Contains(project.Id))
            {
                return $"{project.Name} has an update or delete still applying. Crawl once it has answered.";
            }

            // Claimed inside the lock before the first await, and always released in the outer
            // finally.
            startingProjectId = project.Id;
        }

        try
        {
            if (!await HttpUtils.HasInternetConnectivity(false))
            {
                return "No network connection, the crawl can't start.";
            }

            // Released when the run ends. The run holds it, not the tool
            // call, so the one that sent this can answer as soon as the crawl
            // is running.
            string? busy = DatabaseWriteLock.TryAcquire(CrawlSession.ManageThroughMcp);

            if (busy != null)
            {
                return busy;
            }

            try
            {
                Crawler.Crawler crawler = Crawler.Crawler.Instance;
                await crawler.SetProject(project, false);

                lock (gate)
                {
                    lastError = null;
                    RunningProjectId = project.Id;
                    RunningMode = mode;
                    // Assigned under the lock, so no observer sees the project and mode set
                    // without a task to go with them. Called, not queued: the crawler takes its
                    // fresh pause token before its first await, so a pause sent as soon as this
                    // answers reaches the crawl instead of being reset by its start.
                    running = RunAsync(crawler, project.Id, mode);
                }

                return null;
            }
            catch
            {
                DatabaseWriteLock.Release();
                throw;
            }
        }
        finally
        {
            lock (gate)
            {
                startingProjectId = null;
            }
        }
    }

    public const string ManageThroughMcp = "to manage crawls and projects through MCP";

    /// Whether a tool may write the project now, and, when it may not, the
    /// text to answer with instead. The one that refuses is the one to retry.
    public static string? TryBeginWrite(Project project, string crawling)
    {
        lock (gate)
        {
            // A project being started counts as crawling too, so no write can run while a crawl is
            // setting up.
            if ((running is { IsCompleted: false } && RunningProjectId == project.Id)
                || startingProjectId == project.Id)
            {
                return crawling;
            }

            // Only one write at a time on a project.
            return writingProjectIds.Add(project.Id)
                ? null
                : $"{project.Name} has another update or delete still applying. Send this once it has answered.";
        }
    }

    /// Done writing, so the next tool to ask may have the project.
    public static void EndWrite(uint projectId)
    {
        lock (gate)
        {
            writingProjectIds.Remove(projectId);
        }
    }

    /// Pauses the crawl of this session, and waits for it to come to rest.
    /// Returns whether one was running to be paused.
    public static async Task<bool> PauseAsync()
    {
        Task? run;
        CrawlMode? mode;

        lock (gate)
        {
            run = running is { IsCompleted: false } ? running : null;
            mode = RunningMode;
        }

        if (run == null)
        {
            return false;
        }

        if (mode?.Target == CrawlTarget.Inspect)
        {
            Crawler.Crawler.Instance.StopInspecting();
        }
        else if (mode?.Target == CrawlTarget.Project)
        {
            Crawler.Crawler.Instance.PauseCrawl();
        }

        // Returns after at most the wait time even if the run hasn't ended. The lock may then
        // still be held, and IsRunning still be true.
        await Task.WhenAny(run, Task.Delay(finalizeWait));
        return true;
    }

    public static async Task StopAsync()
    {
        await PauseAsync();
    }

    private static async Task RunAsync(Crawler.Crawler crawler, uint projectId, CrawlMode mode)
    {
        try
        {
            // A resumed or fresh crawl keeps no outcome of its own. Its failures show only through
            // lastError.
            if (mode.Target != CrawlTarget.Project)
            {
                AuxiliaryOutcome outcome = await mode.RunServiceAsync(crawler);

                lock (gate)
                {
                    lastServiceOutcome = (projectId, mode.Name, outcome);
                }
            }
            else if (mode.Resume)
            {
                await crawler.ResumeCrawl();
            }
            else
            {
                await crawler.StartCrawl();
            }
        }
        catch (Exception exception)
        {
            lock (gate)
            {
                lastError = exception.Message;
            }
        }
        finally
        {
            // Runs after success and failure alike, so cached API answers never outlive the data
            // this run changed, and the write lock is always released.
            ApiCache.Clear();

            DatabaseWriteLock.Release();
        }
    }
}
