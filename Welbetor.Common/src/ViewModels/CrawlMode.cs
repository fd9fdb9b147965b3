using Welbetor.Auxiliary;
using Welbetor.Cli;
using Welbetor.Crawler;
using Welbetor.Models;

namespace Welbetor.ViewModels;

// Why a requested crawl mode was refused.
internal enum CrawlModeRefusal
{
    None,
    Invalid,
    NotCrawled,
    AlreadyRunning,
    NothingToDo,
}

// The requested crawl, as worked out by Resolve.
internal sealed record CrawlMode(CrawlTarget Target, bool Resume)
{
    public const string Default = "auto";

    // The auxiliary family this refresh works on; null where there is nothing to refresh.
    public AuxiliaryFamily? Family => Target switch
    {
        CrawlTarget.Search or CrawlTarget.Inspect => AuxiliaryFamily.Search,
        CrawlTarget.Analytics => AuxiliaryFamily.Analytics,
        _ => null,
    };

    // The lowercase command token Target names: "search", "analytics", and so on, or
    // whether the project is continued or started new where there is no named target.
    public string Name => Target == CrawlTarget.Project ? Resume ? "continue" : "new" : Target.ToString().ToLowerInvariant();

    // Runs the inspection or auxiliary refresh the target names and returns its outcome,
    // then clears the search and API caches.
    public async Task<AuxiliaryOutcome> RunServiceAsync(Crawler.Crawler crawler)
    {
        AuxiliaryOutcome outcome;
        // Inspection reports its outcome through crawler.Inspection; a missing inspection counts
        // as a failed-style outcome flagged true.
        if (Target == CrawlTarget.Inspect)
        {
            await crawler.InspectMore();
            outcome = crawler.Inspection?.Outcome ?? new AuxiliaryOutcome("Not inspected.", true);
        }
        else
        {
            // Family is non-null for every target except Project, which Resolve never hands to
            // this path.
            outcome = await crawler.RefreshAuxiliary(Family!.Value)
                ?? new AuxiliaryOutcome("Nothing to refresh until a crawl has finished.", false);
        }

        // Caches are cleared even when nothing was refreshed, so later reads never see stale
        // search or API data.
        Search.ClearCacheAll();
        ApiCache.Clear();
        return outcome;
    }

    // Works out how a `crawl` request should run, from what it asks for and the state the
    // project is in.
    public static async Task<(CrawlMode? Mode, string? Error, CrawlModeRefusal Refusal)> Resolve(Project project, string? requested)
    {
        // Null means auto; the check is case- and whitespace-insensitive, so " Search " is
        // accepted.
        var mode = (requested ?? Default).Trim().ToLowerInvariant();
        // Only tokens listed in InputChoices.CrawlerMode pass; anything else is refused before the
        // project is queried.
        if (Array.IndexOf(InputChoices.CrawlerMode, mode) < 0)
        {
            return (null, $"Invalid mode '{requested}'. Valid values: {ChoiceFormatting.Join(InputChoices.CrawlerMode, ", ")}", CrawlModeRefusal.Invalid);
        }

        var counts = new ProjectCounts(project);
        await counts.Get();
        // A running crawl blocks every mode, refreshes included.
        if (counts.GetProjectState() == ProjectState.Active)
        {
            return (null, $"A crawl is already running for {project.Name} (id: {project.Id}).", CrawlModeRefusal.AlreadyRunning);
        }

        // A refresh of search, analytics or inspection data, with the project left
        // untouched rather than crawled again.
        var target = mode switch
        {
            "search" => CrawlTarget.Search,
            "analytics" => CrawlTarget.Analytics,
            "inspect" => CrawlTarget.Inspect,
            _ => CrawlTarget.Project,
        };
        if (target != CrawlTarget.Project)
        {
            // Refreshes need at least one crawl to have begun; paused, completed or any other
            // non-uninitialized state is enough.
            if (counts.GetProjectState() != ProjectState.Uninitialized)
            {
                return (new CrawlMode(target, false), null, CrawlModeRefusal.None);
            }
            return (null, $"Nothing to {(target == CrawlTarget.Inspect ? "inspect" : "refresh")} until {project.Name} has been crawled.", CrawlModeRefusal.NotCrawled);
        }

        // Auto means continue when the crawl is paused, and start again otherwise.
        if (mode == Default)
        {
            mode = counts.GetProjectState() == ProjectState.Paused ? "continue" : "new";
        }

        // An explicit continue is refused unless paused; auto never reaches this refusal because
        // it already chose by state.
        if (mode == "continue" && counts.GetProjectState() != ProjectState.Paused)
        {
            // Any non-paused, non-completed state here is reported as not started.
            var state = counts.GetProjectState() == ProjectState.Completed ? "already complete" : "not started";
            return (null, $"Nothing to continue, the crawl of {project.Name} (id: {project.Id}) is {state}.", CrawlModeRefusal.NothingToDo);
        }
        return (new CrawlMode(CrawlTarget.Project, mode == "continue"), null, CrawlModeRefusal.None);
    }
}
