/*
 * Runs the crawler page for one project. On initialization it loads the project by the route id,
 * binds it to the shared crawler instance, subscribes to the log, timer, network and crawl-update
 * events, and may start a crawl on its own. The event handlers copy the latest data into string
 * fields. They then queue StateHasChanged through InvokeAsync, because the events come from
 * outside the component's render context. UpdateCrawlStatus turns the project state and counts
 * into the status texts, the button CSS classes, the navigation lock and the UI state. Start,
 * pause and reindex run through the layout overlay's dialogs. A location change removes every
 * subscription, so the handlers stay attached only while the page is shown.
 */
using Humanizer;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

using Welbetor.Events;
using Welbetor.Models;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;

using System.Text.RegularExpressions;

namespace Welbetor.Pages;

[Route("/crawler/{ProjectId:int}/")]
public partial class Crawler : ComponentBase
{
    /// <summary>
    /// UI state taken from ProjectState in UpdateCrawlStatus; Completed and unrecognised states
    /// both map to Uninitialized here.
    /// </summary>
    public enum CrawlerUiState
    {
        Uninitialized,
        Playing,
        Paused,
    }

    /// <summary>
    /// How long auto-scroll of the log stays held after the pointer last entered or left the log.
    /// </summary>
    private static TimeSpan autoScrollLogReleaseTimeSpan = new TimeSpan(0, 0, 3);

    private Welbetor.Models.Project project;
    private Welbetor.Crawler.Crawler crawler;
    private CrawlerUiState crawlerState;
    private bool navigationIsDisabled;
    /// <summary>
    /// Set to the entry count each time UpdateCrawlLog swaps in a new list.
    /// </summary>
    private int logEntryCount;

    private List<string> crawlLogEntries = new List<string>();
    private string timer = "00:00:00";
    private string sampleColorShape = "◉";
    private string overviewCountsCrawlText = "";
    private string overviewCountsIndexText = "";
    private string overviewCountsQueueText = "";
    private string statusButtonPauseClass = "";
    private string statusButtonResumeClass = "";
    private string playerButtonPauseClass = "";
    private string playerButtonResumeClass = "";
    /// <summary>
    /// Kept as the text "true" or "false" rather than a bool; only UpdateCrawlLog changes it.
    /// </summary>
    private string logAutoScroll = "false";
    private bool autoScrollLogRelease = true;
    /// <summary>
    /// Starts one release span in the past, so the release check in UpdateCrawlLog already passes
    /// on the first log update.
    /// </summary>
    private DateTimeOffset autoScrollLogReleaseTimeStamp = DateTimeOffset.Now.Subtract(autoScrollLogReleaseTimeSpan);

    [CascadingParameter]
    public GlobalError error { get; set; }

    [CascadingParameter]
    private MainLayout mainLayout { get; set; }

    [Parameter]
    public int ProjectId { get; set; } = 0;

    private bool showProjectSettings { get; set; } = false;

    private ProjectCrawlSettings crawlSettings { get; set; }

    /// <summary>
    /// Because this override is async void, the framework goes on rendering once the first await
    /// yields. The explicit StateHasChanged calls below push the loaded project, status and log
    /// afterwards.
    /// </summary>
    protected override async void OnInitialized()
    {
        mainLayout?.SetMainClass("crawler");

        using (var projects = new Welbetor.Models.Projects())
        {
            // The route only constrains ProjectId to int, and it is cast to uint for the lookup.
            project = await projects.GetById((uint)ProjectId);
        }

        crawler = Welbetor.Crawler.Crawler.Instance;

        crawlView.SetProject(project);

        crawlSettings = project.SettingsObject;

        await crawler.SetProject(project, primeLog: true);

        statusButtonPauseClass = "inactive";
        statusButtonResumeClass = "inactive";

        // Each of these subscriptions, and the polling started below, is undone in
        // LocationChanged.
        navigationManager.LocationChanged += LocationChanged;
        NetworkStatus.Instance.Updated += new NetworkStatusUpdatedEventHandler(UpdateNetworkStatus);
        CrawlLog.Instance.Updated += new CrawlLogUpdatedEventHandler(UpdateCrawlLog);
        CrawlTimer.Instance.Updated += new CrawlTimerUpdatedEventHandler(UpdateCrawlTimer);
        CrawlUpdate.Instance.Updated += new CrawlUpdateUpdatedEventHandler(UpdateCrawlStats);
        NetworkStatusInformation.Instance.StartPolling();

        await UpdateCrawlStatus();

        base.OnInitialized();

        StateHasChanged();

        await Task.Delay(30);

        using (Welbetor.Models.Crawl crawl = await project.GetCrawl(false))
        {
            // The stored log is one string, and each line becomes one entry in the list.
            crawlLogEntries = crawl.Log.Split('\n').ToList();
        }

        StateHasChanged();

        // Splitting an empty log on '\n' yields one empty entry, so one or fewer entries means
        // nothing was logged yet, and the crawl starts automatically, unless the project was
        // created with "Run with Defaults" off (the projects page then appends "?autorun=0").
        if (crawlLogEntries.Count <= 1 && System.Web.HttpUtility.ParseQueryString(new Uri(navigationManager.Uri).Query)["autorun"] != "0")
        {
            StartCrawl();
        }
    }

