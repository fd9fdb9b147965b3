using System.Diagnostics;
using Welbetor.Events;
using Welbetor.Models;
using Welbetor.Utils;

namespace Welbetor.Auxiliary;

/// <summary>Loads the configured comparison services for a crawl.
/// <para>
/// Search data is requested for a window ending <b>today</b>.
/// </para>
/// </summary>
public class Loader
{
    /// <summary>How many URL Inspection calls run at once; the daily cap is what protects the quota.</summary>
    private const int InspectConcurrency = 4;

    /// <summary>How many days counts as recently inspected.</summary>
    public const int InspectRecentDays = 28;

    /// <summary>Pages inspected after this are recent and are not asked about again.</summary>
    public static DateTimeOffset InspectRecentAfter => DateTimeOffset.UtcNow.AddDays(-InspectRecentDays);

    private readonly Project project;
    private readonly ProjectCrawlSettings crawlSettings;
    private readonly IProgress<CrawlLogEventArgs> logInterface;
    private readonly Search? search;
    private readonly Analytics? analytics;
    private HashSet<string> redirectedUrls = new();

    /// <summary>What each service reported, the words behind the two dots.</summary>
    public Dictionary<AuxiliaryFamily, AuxiliaryOutcome> Outcomes { get; } = new();

    /// <summary>Binds a project to the services configured for it, the live ones when not told otherwise.</summary>
    public Loader(Project project, IProgress<CrawlLogEventArgs> logInterface) : this(project, logInterface, Search.Create(project), Analytics.Create(project))
    {
    }

    /// <summary>Binds a project to the services given, seams for tests and for the interactive one.</summary>
    public Loader(Project project, IProgress<CrawlLogEventArgs> logInterface, Search? search, Analytics? analytics)
    {
        this.project = project;
        crawlSettings = project.SettingsObject;
        this.logInterface = logInterface;
        // A service that is missing or reports itself not available is held as null, so every
        // later check only has to test for null.
        this.search = search is not null && search.Available ? search : null;
        this.analytics = analytics is not null && analytics.Available ? analytics : null;

        // Search and analytics comparison is refused for any project type other than CrawledUrl.
        // The constructor throws rather than letting a load run against the wrong kind of project.
        if (project.Type != ProjectType.CrawledUrl && (crawlSettings.SearchType != SearchType.None || crawlSettings.AnalyticsType != AnalyticsType.None))
        {
            throw new InvalidOperationException("are for Site/Directory projects only");
        }
    }

    /// <summary>Whether anything is configured, so callers can skip the whole step rather than test each part.</summary>
    public bool Linked => search is not null || analytics is not null;