    /// <summary>
    /// Runs on any navigation. It detaches every handler so the singletons stop calling this
    /// component, disposes the project and drops the crawler reference. After that, UpdateCrawlLog
    /// falls back to an empty list through its null checks.
    /// </summary>
    private void LocationChanged(object sender, LocationChangedEventArgs e)
    {
        navigationManager.LocationChanged -= LocationChanged;
        NetworkStatus.Instance.Updated -= UpdateNetworkStatus;
        CrawlLog.Instance.Updated -= UpdateCrawlLog;
        CrawlTimer.Instance.Updated -= UpdateCrawlTimer;
        CrawlUpdate.Instance.Updated -= UpdateCrawlStats;

        project?.Dispose();
        crawler = null;

        crawlLogEntries.Clear();
        NetworkStatusInformation.Instance.StopPolling();
    }

    /// <summary>
    /// Returns inline SVG markup only while the license marks features as naggable, and an empty
    /// string otherwise, so the caller can emit the result unconditionally.
    /// </summary>
    private string RenderPaidFeatureSymbol()
    {
        var symbol = string.Empty;

        if (UserLicense.IsFeatureNaggable())
        {
            symbol = """
<svg class="dollar" version="1.1" xmlns="http://www.w3.org/2000/svg" xmlns:xlink="http://www.w3.org/1999/xlink" x="0px" y="0px" width="20px" height="20px" viewBox="0 0 1024 1024" enable-background="new 0 0 1024 1024" xml:space="preserve">
                <g id="Background"><circle fill-rule="evenodd" clip-rule="evenodd" fill="#4CAE50" cx="512" cy="512" r="496.499" /></g>
                <g id="Dollars">
                    <g><path fill="#FFFFFF" d="M738.894,616.083c0,46.086-17.989,84.362-53.96,114.832c-35.975,30.478-83.099,48.539-141.365,54.184 v161.434h-52.622V787.327c-39.244-0.299-76.111-4.083-110.596-11.371c-34.492-7.281-64.371-16.723-89.636-28.318v-88.299h7.135 c5.644,4.169,15.755,10.188,30.325,18.062c14.562,7.882,28.687,14.348,42.365,19.399c15.455,5.651,33.516,10.926,54.183,15.831 c20.661,4.905,42.735,7.804,66.224,8.696V528.23c-11.894-2.376-22.896-4.683-33-6.912c-10.11-2.229-19.476-4.528-28.095-6.913 c-48.462-12.187-83.246-30.547-104.352-55.074c-21.113-24.527-31.663-54.775-31.663-90.751c0-43.996,17.315-81.163,51.953-111.487 c34.63-30.325,83.016-48.01,145.157-53.068V82.726h52.622v120.406c30.024,0.599,60.796,4.167,92.311,10.703 c31.511,6.543,57.974,14.125,79.38,22.744v87.406h-6.243c-22.298-13.671-45.562-25.787-69.79-36.344 c-24.236-10.55-56.121-17.169-95.657-19.845V460c8.919,1.491,18.577,3.498,28.986,6.02c10.404,2.53,19.469,4.536,27.203,6.021 c44.296,9.518,78.558,25.866,102.793,49.055C726.778,544.284,738.894,575.946,738.894,616.083z M490.946,452.418V268.242 c-31.816,2.382-58.573,11.079-80.271,26.088c-21.705,15.016-32.554,35.899-32.554,62.656c0,27.057,8.027,47.424,24.081,61.095 C418.256,431.759,447.836,443.207,490.946,452.418z M654.609,627.677c0-27.941-8.695-48.385-26.087-61.317 c-17.393-12.934-45.71-23.112-84.954-30.548v184.623c35.675-3.567,63.103-12.632,82.278-27.203 C645.022,678.669,654.609,656.817,654.609,627.677z" /></g>
                    <circle fill-rule="evenodd" clip-rule="evenodd" fill="none" stroke="#FFFFFF" stroke-width="14" stroke-miterlimit="10" cx="512" cy="512" r="433.013" />
                </g>
            </svg>
""";
        }

        return symbol;
    }