    /// <summary>Confirms each configured service answers before the crawl runs, so a lost connection is said
    /// while the user is still there to act on it instead of after the crawl has already taken an hour.
    /// A service that turns out not usable is logged and stepped over rather than blocking the others.</summary>
    public async Task Verify(CancellationToken cancellationToken)
    {
        if (search is not null)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                await search.Authorize(cancellationToken);
                var property = await GetSearchProperty(cancellationToken);
                Log($"⚡ {search.Label} linked, {property}", stopwatch.ElapsedMilliseconds);
            }
            catch (AuxiliaryException exception)
            {
                LogFailure(search.Label, exception);
            }
        }

        if (analytics is not null)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                await analytics.Authorize(cancellationToken);
                var property = await GetAnalyticsProperty(cancellationToken);
                Log($"⚡ {analytics.Label} linked, property {property}", stopwatch.ElapsedMilliseconds);
            }
            catch (AuxiliaryException exception)
            {
                LogFailure(analytics.Label, exception);
            }
        }
    }

    /// <summary>Loads the configured services, authorizing each once and sharing the fetched lists.
    /// Either one failing is recorded for its own panel and does not stop the other, and none of it reaches the crawl.
    /// <para>
    /// A page's metrics are fetched whenever something was reported for it, whether or not it was crawled, and
    /// those left over are recorded as their own orphan rows.
    /// </para>
    /// </summary>
    /// <param name="only">Load just this one, for when the other already has its own data or is switched off.</param>
    public async Task Load(CancellationToken cancellationToken, AuxiliaryFamily? only = null)
    {
        // "only" names the family to load. Naming Analytics turns off Search, and naming Search
        // turns off Analytics. Leaving it null loads every service that is available.
        var loadSearch = search is not null && only != AuxiliaryFamily.Analytics;
        var loadAnalytics = analytics is not null && only != AuxiliaryFamily.Search;

        if (!loadSearch && !loadAnalytics)
        {
            return;
        }

        var resourcesAuxiliary = new ResourcesAuxiliary();

        var targetsByUrl = await resourcesAuxiliary.GetTargets(project.Id);
        // This is a field, not a local, because Attach reads it when deciding orphans. It must be
        // filled before either LoadSearch or LoadAnalytics runs.
        redirectedUrls = await resourcesAuxiliary.GetRedirectedUrls(project.Id);

        // The window ends on today's UTC date, so today is counted as one of the days.
        var end = DateOnly.FromDateTime(DateTime.UtcNow);

        // A service whose data cannot be read is recorded for its own panel and does not stop the other,
        // nor the crawl above.
        if (loadSearch)
        {
            try
            {
                // For example, with end set to the 28th and 28 days, the window starts on the 1st.
                // One day gives a window that starts and ends on the same date.
                var start = WindowStart(end, crawlSettings.SearchDays);
                await LoadSearch(resourcesAuxiliary, targetsByUrl, start, end, cancellationToken);
            }
            catch (AuxiliaryException exception)
            {
                // The failure is logged, and its words are turned into the sentence shown on the
                // panel. IsError marks it as needing the user's attention.
                Outcomes[AuxiliaryFamily.Search] = new AuxiliaryOutcome(Sentence(LogFailure(search!.Label, exception), exception), IsError: true);
            }
        }

        if (loadAnalytics)
        {
            try
            {
                var start = WindowStart(end, crawlSettings.AnalyticsDays);
                await LoadAnalytics(resourcesAuxiliary, targetsByUrl, start, end, cancellationToken);
            }
            catch (AuxiliaryException exception)
            {
                Outcomes[AuxiliaryFamily.Analytics] = new AuxiliaryOutcome(Sentence(LogFailure(analytics!.Label, exception), exception), IsError: true);
            }
        }
    }

    /// <summary>The first date of a window ending <paramref name="end"/>, counting it as one of the days.</summary>
    public static DateOnly WindowStart(DateOnly end, int days) => end.AddDays(-(days - 1));

    private async Task LoadSearch(ResourcesAuxiliary resourcesAuxiliary, Dictionary<string, ResourceAuxiliaryTarget> targetsByUrl, DateOnly start, DateOnly end, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var property = await GetSearchProperty(cancellationToken);

        var rows = await search!.GetPages(property, start, end, cancellationToken);

        // A service can report one address more than once; only the first is kept.
        Dictionary<string, ResourceAuxiliarySearch> byUrl = new();
        // The tally starts from the number of rows reported, so Loaded can compare what was
        // reported with what was attached.
        AttachTally tally = new(rows.Count);

        foreach (var row in rows)
        {
            // A row is counted only when it both attaches and is the first row for that normalized
            // address. This way a duplicate never adds to the tally.
            if (Attach(row.Url, targetsByUrl, out var resource, tally) is { } url && byUrl.TryAdd(url, row))
            {
                // The stored address is the normalized one, the same key used to look up the
                // crawled page.
                row.Url = url;
                row.Resource = resource;
                tally.Count(resource);
            }
        }

        // All stored search rows for this service are replaced by this set. A load that finds
        // nothing therefore leaves none behind.
        await resourcesAuxiliary.ReplaceSearch(project.Id, search.Service, [.. byUrl.Values]);
        Log("⚡ " + search.Label + ", " + tally.Logged(crawlSettings.SearchDays), stopwatch.ElapsedMilliseconds);

        Outcomes[AuxiliaryFamily.Search] = new AuxiliaryOutcome(Loaded(tally, project.GetFirstValidUri(), crawlSettings.SearchDays), IsError: false);
    }

    /// <summary>
    /// Asks Search Console to inspect the pages due for it, up to the daily allowance, and stores the answers.
    /// </summary>
    public async Task<AuxiliaryOutcome?> Inspect(Action<int, int>? onProgress, CancellationToken cancellationToken)
    {
        if (search is null || !search.CanInspect)
        {
            return null;
        }

        var stopwatch = Stopwatch.StartNew();
        var resourcesAuxiliary = new ResourcesAuxiliary();

        var targetsByUrl = await resourcesAuxiliary.GetTargets(project.Id);

        var knownByResource = await resourcesAuxiliary.FilterByProject(project.Id);

        // Pages that are not indexable, or were inspected inside the recent window, are left out
        // here. Only the first InspectDailyLimit of them are asked about.
        var candidates = OrderForInspection(targetsByUrl.Values, knownByResource, InspectRecentAfter);
        var allowed = candidates.Take(search.InspectDailyLimit).ToList();
        Dictionary<string, ResourceAuxiliarySearch> answeredByUrl = new();

        var stopLock = new object();
        // The first failure that stops the run is kept here. Each worker writes it under stopLock,
        // and the loop reads it with Volatile.Read.
        AuxiliaryException? stoppedBy = null;
        var asked = 0;
        var skipped = 0;
        long answeredMs = 0;

        // The answers gathered are stored in the finally below, whatever stops the run.
        try
        {
            try
            {
                var property = await GetSearchProperty(cancellationToken);
                // A refusal marked earlier today skips every call, but the run still falls through
                // to report the counts.
                if (Allowance.IsRefused(property))
                {
                    // Asked today already and refused for the day, so asking again now would only be refused.
                    stoppedBy = new AuxiliaryException(AuxiliaryFailure.Quota, "refused earlier today")
                    { Daily = true };
                }
                else if (allowed.Count > 0)
                {
                    Log($"⚡ {search.Label}, inspecting {allowed.Count:N0} of {candidates.Count:N0} pages", 0);

                    // At most InspectConcurrency calls are in flight at once. Each worker holds
                    // one slot from before it starts until its finally.
                    using var inspectSemaphore = new SemaphoreSlim(InspectConcurrency);
                    var inspections = new List<Task>();

                    try
                    {
                        foreach (var target in allowed)
                        {
                            // Cancellation here throws out of the loop before a new call starts.
                            // The catch below lets the calls already started finish.
                            await inspectSemaphore.WaitAsync(cancellationToken);

                            // This check comes after a slot is taken, so a failure seen by a
                            // running call stops any new call from starting. The slot is handed
                            // back because no worker will release it.
                            if (Volatile.Read(ref stoppedBy) is not null)
                            {
                                // Another call was turned away, nothing further should be spent against the quota.
                                inspectSemaphore.Release();
                                break;
                            }

                            // The task is started with CancellationToken.None, so it always runs
                            // its finally and releases its slot. Cancellation only reaches the
                            // call inside it.
                            inspections.Add(Task.Run(async () =>
                            {
                                try
                                {
                                    ResourceAuxiliarySearch answered;

                                    try
                                    {
                                        var callStarted = Stopwatch.GetTimestamp();
                                        answered = await search.Inspect(property, new Uri(target.Url), cancellationToken);

                                        // Only calls that returned an answer add to this time. The
                                        // average in the log is therefore per answered call.
                                        Interlocked.Add(ref answeredMs, (long)Stopwatch.GetElapsedTime(callStarted).TotalMilliseconds);

                                        answered.Url = target.Url;
                                        // Only this batch's calls have completed by now, so it names what
                                        // was actually checked rather than the full set that was lined up.
                                        lock (answeredByUrl) answeredByUrl[target.Url] = answered;
                                    }
                                    catch (AuxiliaryException exception) when (exception.Failure == AuxiliaryFailure.Unavailable)
                                    {
                                        // An unavailable page is counted as unanswered and the run
                                        // goes on. It still counts toward progress below.
                                        Interlocked.Increment(ref skipped);
                                    }
                                    catch (AuxiliaryException exception)
                                    {
                                        // Only the first stopping failure is kept. The worker
                                        // returns without reporting progress.
                                        lock (stopLock) stoppedBy ??= exception;
                                        return;
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        // Cancelled during the call, so it is not counted as asked.
                                        return;
                                    }
                                }
                                finally
                                {
                                    inspectSemaphore.Release();
                                }

                                // Progress is reported after the slot is freed. The count covers
                                // answered and unanswered calls, out of the allowed total.
                                onProgress?.Invoke(Interlocked.Increment(ref asked), allowed.Count);
                            }, CancellationToken.None));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Nothing is lost, every call that returned was already stored as it came back.
                    }

                    // All started calls are awaited even after cancellation, so every answer
                    // reaches answeredByUrl before it is stored.
                    await Task.WhenAll(inspections);
                }

                // The refusal is remembered for the rest of the day only when the quota failure is
                // the daily one. A request to slow down is not remembered.
                if (stoppedBy is { Failure: AuxiliaryFailure.Quota, Daily: true })
                {
                    Allowance.MarkRefused(property, Allowance.Today);
                }
            }
            catch (AuxiliaryException exception)
            {
                // This catches a failure from finding the property or marking the refusal, which
                // happen outside the workers.
                stoppedBy = exception;
            }
            catch (OperationCanceledException)
            {
                // Stopped before it began, there is nothing to record and no need to say so.
            }
        }
        finally
        {
            // Answers are stored even when the run was cancelled or stopped, so calls already
            // spent against the quota are not lost.
            await new ResourcesInspections().Upsert(project.Id, search.Service, [.. answeredByUrl.Values]);
        }

        var stopped = cancellationToken.IsCancellationRequested;
        // The count asked is the number of stored answers. The progress counter is not used,
        // because it also counts unanswered calls.
        var counts = CountInspections(targetsByUrl.Values, knownByResource, answeredByUrl, answeredByUrl.Count);

        var message = $"⚡ {search.Label}, {counts.Asked:N0} pages inspected";

        if (counts.Asked > 0)
        {
            // For example, 40,000 ms over 20 answers is shown as 2.0s a call. The check on Asked
            // above keeps this from dividing by zero.
            message += $" ({answeredMs / 1000d / counts.Asked:0.0}s a call, {InspectConcurrency} at a time)";
        }

        if (skipped > 0)
        {
            message += $", {skipped:N0} unanswered";
        }

        if (stoppedBy is not null)
        {
            message += stoppedBy.Failure switch
            {
                AuxiliaryFailure.Quota => stoppedBy.Daily ? ", allowance used for today" : $", asked to slow down ({stoppedBy.Message})",
                _ => ", stopped (" + FailureWords(stoppedBy) + ")",
            };
        }
        else if (stopped)
        {
            message += ", stopped";
        }

        // What it was worth, not only what it cost: a count earlier than the whole of the eligible set is what
        // makes a daily cap visible, rather than the dots quietly gaining no ground.
        message += $", {counts.Inspected:N0} of {counts.Eligible:N0} inspected";

        Log(message, stopwatch.ElapsedMilliseconds);

        return DescribeInspection(counts, stopped, stoppedBy);
    }

    /// <summary>The order pages are asked about in: never inspected first, then the longest since inspected,
    /// so a daily cap reaches the least known pages earliest.</summary>
    public static List<ResourceAuxiliaryTarget> OrderForInspection(IEnumerable<ResourceAuxiliaryTarget> targets, IReadOnlyDictionary<uint, ResourceAuxiliary> knownByResource, DateTimeOffset? recentAfter)
    {
        DateTimeOffset? Known(ResourceAuxiliaryTarget target) => knownByResource.TryGetValue(target.Id, out var known) ? known.Inspected : null;
        ResourceAuxiliary? KnownOf(ResourceAuxiliaryTarget target) => knownByResource.TryGetValue(target.Id, out var known) ? known : null;

        // OrderBy puts false before true, so pages never inspected come first, then the oldest
        // inspection. Among those, pages with no search data come first, then pages with more
        // impressions, and the id keeps the order stable. A null recentAfter disables the recent
        // filter.
        return targets
            .Where(target => target.Indexable)
            .Where(target => recentAfter is null || Known(target) is not { } inspected || inspected < recentAfter)
            .OrderBy(target => Known(target).HasValue)
            .ThenBy(target => Known(target) ?? DateTimeOffset.MinValue)
            .ThenBy(target => KnownOf(target)?.HasSearch is true)
            .ThenByDescending(target => KnownOf(target)?.SearchImpressions ?? 0)
            .ThenBy(target => target.Id)
            .ToList();
    }

    /// <summary>How a batch of answers compares with the whole set that was eligible to be asked about.</summary>
    public static InspectionCounts CountInspections(IEnumerable<ResourceAuxiliaryTarget> targets, IReadOnlyDictionary<uint, ResourceAuxiliary> knownByResource, IReadOnlyDictionary<string, ResourceAuxiliarySearch> answeredByUrl, int asked)
    {
        var eligible = 0;
        var inspected = 0;
        var indexed = 0;

        foreach (var target in targets)
        {
            if (!target.Indexable)
            {
                // Nothing to ask about.
                continue;
            }

            eligible++;

            bool? indexedNow;

            // This batch's answer ahead of anything stored earlier.
            if (answeredByUrl.TryGetValue(target.Url, out var answered))
            {
                // An answer from this batch replaces the stored one, so the counts reflect the run
                // just made.
                indexedNow = answered.Indexed;
            }
            else if (knownByResource.TryGetValue(target.Id, out var known) && known.HasInspection)
            {
                indexedNow = known.SearchIndexed;
            }
            else
            {
                // An eligible page with no inspection, in the batch or stored, is counted as
                // eligible but not as inspected.
                continue;
            }

            inspected++;

            // A null Indexed is counted as inspected but not as indexed.
            if (indexedNow == true)
            {
                indexed++;
            }
        }

        return new InspectionCounts(asked, eligible, inspected, indexed);
    }

    /// <summary>What the panel is told, and how firmly: a daily refusal is final, the rest clear up.</summary>
    public static AuxiliaryOutcome DescribeInspection(InspectionCounts counts, bool stopped, AuxiliaryException? stoppedBy)
    {
        // The order matters here. A daily quota must be tested before the general quota case,
        // because both have the Quota failure.
        if (stoppedBy is { Failure: AuxiliaryFailure.Quota, Daily: true })
        {
            var answered = counts.Asked > 0 ? $"Inspected {Pages(counts.Asked)}, Search Console's allowance is used for today." : "Search Console's allowance is used for today.";

            return new AuxiliaryOutcome($"{answered} {counts.Inspected:N0} of {counts.Eligible:N0} inspected, more tomorrow.", IsError: false);
        }

        if (stoppedBy?.Failure == AuxiliaryFailure.Quota)
        {
            var answered = counts.Asked > 0 ? $"Inspected {Pages(counts.Asked)}, Search Console asked to slow down." : "Search Console asked to slow down.";

            return new AuxiliaryOutcome($"{answered} {counts.Inspected:N0} of {counts.Eligible:N0} inspected, more in a few minutes.", IsError: false);
        }

        if (stoppedBy is not null)
        {
            var reason = stoppedBy.Failure == AuxiliaryFailure.Unauthorized
                ? "the connection expired, connect again"
                : FailureWords(stoppedBy);

            // With nothing asked, the reason itself becomes the sentence, starting with a capital
            // letter.
            var beginning = counts.Asked > 0 ? $"Stopped after {Pages(counts.Asked)}, {reason}." : char.ToUpperInvariant(reason[0]) + reason[1..] + ".";

            return new AuxiliaryOutcome(beginning, true);
        }

        // This is tested before coverage, so "0 of 0" is never shown.
        if (counts.Eligible == 0)
        {
            return new AuxiliaryOutcome("No pages to inspect yet.", IsError: false);
        }

        var coverage = Coverage(counts);

        if (stopped)
        {
            return new AuxiliaryOutcome($"Stopped after {Pages(counts.Asked)}. {coverage}.", IsError: false);
        }

        if (counts.Asked == 0)
        {
            return new AuxiliaryOutcome(coverage + ".", IsError: false);
        }

        return new AuxiliaryOutcome($"Inspected {Pages(counts.Asked)}. {coverage}.", IsError: false);
    }

    /// <summary>Whether every page asked about has been looked at, named differently when it is the whole site.</summary>
    private static string Coverage(InspectionCounts counts)
    {
        // With a single eligible page this reads "1 of 1 inspected" rather than "All 1 pages".
        var looked = counts.Inspected == counts.Eligible && counts.Eligible > 1
            ? $"All {counts.Eligible:N0} pages inspected"
            : $"{counts.Inspected:N0} of {counts.Eligible:N0} inspected";

        return $"{looked}, {counts.Indexed:N0} indexed";
    }

    private static string Pages(int count) => count == 1 ? "1 page" : $"{count:N0} pages";

    private async Task LoadAnalytics(ResourcesAuxiliary resourcesAuxiliary, Dictionary<string, ResourceAuxiliaryTarget> targetsByUrl, DateOnly start, DateOnly end, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var property = await GetAnalyticsProperty(cancellationToken);

        var rows = await analytics!.GetPages(property, project.GetFirstValidUri(), start, end, cancellationToken);

        // A service can report one address more than once; only the first is kept.
        Dictionary<string, ResourceAuxiliaryAnalytics> byUrl = new();
        AttachTally tally = new(rows.Count);

        foreach (var row in rows)
        {
            if (Attach(row.Url, targetsByUrl, out var resource, tally) is { } url && byUrl.TryAdd(url, row))
            {
                row.Url = url;
                row.Resource = resource;
                tally.Count(resource);
            }
        }

        await resourcesAuxiliary.ReplaceAnalytics(project.Id, analytics.Service, [.. byUrl.Values]);
        Log("⚡ " + analytics.Label + ", " + tally.Logged(crawlSettings.AnalyticsDays), stopwatch.ElapsedMilliseconds);

        Outcomes[AuxiliaryFamily.Analytics] = new AuxiliaryOutcome(Loaded(tally, project.GetFirstValidUri(), crawlSettings.AnalyticsDays), IsError: false);
    }

    /// <summary>What the panel is told the load brought in, the number attached rather than the number reported.</summary>
    public static string Loaded(AttachTally tally, Uri projectUri, int days)
    {
        // Nothing was reported at all. This is told apart from reports that exist but fall outside
        // the project.
        if (tally.Matched == 0 && tally.Orphans == 0 && tally.Reported == 0)
        {
            return $"Loaded 0 pages, the service reported none for the last {days} days.";
        }

        // Every reported address was outside the project, so the first one seen is shown as an
        // example.
        if (tally.Matched == 0 && tally.Orphans == 0 && tally.Outside > 0)
        {
            var reported = tally.Reported == 1 ? "1 URL" : tally.Reported.ToString("N0") + " URLs";

            return $"Loaded 0 pages. The service reported {reported}, none under {projectUri.AbsoluteUri} (e.g. {tally.OutsideExample}).";
        }

        var matched = tally.Matched == 1 ? "1 page" : tally.Matched.ToString("N0") + " pages";

        var orphans = tally.Orphans switch
        {
            0 => string.Empty,
            1 => ", 1 orphan",
            _ => $", {tally.Orphans:N0} orphans",
        };

        return $"Loaded {matched}{orphans}.";
    }

    /// <summary>The words for the dot as a sentence: capitalised and ending in a full stop, unless its
    /// last line is an address.</summary>
    private static string Sentence(string said, AuxiliaryException exception)
    {
        if (exception.Failure == AuxiliaryFailure.Unauthorized)
        {
            // Whatever the cause, the dot says only that it is not connected.
            return "Not connected.";
        }

        if (said.Length == 0)
        {
            return said;
        }

        var firstLine = char.ToUpperInvariant(said[0]) + said[1..];

        // A cause that is an address is offered apart from the wording, as the one thing to go and read.
        return said[(said.LastIndexOf('\n') + 1)..].StartsWith("https://", StringComparison.Ordinal)
            ? firstLine
            : firstLine.TrimEnd('.') + ".";
    }

    /// <summary>Maps one reported URL onto a page that was attached to it, or decides not to count it there.</summary>
    private string? Attach(string reportedUrl, Dictionary<string, ResourceAuxiliaryTarget> targetsByUrl, out uint? resource, AttachTally tally)
    {
        resource = null;

        // Only http and https addresses without a fragment.
        if (!Uri.TryCreate(reportedUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || uri.Fragment != string.Empty)
        {
            return null;
        }

        // The lookup uses AbsoluteUri, so the reported address and the crawled address meet in the
        // same normalized form.
        if (targetsByUrl.TryGetValue(uri.AbsoluteUri, out var target))
        {
            resource = target.Id;

            return uri.AbsoluteUri;
        }

        var external = project.UriIsExternal(uri);

        if (external)
        {
            // Outside addresses are tallied even though they never attach. Loaded uses that tally
            // to explain a load that brought in nothing.
            tally.Outside++;
            tally.OutsideExample ??= uri.AbsoluteUri;
        }

        // An address of the project's own that is not among the redirected ones is kept as an orphan.
        return AttachesAsOrphan(uri, redirectedUrls, external) ? uri.AbsoluteUri : null;
    }

    /// <summary>Whether a reported address is the project's own and not among the redirected ones,
    /// so it is kept as an orphan row.</summary>
    public static bool AttachesAsOrphan(Uri uri, HashSet<string> redirectedUrls, bool external)
    {
        // An external address is never an orphan. A redirected address of the project's own is
        // dropped, so it is not shown as a page of its own.
        return !external && !redirectedUrls.Contains(uri.AbsoluteUri);
    }

    private async Task<string> GetSearchProperty(CancellationToken cancellationToken)
    {
        // A property set in the settings is used as it is, with no call to the service.
        if (crawlSettings.SearchProperty != string.Empty)
        {
            return crawlSettings.SearchProperty;
        }

        // Looked up only when none is set.
        var projectUri = project.GetFirstValidUri();

        var properties = await search!.GetProperties(cancellationToken);

        // When no property on the account covers the host, this throws Forbidden, which Verify and
        // Load log as a failure.
        return (search.MatchProperty(projectUri, properties) ?? throw new AuxiliaryException(AuxiliaryFailure.Forbidden, "no property covers " + projectUri.Host + " on this account")).Id;
    }

    private async Task<string> GetAnalyticsProperty(CancellationToken cancellationToken)
    {
        if (crawlSettings.AnalyticsProperty != string.Empty)
        {
            return crawlSettings.AnalyticsProperty;
        }

        var projectUri = project.GetFirstValidUri();
        var accounts = await analytics!.GetProperties(cancellationToken);

        // This reports NotConfigured, whose message is shown to the user as it stands.
        return (await analytics.MatchProperty(projectUri, accounts, cancellationToken) ?? throw new AuxiliaryException(AuxiliaryFailure.NotConfigured, "no property matches " + projectUri.Host + ", select one under Linked Services")).Id;
    }

    private void Log(string message, long timing) => logInterface.Report(new CrawlLogEventArgs(message, timing));

    /// <summary>Logs a service that could not be used and returns the words for the dot beside it.</summary>
    private string LogFailure(string label, AuxiliaryException exception)
    {
        var words = FailureWords(exception);

        Log("🚫 " + label + ", " + words, 0);

        return words;
    }

    /// <summary>The words for a failure, the same for the dot and the log.</summary>
    private static string FailureWords(AuxiliaryException exception)
    {
        // A recognised "service switched off" message takes precedence over the failure kind.
        if (AuxiliaryApiOff.Find(exception.Message) is { } switched)
        {
            return "no access. " + switched.Said;
        }

        return exception.Failure switch
        {
            AuxiliaryFailure.Unauthorized => "not connected, connect under Linked Services",
            AuxiliaryFailure.Forbidden => "no access (" + exception.Message + ")",
            AuxiliaryFailure.Quota => "allowance reached, try again later",
            // The message is already a sentence about what to do.
            AuxiliaryFailure.NotConfigured => exception.Message,
            _ => "unavailable (" + exception.Message + ")",
        };
    }
}