    private void LogHoverEnter()
    {
        // Holds auto-scroll while the pointer is over the log. The timestamp also resets the
        // release window that LogHoverExit restarts.
        autoScrollLogRelease = false;
        autoScrollLogReleaseTimeStamp = DateTimeOffset.Now;
    }

    private void OpenFeatureNag()
    {
        var url = new Uri("https://vendor.example/inapp/feature/");
        // Forces JavaScript crawling off before offering the purchase dialog, whose action opens
        // the license purchase URI outside the app.
        crawlSettings.JavascriptEnabled = false;
        mainLayout?.overlay?.OpenAdvertisementDialog(url, "Buy License", async () =>
        {
            await Openers.ExternalUrl(UserLicense.GetBuyUri());
        });
    }

    private async void ToggleJavascriptCrawlOption(MouseEventArgs eva)
    {
        if (UserLicense.IsFeatureNaggable())
        {
            OpenFeatureNag();
        }
        else
        {
            crawlSettings.JavascriptEnabled = !crawlSettings.JavascriptEnabled;
        }
        // Saves in both branches, so the value forced off by OpenFeatureNag is also stored.
        await crawlSettings.SaveConfiguration(project);
    }

    private async Task ProjectSettingsAddHeader()
    {
        if (UserLicense.IsFeatureNaggable())
        {
            OpenFeatureNag();
        }
        else
        {
            // Takes name and value from the add-header form, then clears the form for the next
            // entry before saving and re-rendering.
            var header = addProjectSettingsHeaderForm;
            crawlSettings.AddHeader(header.Name, header.Value);
            header.Reset();
            await crawlSettings.SaveConfiguration(project);
            StateHasChanged();
        }
    }

    private async Task ProjectSettingsAddDisallow()
    {
        if (UserLicense.IsFeatureNaggable())
        {
            OpenFeatureNag();
        }
        else
        {
            // Same flow as adding a header: the match text and regex flag come from the form, the
            // form is reset, and the settings are saved.
            var disallow = addProjectSettingsDisallowForm;
            crawlSettings.AddDisallow(disallow.Match, disallow.IsRegex);
            disallow.Reset();
            await crawlSettings.SaveConfiguration(project);
            StateHasChanged();
        }
    }

    private bool ProjectSettingsHeaderDisabled(string name)
    {
        // True when a header with exactly this name already exists; the comparison is
        // List.Contains, which is case-sensitive for strings.
        var names = crawlSettings.CrawlHeaders.Select(item => item.Name).ToList();
        return names.Contains(name) ? true : false;
    }

    private bool ProjectSettingsDisallowDisabled()
    {
        // Returns true once ten or more disallow rules are stored.
        return crawlSettings.CrawlDisallows.Count >= 10;
    }

    private void LogHoverExit()
    {
        // Starts the three-second span from the moment the pointer leaves. Auto-scroll resumes
        // only on a log update after that span.
        autoScrollLogReleaseTimeStamp = DateTimeOffset.Now;
        autoScrollLogRelease = true;
    }

    /// <summary>
    /// Shows Active at once, before any awaited work, then refreshes the counts and branches on the
    /// stored state. Active returns early and keeps that status, Paused resumes, and Completed only
    /// asks for reindex confirmation. Any other state starts a fresh crawl. Errors are reported
    /// through GlobalError and then rethrown.
    /// </summary>
    private async void StartCrawl()
    {
        try
        {
            await UpdateCrawlStatus(ProjectState.Active);
            await crawler.Counts.Get();
            var projectState = crawler.Counts.GetProjectState();

            projectsView.ClearCache();

            switch (projectState)
            {
                case ProjectState.Active:  // do nothing, as the crawler is already active
                    return;
                case ProjectState.Paused:
                    await crawler.ResumeCrawl();
                    break;
                case ProjectState.Completed:
                    // This only opens a confirm dialog; the crawl restarts in WrappedReindexCrawl
                    // after the user confirms.
                    ReindexCrawl();
                    break;
                default:
                    await crawler.StartCrawl();
                    break;
            }

            await UpdateCrawlStatus();
        }
        catch (Exception ex)
        {
            await error.ProcessError(ex);
            throw ex;
        }
    }

    private void NavigateToSearch()
    {
        var location = $"search/{ProjectId}/";
        navigationManager.NavigateTo(location, false);
    }

    /// <summary>
    /// Callback for the reindex confirm dialog. It rebinds the project with the log primed and
    /// calls StartCrawl without awaiting it, then returns true.
    /// </summary>
    private async Task<bool> WrappedReindexCrawl()
    {
        try
        {
            await crawler.SetProject(project, primeLog: true);
            crawler.StartCrawl();

            return true;
        }
        catch (Exception ex)
        {
            await error.ProcessError(ex);
            throw ex;
        }
    }

    private void ReindexCrawl()
    {
        mainLayout.overlay.OpenConfirmDialog($"Reindexing will destroy existing data prior to the rebuild. Continue?", "reindexing project", WrappedReindexCrawl);
    }

    private async Task<bool> WrappedPauseCrawl()
    {
        try
        {
            // Navigation is unlocked as soon as a pause is requested, before the crawler has
            // finished stopping.
            navigationIsDisabled = false;

            crawler.PauseCrawl();

            var sanity = 0;
            // Checks IsFinalized every 100 ms. The cap of 12,000 checks × 100 ms comes to
            // 1,200,000 ms, and after that the loop exits and still returns true.
            while (!crawler.IsFinalized())
            {
                await Task.Delay(100);
                sanity++;

                if (sanity > 12000)
                {
                    // twenty minutes to pause
                    break;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            await error.ProcessError(ex);
            throw ex;
        }
    }

    private async void PauseCrawl()
    {
        // Passing a state marks it as an override, so the status reads "Pausing" instead of
        // "Paused". If the crawler is not indexing, the method returns with that status still
        // shown.
        await UpdateCrawlStatus(ProjectState.Paused);
        if (!crawler.IsIndexing())
        {
            return;
        }

        StateHasChanged();

        // The throbber overlay stays up while WrappedPauseCrawl polls for the crawler to finalize.
        await mainLayout.overlay.ThrobberAction("pausing crawl", WrappedPauseCrawl);
    }

    private void ToggleProjectSettings()
    {
        showProjectSettings = !showProjectSettings;
    }

    public void UpdateCrawlLog(object sender, CrawlLogEventArgs eva)
    {
        lock (crawlLogEntries)
        {
            // Swaps in the crawler's current entry list; once LocationChanged has nulled the
            // crawler, the list becomes empty.
            crawlLogEntries = crawler?.GetCrawlLogEntriesList() ?? new();
        }
        logEntryCount = crawlLogEntries.Count;

        // Auto-scroll needs both released hover and the span passed since the last hover event.
        // With an exit at t=10s, an update at t=12s gives 13>12, so "false"; an update at t=14s
        // gives 13<14, so "true".
        if (autoScrollLogRelease && autoScrollLogReleaseTimeStamp + autoScrollLogReleaseTimeSpan < DateTimeOffset.Now)
        {
            logAutoScroll = "true";
        }
        else
        {
            logAutoScroll = "false";
        }

        // StateHasChanged has to run on the renderer's synchronization context, so the call is
        // queued through InvokeAsync.
        InvokeAsync(new Action(() =>
        {
            StateHasChanged();
        }));
    }

    public void UpdateCrawlTimer(object sender, CrawlTimerEventArgs eva)
    {
        var span = eva.Timer;
        // Uses TimeSpan.Hours, which runs from 0 to 23, so whole days are not shown: 1 day 2 h 3 m
        // 4 s displays as "02:03:04".
        timer = $"{span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}";

        InvokeAsync(new Action(() =>
        {
            StateHasChanged();
        }));
    }

    public void UpdateNetworkStatus(object sender, NetworkStatusEventArgs eva)
    {
        // Carries no data from the event; it only schedules a re-render.
        InvokeAsync(new Action(() =>
        {
            StateHasChanged();
        }));
    }

    public async Task UpdateProject(ProjectCounts counts)
    {
        // The counts argument is not read; UpdateCrawlStatus takes its figures from crawler.Counts
        // itself.
        await UpdateCrawlStatus();
    }

    public async void UpdateCrawlStats(object sender, CrawlUpdateEventArgs eva)
    {
        await InvokeAsync(async () =>
        {
            // CrawlUpdate as EventArgs does not work. use crawler.Counts
            await UpdateProject(crawler.Counts);
        });
    }

    /// <summary>
    /// With no state given, the state comes from crawler.Counts. A null result (no crawler) falls
    /// to the default branch, as do unrecognised values. A given state only changes the Paused text
    /// to "Pausing".
    /// </summary>
    private async Task UpdateCrawlStatus(ProjectState? state = null)
    {
        var allowsOverride = state.HasValue;
        if (state == null && crawler != null)
        {
            state = crawler.Counts.GetProjectState();
        }
        switch (state)
        {
            case ProjectState.Active:
                overviewCountsCrawlText = "Active";
                statusButtonPauseClass = "active";
                statusButtonResumeClass = "inactive";
                playerButtonPauseClass = "off";
                playerButtonResumeClass = "on";
                // Navigation stays locked only while the crawl is Active; every other branch
                // unlocks it.
                navigationIsDisabled = true;
                crawlerState = CrawlerUiState.Playing;
                break;
            case ProjectState.Paused:
                overviewCountsCrawlText = allowsOverride ? "Pausing" : "Paused";
                statusButtonPauseClass = "inactive";
                statusButtonResumeClass = "active";
                playerButtonPauseClass = "on";
                playerButtonResumeClass = "off";
                navigationIsDisabled = false;
                crawlerState = CrawlerUiState.Paused;
                break;
            case ProjectState.Completed:
                // Loads the crawl record only to show how long ago it was modified, for example
                // "Completed 2 hours ago", and disposes it afterwards.
                var crawl = await project.GetCrawl();
                overviewCountsCrawlText = $"Completed {crawl.Modified.Humanize()}";
                statusButtonPauseClass = "inactive";
                statusButtonResumeClass = "inactive";
                playerButtonPauseClass = "off";
                playerButtonResumeClass = "off";
                navigationIsDisabled = false;
                crawlerState = CrawlerUiState.Uninitialized;
                crawl.Dispose();
                break;
            case ProjectState.Uninitialized:
                overviewCountsCrawlText = "Uninitialized";
                statusButtonPauseClass = "inactive";
                statusButtonResumeClass = "inactive";
                playerButtonPauseClass = "off";
                playerButtonResumeClass = "off";
                navigationIsDisabled = false;
                crawlerState = CrawlerUiState.Uninitialized;
                break;
            default:
                overviewCountsCrawlText = "Unhandled Error";
                statusButtonPauseClass = "inactive";
                statusButtonResumeClass = "inactive";
                playerButtonPauseClass = "off";
                playerButtonResumeClass = "off";
                navigationIsDisabled = false;
                crawlerState = CrawlerUiState.Uninitialized;
                break;
        }
        var totalPages = crawler.Counts.TotalPagesIndexed;
        var totalAssets = crawler.Counts.TotalAssetsIndexed;
        var totalUrls = crawler.Counts.TotalPagesOrAssetsIndexed;
        // Uses n0 group separators from the current culture and singular nouns for a count of one;
        // under en-US, 1,234 URLs with 1 page give "1,234 (1 page, 1,233 assets)".
        overviewCountsIndexText = $"{string.Format("{0:n0}", totalUrls)} ({string.Format("{0:n0}", totalPages)} page{(totalPages == 1 ? "" : "s")}, {string.Format("{0:n0}", totalAssets)} asset{(totalAssets == 1 ? "" : "s")})";
        // The inner Format groups the queued total. The outer Format receives that string and
        // returns it unchanged.
        overviewCountsQueueText = string.Format("{0:n0}", string.Format("{0:n0}", crawler.Counts.TotalQueuerQueued));

        StateHasChanged();
    }
}
