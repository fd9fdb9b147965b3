/*
 * Drives a crawl of one project at a time through a single shared instance, which holds the
 * project, its counts, the crawl log and the stopwatch, and reports each change through progress
 * interfaces. StartCrawl clears the project and queues its seeds, while ResumeCrawl continues from
 * what is already queued. Both run StartOrResumeMain on a worker task, which verifies linked
 * services, runs AdvanceCrawl, loads linked data and then finalizes. AdvanceCrawl pulls batches of
 * queued items and hands each one to ProcessQueuedItem, which limits concurrency with two
 * semaphores and dispatches to IndexPage, IndexSitemap or IndexAsset. IndexPage stores the page,
 * queues its new links and indexes the assets it finds inline. Cancelling the shared token pauses
 * the crawl, which then computes link integrity and stores the log and elapsed time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Welbetor.Auxiliary;
using Welbetor.Events;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;
using SkiaSharp;

namespace Welbetor.Crawler
{
    /// <summary>
    /// Crawl state is held in three flags: paused and finalized both start true, so a fresh
    /// instance reads as idle. StartOrResumeResetState clears all three before a run. AdvanceCrawl
    /// sets complete once the queue drains, and FinalizeCrawl sets finalized when its work is done.
    /// </summary>
    internal class Crawler
    {
        /// <summary>
        /// Created once, when the type is first used; Instance always returns this object, so every
        /// caller shares one crawl state.
        /// </summary>
        private static readonly Crawler SingletonInstance = new Crawler();
        /// <summary>
        /// Caps how many queued items ProcessQueuedItem works on at once. UpdateThreadLimits
        /// replaces this semaphore when the project's total thread setting changes.
        /// </summary>
        private SemaphoreSlim totalThreadsSemaphore;
        /// <summary>
        /// A second gate, taken inside the total gate and only for page items, so page fetches are
        /// limited separately from assets and sitemaps.
        /// </summary>
        private SemaphoreSlim docThreadsSemaphore;
        /// <summary>
        /// The counts the current semaphores were built with, which UpdateThreadLimits compares
        /// against the settings to decide whether to rebuild them.
        /// </summary>
        private int totalThreadsLimit = DEFAULT_TOTAL_THREADS;
        private int docThreadsLimit = DEFAULT_DOC_THREADS;
        /// <summary>
        /// Used as a concurrent set of the absolute URIs in flight; the byte value is always 0.
        /// AdvanceCrawl adds a URL before starting its task and uses the set to filter batches, and
        /// ProcessQueuedItem removes the URL in a finally block, so it leaves the set whether the
        /// item succeeds, fails or is cancelled.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> activeUrls = new ConcurrentDictionary<string, byte>();
        private readonly IProgress<CrawlUpdateEventArgs> progressUpdateInterface;
        private readonly CrawlerProgress progress;
        /// <summary>
        /// Starts true so that IsIndexing reports false until a run begins; the AdvanceCrawl loop
        /// runs only while this is false.
        /// </summary>
        private bool paused = true;
        /// <summary>
        /// True once a run has emptied the queue, and set by SetProject when nothing is queued; it
        /// also chooses FinalizeCrawl's "paused" or "complete" wording.
        /// </summary>
        private bool complete = false;
        /// <summary>
        /// False from the start of a run until FinalizeCrawl has stored link integrity, the log and
        /// the elapsed time.
        /// </summary>
        private bool finalized = true;
        private Project project;
        private ProjectCounts counts;
        private IProgress<CrawlLogEventArgs> progressLogInterface;
        private IProgress<CrawlTimerEventArgs> progressTimerInterface;
        private Queuers queuers;
        private Resources resources;

        // Link removal regexes, for noisy data that we prefer to ignore
        private static readonly Regex ignoredProtocolRegex = new Regex(@"^(data|mailto|tel|fax|javascript|ftp|vscode|about|ipfs|irc|bitcoin|dogecoin|litecoin|dash):", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Used until crawl settings are available
        private const int DEFAULT_TOTAL_THREADS = 4;
        private const int DEFAULT_DOC_THREADS = 1;

        // A cached http client for crawling operations
        private Client client;

        /// <summary>
        /// The semaphores begin at the defaults until SetProject or an index routine calls
        /// UpdateThreadLimits with the project's settings. This token source is replaced on every
        /// start or resume, because a cancelled source stays cancelled.
        /// </summary>
        public Crawler()
        {
            totalThreadsSemaphore = new SemaphoreSlim(DEFAULT_TOTAL_THREADS);
            docThreadsSemaphore = new SemaphoreSlim(DEFAULT_DOC_THREADS);
            CancellationSource = new CancellationTokenSource();
            CancellationToken = CancellationSource.Token;
            // The progress object reports timer ticks, log lines and counts, and owns the watch.
            progress = new CrawlerProgress(this);
            // The three interfaces are cached from the progress object so the crawl methods can
            // report without reaching through it each time.
            progressTimerInterface = progress.TimerInterface;
            progressLogInterface = progress.LogInterface;
            progressUpdateInterface = progress.UpdateInterface;
        }

        public static Crawler Instance
        {
            get
            {
                return SingletonInstance;
            }
        }

        /// <summary>
        /// The stopwatch belongs to the progress object. SetProject and StartCrawl reset it and set
        /// its elapsed offset, Resume starts it, and FinalizeCrawl commits and stops it.
        /// </summary>
        private StopWatchWithOffset watch => progress.Watch;

        /// <summary>
        /// The crawl log, in order; a timed line replaces the pending line it completes.
        /// </summary>
        public CrawlLogBuffer CrawlLogEntries { get; } = new CrawlLogBuffer();

        public Project Project
        {
            get
            {
                return project;
            }
            private set
            {
                project = value;
            }
        }

        /// <summary>
        /// Replaced together with CancellationSource in StartOrResumeResetToken. Every
        /// ThrowIfCancellationRequested check, semaphore wait, client request and the crawl delay
        /// observe this token, so one Cancel call stops all of them.
        /// </summary>
        private CancellationToken CancellationToken { get; set; }

        private CancellationTokenSource CancellationSource { get; set; }

        /// <summary>
        /// Set only by SetProject. UpdateCounts reports fresh ProjectCounts objects and does not
        /// replace this one.
        /// </summary>
        public ProjectCounts Counts
        {
            get
            {
                return counts;
            }
            internal set
            {
                counts = value;
            }
        }

        /// <summary>
        /// Lowercases every element and attribute name so that later XPath queries such as
        /// //head/title, and lookups such as attributes["href"], match whatever case the source
        /// used. Each text node is then HTML-decoded, and only when decoding changes it is it
        /// rewritten with HtmlAttributeEncode. For example, "&amp;copy; site" decodes to "© site",
        /// which differs, and since HtmlAttributeEncode leaves © alone the node becomes "© site".
        /// Text without entities is left unchanged.
        /// </summary>
        public static void NormalizeDocumentTags(HtmlDocument document)
        {
            // SelectNodes returns null rather than an empty collection when nothing matches, so
            // each result is checked before the loop.
            var elements = document.DocumentNode.SelectNodes("//*");
            if (elements != null)
            {
                foreach (HtmlNode element in elements)
                {
                    element.Name = element.Name.ToLower();
                    foreach (HtmlAttribute attribute in element.Attributes)
                    {
                        attribute.Name = attribute.Name.ToLower();
                    }
                }
            }
            var textNodes = document.DocumentNode.SelectNodes("//text()");
            if (textNodes != null)
            {
                foreach (HtmlTextNode textNode in textNodes)
                {
                    var original = textNode.InnerText;
                    var sanitized = System.Web.HttpUtility.HtmlDecode(textNode.InnerText);
                    if (original != sanitized)
                    {
                        textNode.Text = System.Web.HttpUtility.HtmlAttributeEncode(sanitized);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same decode-then-encode pass over the text nodes without touching names.
        /// IndexPage calls it after NormalizeDocumentTags, so the text goes through this pass a
        /// second time.
        /// </summary>
        public static void NormalizeDocumentEntities(HtmlDocument document)
        {
            var textNodes = document.DocumentNode.SelectNodes("//text()");
            if (textNodes != null)
            {
                foreach (HtmlTextNode textNode in textNodes)
                {
                    var original = textNode.InnerText;
                    var sanitized = System.Web.HttpUtility.HtmlDecode(textNode.InnerText);
                    if (original != sanitized)
                    {
                        textNode.Text = System.Web.HttpUtility.HtmlAttributeEncode(sanitized);
                    }
                }
            }
        }

        /// <summary>
        /// A snapshot of the log lines, which FinalizeCrawl joins with "\n" to store with the
        /// crawl.
        /// </summary>
        public List<string> GetCrawlLogEntriesList()
        {
            return CrawlLogEntries.ToList();
        }

        /// <summary>
        /// Lets code outside the crawler add lines to the same log.
        /// </summary>
        public void ReportCrawlProgress(CrawlLogEventArgs eva)
        {
            progressLogInterface.Report(eva);
        }

        public double GetWatchSeconds()
        {
            return watch.ElapsedTimeSpan.TotalSeconds;
        }

        public TimeSpan GetWatchElapsed()
        {
            return watch.ElapsedTimeSpan;
        }

        /// <summary>
        /// Order matters: the project and counts are set and the log cleared before the stored
        /// crawl is read without a reset, then the stopwatch is restored to the stored elapsed time
        /// so a later ResumeCrawl continues from there. With primeLog the stored log is trimmed and
        /// split on "\n"; an empty log still adds one empty entry. The project counts as complete
        /// when nothing is queued, and the semaphores are rebuilt for its settings. The paused flag
        /// is left as it is.
        /// </summary>
        public async Task SetProject(Project project, bool primeLog)
        {
            Project = project;
            Counts = new ProjectCounts(project);

            CrawlLogEntries.Clear();

            var p = await project.GetCrawl(false);
            if (primeLog)
            {
                var lines = p.Log.Trim().Split("\n").ToList();
                CrawlLogEntries.AddRange(lines);
            }

            watch.Reset();
            var ts = p.Elapsed;
            watch.ElapsedTimeSpan = ts;
            progressTimerInterface.Report(new CrawlTimerEventArgs(ts));

            await Counts.Get();
            // For example, a project with 0 queued items is marked complete, so IsIndexing stays
            // false even if paused were cleared.
            complete = Counts.TotalQueuerQueued == 0;

            UpdateThreadLimits();
        }

        public bool IsIndexing()
        {
            return !paused && !complete;
        }

        /// <summary>
        /// With no project, Project?.Id is null and never equals projectId, so this returns false.
        /// </summary>
        public bool IsIndexing(uint projectId)
        {
            return Project?.Id == projectId && IsIndexing();
        }

        /// <summary>
        /// The latest inspection run, of whichever project started it; null before the first.
        /// </summary>
        public InspectionRun? Inspection { get; private set; }

        /// <summary>
        /// Raised when an inspection starts, moves on or ends.
        /// </summary>
        public event Action? InspectionChanged;

        private CancellationTokenSource? inspectionCancellation;

        /// <summary>
        /// True only while an inspection is running and that run belongs to the given project id;
        /// it is false before the first run, when Inspection is null.
        /// </summary>
        public bool IsInspecting(uint projectId)
        {
            return Inspection is { Running: true } run && run.Project == projectId;
        }

        /// <summary>
        /// Asks the linked search service to inspect the current project's pages that are due,
        /// reporting progress through Inspection; one run at a time.
        /// </summary>
        public async Task InspectMore()
        {
            // A second call while a run is active returns at once, so only one inspection runs at
            // a time across all projects.
            if (Project == null || Inspection is { Running: true })
            {
                return;
            }

            // The run and its token source are created and announced before the first await, so
            // observers see Running before any progress is reported.
            var run = new InspectionRun(Project.Id);
            inspectionCancellation = new CancellationTokenSource();
            Inspection = run;
            InspectionChanged?.Invoke();
            AuxiliaryOutcome? outcome;
            try
            {
                var loader = new Loader(Project, progressLogInterface);
                // Each progress callback updates the run with the number asked so far and the
                // total, then raises InspectionChanged.
                outcome = await loader.Inspect((asked, total) =>
                {
                    run.Update(asked, total);
                    InspectionChanged?.Invoke();
                }, inspectionCancellation.Token);
            }
            catch (Exception exception) when (exception is AuxiliaryException or InvalidOperationException or OperationCanceledException)
            {
                // Only these exception types are turned into a finished run carrying the
                // exception's message; any other exception leaves this method before Finish is
                // called.
                outcome = new AuxiliaryOutcome(exception.Message, true);
            }

            // The loader returns null when no linked service can inspect, and that case is given a
            // fixed message so the run always ends with an outcome.
            run.Finish(outcome ?? new AuxiliaryOutcome("Inspection needs a linked search service that can inspect.", true));
            InspectionChanged?.Invoke();
        }

        public void StopInspecting()
        {
            // Cancels the token of the latest run; before any run the source is null and this does
            // nothing.
            inspectionCancellation?.Cancel();
        }

        /// <summary>
        /// Loads the current project's data from the linked service of one family; null when that
        /// family brought nothing.
        /// </summary>
        public async Task<AuxiliaryOutcome?> RefreshAuxiliary(AuxiliaryFamily family)
        {
            // Uses CancellationToken.None, so pausing the crawl does not stop this load. The
            // result is looked up by family in the loader's outcomes and is null when that family
            // recorded none.
            var loader = new Loader(Project, progressLogInterface);
            await loader.Load(CancellationToken.None, family);
            return loader.Outcomes.GetValueOrDefault(family);
        }

        public bool IsFinalized()
        {
            return finalized;
        }

        /// <summary>
        /// This does nothing unless the cached network status is up. It then wipes the project's
        /// index and related data, resets the crawl, and queues the project's seeds (and its
        /// sitemap, where the settings enable it) for the crawl loop.
        /// </summary>
        public async Task StartCrawl()
        {
            // Passing false reads the cached status without refreshing it.
            var networkOk = await StartOrResumeHasNetwork(false);
            if (!networkOk)
            {
                progressLogInterface.Report(new CrawlLogEventArgs("🤖 network connection unavailable"));
                return;
            }
            // The token is renewed before any work, so a token left cancelled by an earlier pause
            // cannot abort the new run at its first check.
            StartOrResumeResetToken();

            CrawlLogEntries.Clear();

            await Task.Run(async () =>
            {
                try
                {
                    // The stopwatch starts from zero and the timer display is told so before the
                    // project is cleared.
                    var ts = TimeSpan.FromSeconds(0);
                    watch.Reset();
                    watch.ElapsedTimeSpan = ts;
                    progressTimerInterface.Report(new CrawlTimerEventArgs(ts));
                    watch.Start();
                    progressLogInterface.Report(new CrawlLogEventArgs("🤖 starting new crawl"));

                    // A separate stopwatch times only the clearing, for the duration shown on the
                    // following log line.
                    var sw = new Stopwatch();
                    sw.Start();
                    await Project.ClearFulltextIndex();
                    await Project.ClearRelatedData(false);
                    await UpdateCounts();
                    sw.Stop();

                    string logMessageCleaned = "⚡ cleared project, starting new crawl";
                    progressLogInterface.Report(new CrawlLogEventArgs(logMessageCleaned, sw.ElapsedMilliseconds));

                    // The running flags are set only after the project has been cleared, so
                    // IsIndexing is still false while the wipe is in progress.
                    StartOrResumeResetState();

                    // Reset crawl before resuming
                    await Project.GetCrawl(true);

                    // Queue the project's seeds and its sitemap, which the queue then processes
                    await GetQueuers().LoadInitialQueue(Project);

                    // A cancellation thrown anywhere in this block, including inside the main
                    // loop, is handled by pausing, finalizing and refreshing the counts.
                    await StartOrResumeMain();
                }
                catch (OperationCanceledException)
                {
                    await StartOrResumeCancelOperation();
                }
            });
        }

        public async Task ResumeCrawl()
        {
            var networkOk = await StartOrResumeHasNetwork(false);
            if (!networkOk)
            {
                progressLogInterface.Report(new CrawlLogEventArgs("🤖 network connection unavailable"));
                return;
            }

            // Unlike StartCrawl, nothing is cleared. The stopwatch continues from the elapsed time
            // that SetProject restored, and it is started on the calling thread before the worker
            // task begins.
            watch.Start();
            StartOrResumeResetToken();
            StartOrResumeResetState();

            await Task.Run(async () =>
            {
                try
                {
                    await StartOrResumeMain();
                }
                catch (OperationCanceledException)
                {
                    await StartOrResumeCancelOperation();
                }
            });
        }

        public void PauseCrawl()
        {
            // Cancelling makes every pending check on the token throw, and paused ends the
            // AdvanceCrawl loop. Finalizing is left to the cancellation path that follows.
            CancellationSource.Cancel();
            paused = true;
        }

        /// <summary>
        /// Computes page health for the whole project, then commits the stopwatch time and the
        /// joined log to the stored crawl, stops the stopwatch and marks the crawl finalized. With
        /// no project it only logs and leaves finalized unchanged.
        /// </summary>
        public async Task FinalizeCrawl()
        {
            if (Project == null)
            {
                progressLogInterface.Report(new CrawlLogEventArgs("⚡ error pausing crawl."));
                return;
            }

            // complete picks the wording: a run stopped before the queue drained reports "paused",
            // and a drained run reports "complete".
            if (!complete)
            {
                progressLogInterface.Report(new CrawlLogEventArgs("⚡ crawl paused, computing link integrity."));
            }
            else
            {
                progressLogInterface.Report(new CrawlLogEventArgs("⚡ crawl complete, computing link integrity."));
            }
            var sw = new Stopwatch();
            sw.Start();
            await GetResources().UpdatePageHealth(Project);
            sw.Stop();
            progressLogInterface.Report(new CrawlLogEventArgs("⚡ link integrity computed", sw.ElapsedMilliseconds));
            Models.Crawl crawl = await Project.GetCrawl(false);
            // If no crawl record is returned, the log and time are not stored, but the stopwatch
            // still stops and finalized is still set.
            if (crawl != null)
            {
                await crawl.Commit(watch.ElapsedTimeSpan, string.Join("\n", GetCrawlLogEntriesList()));
            }
            watch.Stop();
            finalized = true;
        }

        /// <summary>
        /// The semaphores are rebuilt only when either setting differs from the stored limits. For
        /// example, with limits of 4 and 1 and settings of 8 and 2, both semaphores are disposed
        /// and recreated with 8 and 2 slots. IndexAsset and IndexPage call this on every item, so a
        /// settings change takes effect during a crawl.
        /// </summary>
        private void UpdateThreadLimits()
        {
            if (Project == null) return;

            var newTotal = Project.SettingsObject.GetTotalThreadCount();
            var newDoc = Project.SettingsObject.GetDocumentThreadCount();

            if (totalThreadsSemaphore == null || totalThreadsLimit != newTotal ||
                docThreadsSemaphore == null || docThreadsLimit != newDoc)
            {
                totalThreadsLimit = newTotal;
                docThreadsLimit = newDoc;
                totalThreadsSemaphore?.Dispose();
                docThreadsSemaphore?.Dispose();
                totalThreadsSemaphore = new SemaphoreSlim(newTotal);
                docThreadsSemaphore = new SemaphoreSlim(newDoc);
            }
        }

        /// <summary>
        /// The queue helper is created on first use and shared by every later call.
        /// </summary>
        private Queuers GetQueuers()
        {
            if (queuers == null)
            {
                queuers = new Queuers();
            }
            return queuers;
        }

        /// <summary>
        /// A client is reused only while it belongs to the current project object, whose settings
        /// (the network timeout among them) it reads for each request. Otherwise the old client is
        /// disposed and a new one is built.
        /// </summary>
        private Client GetClient()
        {
            if (client != null)
            {
                // Both the id and the object reference are compared, so a reloaded project object
                // with the same id still gets a new client.
                if (Project.Id != client?.Project?.Id ||
                    client?.Project != Project)
                {
                    client?.Dispose();
                    client = null;
                }
            }
            if (client == null)
            {
                client = new Client(Project);
            }
            return client;
        }

        /// <summary>
        /// The resource store is created on first use and cached like the queue helper.
        /// </summary>
        private Resources GetResources()
        {
            if (resources == null)
            {
                resources = new Resources();
            }
            return resources;
        }

        /// Start or resume helpers

        private async Task<bool> StartOrResumeHasNetwork(bool immediate)
        {
            if (immediate)
            {
                await NetworkStatusInformation.Instance.UpdateConnectivity();
            }
            return NetworkStatusInformation.Instance.IsInternetAvailable;
        }

        private void StartOrResumeResetToken()
        {
            // A fresh source is needed because a cancelled CancellationTokenSource cannot be
            // reset; the token property is updated in the same step so that both always match.
            CancellationSource = new CancellationTokenSource();
            CancellationToken = CancellationSource.Token;
        }

        private void StartOrResumeResetState()
        {
            // Clearing all three flags makes IsIndexing true and lets the AdvanceCrawl loop run.
            complete = false;
            paused = false;
            finalized = false;
        }

        private async Task StartOrResumeCancelOperation()
        {
            // complete is cleared so that FinalizeCrawl reports the crawl as paused. PauseCrawl
            // cancels the source again, which has no further effect on an already cancelled
            // source, and sets paused.
            complete = false;
            PauseCrawl();
            await FinalizeCrawl();
            await UpdateCounts();
        }

        private async Task StartOrResumeMain()
        {
            // The linked services are confirmed before the crawl and loaded once it has run, before
            // the log is stored (Loader's own order); only site projects can link them.
            var loader = Project.Type == ProjectType.CrawledUrl ? new Loader(Project, progressLogInterface) : null;
            // Verifying runs before the loop and uses the crawl token, so a pause during
            // verification skips the crawl and is handled by the caller's cancellation path.
            if (loader is { Linked: true }) await loader.Verify(CancellationToken);
            // If AdvanceCrawl throws on cancellation, the steps below are skipped and the caller's
            // catch block finalizes instead.
            await AdvanceCrawl();
            if (loader is { Linked: true }) await loader.Load(CancellationToken);
            await FinalizeCrawl();

            // The crawl record is marked completed only after FinalizeCrawl has stored the log and
            // time.
            var crawlEntity = await Project.GetCrawl(false);
            await crawlEntity.Completed();

            await UpdateCounts();
        }

        private async Task UpdateCounts()
        {
            // Each call builds and fills a new counts object and reports it, leaving the Counts
            // property untouched.
            ProjectCounts counts = new ProjectCounts(Project);
            await counts.Get();
            progressUpdateInterface.Report(new CrawlUpdateEventArgs(counts));
        }

        /// Crawl suspension triggers

        private async Task AdvanceCrawl()
        {
            var activeTasks = new List<Task>();

            while (!paused)
            {
                CancellationToken.ThrowIfCancellationRequested();

                var queuers = GetQueuers();
                var batch = await queuers.GetNextBatch(Project.Id, Project.SettingsObject.GetTotalThreadCount(), Project.SettingsObject.GetDocumentThreadCount(), (url, _) => !activeUrls.ContainsKey(url));
                if (batch.Count == 0 && activeTasks.Count > 0)
                {
                    // The batch leaves out items in flight, which may still queue more: wait for
                    // one of them to finish, then look again.
                    await Task.WhenAny(activeTasks);
                }
                else if (batch.Count == 0)
                {
                    // Empty batch indicates either cancellation or an emptied queuer
                    if (CancellationToken.IsCancellationRequested)
                    {
                        complete = false;
                        PauseCrawl();
                        await FinalizeCrawl();
                        await UpdateCounts();
                        break;
                    }

                    // No more items to process, we're complete
                    complete = true;
                    paused = true;
                    break;
                }

                // TryAdd fails for a URL that another task claimed between the batch query and
                // this point, so no URL is processed twice at the same time.
                foreach (var queuer in batch)
                {
                    if (activeUrls.TryAdd(queuer.Url.AbsoluteUri, 0))
                    {
                        // The task is started but not awaited here; it runs concurrently and is
                        // tracked in activeTasks.
                        var task = ProcessQueuedItem(queuer, queuers);
                        activeTasks.Add(task);
                    }
                }

                // Clean up completed tasks safely
                for (int i = activeTasks.Count - 1; i >= 0; i--)
                {
                    if (activeTasks[i].IsCompleted)
                    {
                        if (activeTasks[i].IsFaulted)
                        {
                            if (activeTasks[i].Exception?.InnerException != null)
                            {
                                progressLogInterface.Report(new CrawlLogEventArgs($"Task failed: {activeTasks[i].Exception?.InnerException?.Message ?? "Unknown error"}"));
                            }
                        }
                        activeTasks.RemoveAt(i);
                    }
                }

                // If we've reached max concurrent tasks, wait for one to complete
                if (activeTasks.Count >= Project.SettingsObject.GetTotalThreadCount())
                {
                    await Task.WhenAny(activeTasks);
                }
            }

            // Wait for remaining tasks
            if (activeTasks.Count > 0)
            {
                // Awaiting WhenAll rethrows if any task failed or was cancelled, so a cancellation
                // still surfaces here after the loop ends.
                await Task.WhenAll(activeTasks);
            }

            // Throws so that a cancelled run does not go on to the linked-service load and the
            // completion steps in StartOrResumeMain.
            CancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// The total slot is awaited outside the inner try, so a wait cancelled before the slot is
        /// taken never releases a slot. Page items also take a document slot, released in its own
        /// finally block. After indexing, or after any failure other than cancellation, the queued
        /// item is deleted, so a failing URL is not retried. A cancellation rethrows without
        /// deleting, which leaves the item queued for a resume.
        /// </summary>
        private async Task ProcessQueuedItem(Queuer queuer, Queuers queuers)
        {
            try
            {
                await totalThreadsSemaphore.WaitAsync(CancellationToken);

                try
                {
                    if (queuer.Type is QueuerTypes.Page or QueuerTypes.PageSeedDeep or QueuerTypes.PageSeedShallow)
                    {
                        await docThreadsSemaphore.WaitAsync(CancellationToken);
                        try
                        {
                            // A shallow seed is fetched for itself; its links are not followed.
                            await IndexPage(queuer.Url, queuer.Type != QueuerTypes.PageSeedShallow);
                        }
                        finally
                        {
                            docThreadsSemaphore.Release();
                        }
                    }
                    else if (queuer.Type == QueuerTypes.Sitemap)
                    {
                        // Sitemaps use only the total slot, not the document slot.
                        await IndexSitemap(queuer.Url);
                    }
                    else
                    {
                        await IndexAsset(queuer.Url);
                    }

                    // Update queue, even if index didn't signal for queueing
                    await queuers.Delete(queuer);
                }
                finally
                {
                    totalThreadsSemaphore.Release();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Log the failure
                var errorMessage = $"Error processing {queuer.Url}: {ex.Message}";
                progressLogInterface.Report(new CrawlLogEventArgs(errorMessage));
                await queuers.Delete(queuer);
            }
            finally
            {
                activeUrls.TryRemove(queuer.Url.AbsoluteUri, out _);
            }
        }

        /// <summary>
        /// Returns true unless the path ends with one of the listed static file extensions. The
        /// path is lowercased first, so ".PNG" also matches, and the query string is not part of
        /// AbsolutePath.
        /// </summary>
        private bool IsDocumentProcessing(Uri url)
        {
            var lower = url.AbsolutePath.ToLower();
            return !lower.EndsWith(".jpg")
                && !lower.EndsWith(".jpeg")
                && !lower.EndsWith(".png")
                && !lower.EndsWith(".gif")
                && !lower.EndsWith(".css")
                && !lower.EndsWith(".js")
                && !lower.EndsWith(".ico")
                && !lower.EndsWith(".svg")
                && !lower.EndsWith(".woff")
                && !lower.EndsWith(".woff2")
                && !lower.EndsWith(".ttf")
                && !lower.EndsWith(".eot");
        }

        /// <summary>
        /// Takes the first Content-Type value up to any ';' and maps it by prefix, keeping the
        /// fallback when the header is missing or matches nothing. The JavaScript, PDF and Word
        /// checks come before the general "application/" case, which would otherwise catch them.
        /// For example, "application/json; charset=utf-8" becomes Blob when the fallback is
        /// Unknown, and keeps the fallback otherwise. HTML keeps a Frame fallback. The prefixes are
        /// compared case-sensitively.
        /// </summary>
        private ResourceType GetResourceType(Uri url, HttpContentHeaders cheaders, ResourceType fallbackType)
        {
            var newType = fallbackType;
            if (cheaders.TryGetValues("Content-Type", out IEnumerable<string> cvalues))
            {
                var contentType = cvalues.First().Split(";")[0];
                if (contentType.StartsWith("text/html") && fallbackType != ResourceType.Frame)
                {
                    newType = ResourceType.Page;
                }
                else if (contentType.StartsWith("image/"))
                {
                    newType = ResourceType.Image;
                }
                else if (contentType.StartsWith("audio/"))
                {
                    newType = ResourceType.Audio;
                }
                else if (contentType.StartsWith("video/"))
                {
                    newType = ResourceType.Video;
                }
                else if (contentType.StartsWith("application/javascript") || contentType.StartsWith("text/javascript"))
                {
                    newType = ResourceType.Script;
                }
                else if (contentType.StartsWith("application/rss") || contentType.StartsWith("application/atom"))
                {
                    newType = ResourceType.Feed;
                }
                else if (contentType.StartsWith("application/pdf") || contentType.StartsWith("application/x-pdf"))
                {
                    newType = ResourceType.Pdf;
                }
                else if (contentType.StartsWith("application/vnd.openxmlformats-officedocument.wordprocessingml.document"))
                {
                    newType = ResourceType.Doc;
                }
                else if (contentType.StartsWith("application/"))
                {
                    newType = fallbackType == ResourceType.Unknown ? ResourceType.Blob : fallbackType;
                }
                else if (contentType.StartsWith("text/css"))
                {
                    newType = ResourceType.CSS;
                }
            }
            return newType;
        }

        private bool IsTooManyRequests(int status)
        {
            // A 429 is logged with a hint to add a crawl delay or exclude paths; the caller
            // decides whether to cancel the crawl.
            if (status == 429)
            {
                progressLogInterface.Report(new CrawlLogEventArgs("🚫 429 Too Many Requests"));
                progressLogInterface.Report(new CrawlLogEventArgs("  ☇ consider a crawl delay or path exclusion"));
                return true;
            }
            return false;
        }

        private async Task<bool> IsNetworkFailure(int status, string headers)
        {
            // Only a 503 whose header text carries one of these exception markers is treated as a
            // possible network loss, and then only if an immediate connectivity refresh reports no
            // internet. A 503 returned by a server, or a marker seen while still online, returns
            // false and is stored like any other response.
            if (status == 503)
            {
                if (headers.Contains("HttpRequestException") ||
                    headers.Contains("Exception: No such host is known") ||
                    headers.Contains("TaskCanceledException"))
                {
                    var networkAvailable = await StartOrResumeHasNetwork(true);
                    if (!networkAvailable)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Polls connectivity with a fresh check after each 100 ms pause and returns true as soon
        /// as the network is back. It logs a waiting line about once a minute and gives up with
        /// false once 5 minutes have passed, after which callers cancel the whole crawl.
        /// </summary>
        private async Task<bool> WaitForNetworkPostFailure()
        {
            progressLogInterface.Report(new CrawlLogEventArgs("🤖 network failure, waiting"));
            int cycleMillis = 100;
            Stopwatch swTotal = Stopwatch.StartNew();
            Stopwatch swCycle = Stopwatch.StartNew();
            while (true)
            {
                // Wait between cycles and check
                await Task.Delay(cycleMillis);
                var networkAvailable = await StartOrResumeHasNetwork(true);
                if (networkAvailable)
                {
                    return true;
                }

                // Failure time reaches threshold, stop
                if (swTotal.Elapsed.TotalMinutes >= 5)
                {
                    progressLogInterface.Report(new CrawlLogEventArgs("🤖 offline for 5 min, pausing crawl"));
                    return false;
                }

                // Report wait status every minute
                if (swCycle.Elapsed.TotalSeconds >= 60)
                {
                    progressLogInterface.Report(new CrawlLogEventArgs("🤖 waiting for network", (long) swCycle.Elapsed.TotalMilliseconds));
                    swCycle.Restart();
                }
            }
        }

        private async Task IndexFailureState(string headerSignal, ResourceCollection collection, ResourceType type, Uri url, bool external, uint timeMillis)
        {
            // The timeout setting is in seconds and is floored to whole milliseconds. For example,
            // 7.5 becomes 7500, so a failed request that took 7600 ms is stored as a timeout
            // whatever its header says.
            var networkTimeout = (uint)Math.Floor(Project.SettingsObject.NetworkTimeout * 1000);
            if (timeMillis >= networkTimeout)
            {
                await CreateDummyResource("[timeout request failure]", url.AbsoluteUri, url, collection, type, 524, external, false, false, string.Empty, 0, timeMillis);
            }
            else if (headerSignal.ToLower().Contains("certificate"))
            {
                await CreateDummyResource("[ssl certificate failure]", url.AbsoluteUri, url, collection, type, 526, external, false, false, string.Empty, 0, timeMillis);
            }
            else if (headerSignal.ToLower().Contains("address could not be resolved"))
            {
                await CreateDummyResource("[origin unreachable failure]", url.AbsoluteUri, url, collection, type, 523, external, false, false, string.Empty, 0, timeMillis);
            }
            else if (headerSignal.ToLower().Contains("cleartext"))
            {
                await CreateDummyResource("[cleartext http request prohibited]", url.AbsoluteUri, url, collection, type, 523, external, false, false, string.Empty, 0, timeMillis);
            }
            else
            {
                await CreateDummyResource("[indeterminate request failure]", url.AbsoluteUri, url, collection, type, 520, external, false, false, string.Empty, 0, timeMillis);
            }
        }

        /// <summary>
        /// Stores a placeholder record through the same create-or-update call as real resources,
        /// with the default IP, no body, zero transferred bytes and empty lists for links, media
        /// and redirects.
        /// </summary>
        private async Task CreateDummyResource(string name, string href, Uri url, ResourceCollection collection, ResourceType contentType, int statusCode, bool external, bool redirect, bool norobots, string headers, uint size, uint time)
        {
            await GetResources().CreateOrIgnoreOrUpdate(
                Project.Id,
                Project.Crawl,
                name,
                href,
                url,
                collection,
                contentType,
                statusCode,
                external,
                redirect,
                norobots,
                Client.GetDefaultIp(),
                headers,
                string.Empty,
                size,
                0,
                time,
                new List<string>(),
                new List<string>(),
                new List<string>()
            );
        }

        /// Index routines

        private async Task IndexAsset(Uri url, ResourceType fallbackType = ResourceType.Unknown)
        {
            CancellationToken.ThrowIfCancellationRequested();

            UpdateThreadLimits();

            string logMessage = $"💎 {url.ToString()}";
            // The -1 duration marks this as a pending line, which the timed line with the same
            // text later completes.
            progressLogInterface.Report(new CrawlLogEventArgs(logMessage, -1));

            var isCrawlable = await Roboto.Instance
                .IsCrawlable(url);
            if (!isCrawlable)
            {
                // A robots refusal is stored with a negative status, which cannot be mistaken for
                // any status a server returns, and with the norobots flag set.
                var isExternal = Project.UriIsExternal(url);
                await CreateDummyResource(
                    "[forbidden by robots.txt]",
                    url.AbsoluteUri,
                    url,
                    ResourceCollection.Asset,
                    ResourceType.Unknown,
                    -403,
                    isExternal,
                    false,
                    true,
                    string.Empty,
                    0,
                    0
                );
                progressLogInterface.Report(new CrawlLogEventArgs(logMessage, 0));
                progressLogInterface.Report(new CrawlLogEventArgs($" 🚫 forbidden by robots.txt"));
                return;
            }

            var childClient = GetClient();

            var sw = new Stopwatch();
            sw.Start();
            string? assetTitle = null;
            // Types whose body is not downloaded merely to learn the size, unless the project's
            // setting allows it.
            var skipDownloadTypes = new List<ResourceType>() { ResourceType.Video, ResourceType.Audio, ResourceType.Blob };
            // This is decided by the fallback type the caller passed, not by the server's
            // Content-Type, so an asset queued with an Unknown fallback always starts with HEAD.
            var contentWithBody = fallbackType == ResourceType.CSS || fallbackType == ResourceType.Script || fallbackType == ResourceType.Pdf || fallbackType == ResourceType.Doc;
            var response = contentWithBody
                ? await childClient.GetResult(url.AbsoluteUri, null, CancellationToken)
                : await childClient.GetHead(url.AbsoluteUri, null, CancellationToken);
            using (response)
            {
                // The URI is taken from the response's request message so it can be compared with
                // the requested URL to detect a redirect; without a request message the original
                // URL is used and no redirect is recorded.
                var finalIp = Client.GetDefaultIp();
                Uri? finalUri;
                if (response.RequestMessage is not null)
                {
                    finalUri = response.RequestMessage.RequestUri;
                    finalIp = await Client.GetHostIp(finalUri.Authority);
                }
                else
                {
                    finalUri = url;
                }
                CancellationToken.ThrowIfCancellationRequested();

                sw.Stop();
                progressLogInterface.Report(new CrawlLogEventArgs(logMessage, sw.ElapsedMilliseconds));

                var time = (uint)sw.ElapsedMilliseconds;
                var headers = childClient.GetContentHeaders(response);
                var statusCode = (int)response.StatusCode;
                var external = Project.UriIsExternal(url);
                var redirect = url.AbsoluteUri != finalUri.AbsoluteUri;

                var isNetFail = await IsNetworkFailure(statusCode, headers);
                if (isNetFail)
                {
                    // After the network returns, the asset is retried by a recursive call with the
                    // same fallback. After 5 minutes offline the crawl token is cancelled and this
                    // throws, which stops the whole crawl.
                    var netOk = await WaitForNetworkPostFailure();
                    if (netOk)
                    {
                        await IndexAsset(url, fallbackType);
                        return;
                    }
                    else
                    {
                        CancellationSource.Cancel();
                        CancellationToken.ThrowIfCancellationRequested();
                        return;
                    }
                }

                if (IsTooManyRequests(statusCode))
                {
                    // A 429 from the project's own site cancels the crawl. One from an external
                    // host only waits 100 ms and returns, storing nothing for this asset.
                    if (!external)
                    {
                        CancellationSource.Cancel();
                        CancellationToken.ThrowIfCancellationRequested();
                        return;
                    }
                    await Task.Delay(100);
                    return;
                }

                // A response with no content or request message is a client-side failure, not a
                // server reply. The X-WelbeTor header, when present, says why.
                if (response.Content == null ||
                    response.RequestMessage == null)
                {
                    var xSig = string.Empty;
                    if (response.Headers.TryGetValues("X-WelbeTor", out IEnumerable<string>? values))
                    {
                        xSig = values.First();
                    }
                    await IndexFailureState(xSig, ResourceCollection.Asset, fallbackType, url, external, time);
                    progressLogInterface.Report(new CrawlLogEventArgs($" ☇ http request failure", sw.ElapsedMilliseconds));
                    await UpdateCounts();
                    return;
                }

                var contentType = GetResourceType(url, response.Content.Headers, fallbackType);

                if (contentType == ResourceType.Feed)
                {
                    // A feed is fetched again with GET to read its first title element. If that
                    // element's text is null, the title falls back to the file name below.
                    assetTitle = "[untitled]";
                    var feedResponse = await childClient.GetResult(url.AbsoluteUri, null, CancellationToken);
                    using (feedResponse)
                    {
                        if (feedResponse.Content != null && feedResponse.RequestMessage != null)
                        {
                            var xDoc = await childClient.GetContentXml(feedResponse);
                            var xTitle = xDoc.GetElementsByTagName("title");
                            if (xTitle.Count > 0)
                            {
                                assetTitle = xTitle[0]?.InnerText;
                            }
                        }
                    }
                }

                uint size = 0;
                // Only the part before any ';' is parsed. A value that is not a valid uint throws,
                // and ProcessQueuedItem then logs the item as an error and deletes it.
                if (response.Content.Headers.TryGetValues("Content-Length", out IEnumerable<string>? cvalues))
                {
                    string strSize = cvalues.First().Split(";")[0].Trim();
                    size = uint.Parse(strSize);
                }

                var crawlSettings = Project.SettingsObject;
                // A missing or zero length triggers a GET when the setting allows it or the type
                // is not in the skip list. The GET's time, headers and status replace those of the
                // first response, and the size is the downloaded stream's length.
                if (size == 0)
                {
                    // Attempt GET when asset is contententless, to grab file size from raw content
                    if (crawlSettings.DownloadAssetsWithoutContentLength || !skipDownloadTypes.Contains(contentType))
                    {
                        sw.Reset();
                        sw.Start();
                        var getResponse = await childClient.GetResult(url.AbsoluteUri, null, CancellationToken);
                        using (getResponse)
                        {
                            time = (uint)sw.ElapsedMilliseconds;
                            headers = childClient.GetContentHeaders(getResponse);
                            statusCode = (int)getResponse.StatusCode;
                            using (Stream result = await getResponse.Content.ReadAsStreamAsync())
                            {
                                size = (uint) result.Length;
                            }
                        }
                        sw.Stop();
                        progressLogInterface.Report(new CrawlLogEventArgs("  ☇ GET to aquire file size", sw.ElapsedMilliseconds));
                    }
                }

                CancellationToken.ThrowIfCancellationRequested();

                sw.Restart();

                using var resources = GetResources();

                // The title comes from the last path segment, URL-decoded, so
                // "/files/my%20file.pdf" gives "my file.pdf". The root path keeps "/" as its
                // title. Other paths ending in '/' use their directory part with backslashes
                // trimmed and turned into slashes, wrapped as "./…/".
                var chunkedFilename = Path.GetFileName(url.AbsolutePath);
                if (chunkedFilename == null || chunkedFilename == string.Empty)
                {
                    if(url.LocalPath.Length == 1) {
                        chunkedFilename = $"{url.LocalPath}";
                    }
                    else
                    {
                        chunkedFilename = "./" + Path.GetDirectoryName(url.LocalPath).Trim(' ', '\\')
                            .Replace("\\", "/") + "/";
                    }
                }
                string title = assetTitle ?? System.Web.HttpUtility.UrlDecode(chunkedFilename);

                string body = string.Empty;
                // A body is stored only for the GET types: PDF and Word content is converted to
                // text from the raw bytes, and CSS and script are stored as read.
                if (contentWithBody)
                {
                    if (fallbackType == ResourceType.Pdf || fallbackType == ResourceType.Doc)
                    {
                        var bytes = await response.Content.ReadAsByteArrayAsync();
                        body = fallbackType == ResourceType.Pdf ? Extractors.PdfToText(bytes) : Extractors.DocToText(bytes);
                    }
                    else
                    {
                        body = await response.Content.ReadAsStringAsync();
                    }
                }

                // The transferred size is computed from the first response, even when a later GET
                // supplied the size and status.
                await resources.CreateOrIgnoreOrUpdate(
                    Project.Id,
                    Project.Crawl,
                    title,
                    url.AbsoluteUri,
                    url,
                    ResourceCollection.Asset,
                    contentType,
                    statusCode,
                    external,
                    redirect,
                    false,
                    finalIp,
                    headers,
                    body,
                    size,
                    HttpUtils.GetTransferred(response, contentWithBody),
                    time,
                    new List<string>(),
                    new List<string>(),
                    new List<string>()
                );
                await UpdateCounts();

                sw.Stop();
            }
        }

        /// <summary>
        /// Stores a sitemap as an asset with its XML, then queues what it lists: the pages of a url
        /// set not yet stored, or the sitemaps of an index.
        /// </summary>
        private async Task IndexSitemap(Uri url)
        {
            // Unlike the page and asset routines, this one does no robots check and no
            // network-loss or 429 handling; a failed request is stored with whatever status it
            // returned.
            CancellationToken.ThrowIfCancellationRequested();

            string logMessage = $"🗺 {url}";
            progressLogInterface.Report(new CrawlLogEventArgs(logMessage, -1));
            var sw = Stopwatch.StartNew();
            var childClient = GetClient();
            using var response = await childClient.GetResult(url.AbsoluteUri, null, CancellationToken);
            var bytes = await response.Content.ReadAsByteArrayAsync(CancellationToken);
            var time = (uint)sw.ElapsedMilliseconds;
            progressLogInterface.Report(new CrawlLogEventArgs(logMessage, time));
            // The raw bytes are turned into the XML text that is stored as the body and parsed
            // below; the stored size is the byte count.
            var body = SitemapParser.ReadBody(bytes);

            var resources = GetResources();
            await resources.CreateOrIgnoreOrUpdate(
                Project.Id,
                Project.Crawl,
                Path.GetFileName(url.AbsolutePath),
                url.AbsoluteUri,
                response.RequestMessage?.RequestUri ?? url,
                ResourceCollection.Asset,
                ResourceType.Sitemap,
                (int)response.StatusCode,
                Project.UriIsExternal(url),
                false,
                false,
                Client.GetDefaultIp(),
                childClient.GetContentHeaders(response),
                body,
                (uint)bytes.Length,
                HttpUtils.GetTransferred(response, true),
                time,
                new List<string>(),
                new List<string>(),
                new List<string>()
            );

            // Only a successful response is parsed. Each location is trimmed and kept only if it
            // is an absolute http or https URI.
            if (response.IsSuccessStatusCode)
            {
                var sitemap = SitemapParser.Parse(body);
                var locs = sitemap.Locs
                    .Select(loc => Uri.TryCreate(loc.Trim(), UriKind.Absolute, out Uri? locUri) && HttpUtils.UriIsHttp(locUri) ? locUri : null)
                    .OfType<Uri>()
                    .ToList();
                // For a URL set, locations already stored for the project are skipped. An index
                // queues all of its child sitemaps, since stored stays empty. For example, 10
                // usable page locations with 3 already stored queue 7, and the log says "7
                // queued".
                var stored = sitemap.Kind == SitemapKind.UrlSet && locs.Count > 0
                    ? await resources.ResourcesExistsPublically(Project.Id, locs.Select(loc => loc.AbsoluteUri).ToList())
                    : new List<string>();
                using var batcher = new QueuersBatchInserter();
                foreach (var loc in locs.Where(loc => !stored.Contains(loc.AbsoluteUri)))
                {
                    batcher.AddQueuer(Project.Id, Project.Crawl, loc, sitemap.Kind == SitemapKind.Index ? QueuerTypes.Sitemap : QueuerTypes.Page, Project.UriIsExternal(loc));
                }
                await batcher.BatchInsert();
                progressLogInterface.Report(new CrawlLogEventArgs($" ☇ processed sitemap, {locs.Count - stored.Count} queued", sw.ElapsedMilliseconds));
            }

            await UpdateCounts();
        }

        /// <summary>
        /// Checks robots.txt and the project's rules, fetches the page rendered or plain, handles
        /// network loss, 429 and request failures, and hands any non-HTML content to IndexAsset. It
        /// then parses the HTML for a title, base URL and robots meta. For internal pages it queues
        /// new links and indexes new assets, then stores the page with its links and media, and
        /// finally waits for the crawl delay.
        /// </summary>
        private async Task IndexPage(Uri uri, bool followLinks = true)
        {
            CancellationToken.ThrowIfCancellationRequested();

            // Picks up any thread setting change before the fetch; see UpdateThreadLimits.
            UpdateThreadLimits();

            string logMessage = $"📄 {uri.ToString()}";
            progressLogInterface.Report(new CrawlLogEventArgs(logMessage, -1));

            // Skipped request configuration exemptions
            var crawlSettings = Project.SettingsObject;
            var isCrawlable = await Roboto.Instance
                .IsCrawlable(uri);
            var isAllowedInConfig = crawlSettings.IsCrawlable(uri);
            // Both robots.txt and the project's own rules must allow the URL. A refusal by either
            // one is stored with the same robots label and a negative status.
            if (!isCrawlable || !isAllowedInConfig)
            {
                var isExternal = Project.UriIsExternal(uri);
                await CreateDummyResource(
                    "[forbidden by robots.txt]",
                    uri.AbsoluteUri,
                    uri,
                    ResourceCollection.Page,
                    ResourceType.Unknown,
                    -403,
                    isExternal,
                    false,
                    true,
                    string.Empty,
                    0,
                    0
                );
                progressLogInterface.Report(new CrawlLogEventArgs($"📄 {uri.ToString()}", 0));
                progressLogInterface.Report(new CrawlLogEventArgs($"  🚫 forbidden by robots.txt"));
                return;
            }

            var isPkg = uri.AbsolutePath.EndsWith(".pkg") || uri.AbsolutePath.EndsWith(".dmg");
            // Installer downloads are skipped only when running on iOS. The norobots argument
            // receives isCrawlable, which is always true at this point.
            if (OperatingSystem.IsIOS() & isPkg)
            {
                var externalApp = Project.UriIsExternal(uri);
                await CreateDummyResource(
                    "[skipped app installer download]",
                    uri.AbsoluteUri,
                    uri,
                    ResourceCollection.Page,
                    ResourceType.Blob,
                    -403,
                    externalApp,
                    false,
                    isCrawlable,
                    string.Empty,
                    0,
                    0
                );
                progressLogInterface.Report(new CrawlLogEventArgs($"📄 {uri.ToString()}", 0));
                progressLogInterface.Report(new CrawlLogEventArgs($"  🚫 skipped app installer download"));
                return;
            }

            var sw = new Stopwatch();
            var childClient = GetClient();

            sw.Start();
            var isInternalToProject = !Project.UriIsExternal(uri);
            // JavaScript rendering applies only to URLs under the project's URLs, and only while a
            // renderer is handed on; otherwise, as the crawl's warning says, pages come over HTTP.
            // External pages always use the plain server response.
            var response = (crawlSettings.JavascriptEnabled & isInternalToProject & RGD.RenderGetDelegate != null)
                ? await UniformResponse.GetJsEnabledResponse(uri, Project)
                : await UniformResponse.GetServerResponse(uri, childClient);
            // Here "external" is decided by where the response ended rather than the requested URL
            // used elsewhere, so a page that redirects out of the project is external and its links
            // and media are not extracted.
            var external = Project.UriIsExternal(response.TerminusUri);

            CancellationToken.ThrowIfCancellationRequested();

            progressLogInterface.Report(new CrawlLogEventArgs(logMessage, sw.ElapsedMilliseconds));

            sw.Restart();
            // After the network returns, the page is retried by a recursive call; after 5 minutes
            // offline the crawl token is cancelled and this throws.
            var isNetFail = await IsNetworkFailure(response.StatusCode, response.HeadersCombined);
            if (isNetFail)
            {
                var netOk = await WaitForNetworkPostFailure();
                if (netOk)
                {
                    await IndexPage(uri);
                    return;
                }
                else
                {
                    CancellationSource.Cancel();
                    CancellationToken.ThrowIfCancellationRequested();
                    return;
                }
            }

            // Only a 429 from a URL inside the project cancels the crawl; an external 429
            // continues to the failure check and normal handling.
            if (isInternalToProject)
            {
                if (IsTooManyRequests(response.StatusCode))
                {
                    CancellationSource.Cancel();
                    CancellationToken.ThrowIfCancellationRequested();
                    return;
                }
            }

            // The custom status header, when present, selects the failure kind that
            // IndexFailureState stores; without it the request time or a generic failure decides.
            if (response.IsHttpFailure)
            {
                var customStatusSignal = response.GetHeader("X-WelbeTor") ?? string.Empty;
                await IndexFailureState(customStatusSignal, ResourceCollection.Page, ResourceType.Unknown, uri, external, response.TimeMillis);
                progressLogInterface.Report(new CrawlLogEventArgs($" ☇ http request failure", sw.ElapsedMilliseconds));
                await UpdateCounts();
                return;
            }

            ResourceCollection contentCollection = ResourceCollection.Page;
            ResourceType contentType = ResourceType.Unknown;
            // The media type before any ';' is matched exactly and case-sensitively, so
            // "text/html; charset=utf-8" maps to Page. A missing or unlisted type stays Unknown.
            string? statedType = response.GetHeader("Content-Type")?.Split(";")[0];
            if (statedType != null)
            {
                contentType = statedType switch
                {
                    "text/html" => ResourceType.Page,
                    "text/plain" => ResourceType.Text,
                    "application/pdf" => ResourceType.Pdf,
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ResourceType.Doc,
                    "application/vnd.ms-word.document.macroEnabled.12" => ResourceType.Doc,
                    "application/msword" => ResourceType.Doc,
                    _ => ResourceType.Unknown
                };
            }

            // Any content that is not HTML, including an Unknown type, is handed to IndexAsset
            // with its mapped type as the fallback and fetched again there; a PDF, for example, is
            // then downloaded with GET and converted to text. A response with no content falls
            // through to the HTML parsing below.
            if (contentType != ResourceType.Page && response.Content != null)
            {
                CancellationToken.ThrowIfCancellationRequested();

                progressLogInterface.Report(new CrawlLogEventArgs($" ☇ not a page, attempting to store as asset", 0));

                await IndexAsset(uri, contentType);

                return;
            }

            // Create html document from raw response
            HtmlDocument document = response.GetHtmlDocument();
            // The body is captured before the normalization passes, so the stored HTML is the raw
            // markup, while the title and link extraction see the normalized tree.
            var body = document.DocumentNode.HasChildNodes
                ? document.DocumentNode.OuterHtml
                : string.Empty;

            // Attempt to set a title for this page, default "[untitled]"
            var title = "[untitled]";
            NormalizeDocumentTags(document);
            NormalizeDocumentEntities(document);
            var titleNodes = document.DocumentNode.SelectNodes("//head/title");
            if (titleNodes != null && titleNodes.Count > 0)
            {
                // The first title is trimmed and entities are decoded, so "  Home &amp; Garden "
                // becomes "Home & Garden". An empty or whitespace-only title keeps "[untitled]".
                title = string.IsNullOrEmpty(titleNodes[0].InnerText.Trim()) ? title : HtmlEntity.DeEntitize(titleNodes[0].InnerText.Trim());
            }

            // Acccount for base URL to aide relative links
            var baseNodes = document.DocumentNode.SelectNodes("//head/base");
            var relativeLinkBasePrepend = string.Empty;
            if (baseNodes != null && baseNodes.Count > 0)
            {
                // Only the first base element is used, and its href is plain text to prepend to
                // relative links below.
                relativeLinkBasePrepend = baseNodes[0].GetAttributeValue("href", string.Empty);
            }

            var queuers = GetQueuers();
            var resources = GetResources();
            var pageHrefs = new List<string>();
            var pageHrefsMalformed = new List<string>();
            var pageHrefsNoFollow = new List<string>();

            // A page whose response ended outside the project gets no robots meta check and no
            // link or media extraction; it is still stored below, with empty lists.
            if (!external)
            {
                var robotsContentNodes = document.DocumentNode.SelectNodes("//meta[@name='robots']");
                if (robotsContentNodes != null && robotsContentNodes.Count > 0)
                {
                    // Only the first robots meta tag is read, and "noindex" is matched anywhere in
                    // its content, ignoring case. The page is then stored as a placeholder under
                    // the requested URL with the final URI, and the method returns without storing
                    // the page body.
                    if (robotsContentNodes[0].GetAttributeValue("content", string.Empty).ToLower().Contains("noindex"))
                    {
                        await CreateDummyResource(
                            "[forbidden by meta=noindex]",
                            uri.AbsoluteUri,
                            response.TerminusUri,
                            ResourceCollection.Page,
                            ResourceType.Page,
                            -403,
                            external,
                            false,
                            true,
                            string.Empty,
                            0,
                            0
                        );
                        return;
                    }
                }

                // Links come from anchors, RSS link tags and og:url meta tags. The value is read
                // from href, except for meta, which uses content.
                var linkNodes = document.DocumentNode.SelectNodes("//a | //link[@type='application/rss+xml'] | //meta[@property='og:url']");
                var linkHits = new List<string>();

                var linksQueued = 0;
                var linksMalformed = 0;
                if (linkNodes != null)
                {
                    var batcher = new QueuersBatchInserter();
                    IDictionary<string, Uri> hrefExistsArgs = new Dictionary<string, Uri>();

                    foreach (var link in linkNodes)
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        var attributes = link.Attributes;
                        var lname = link.Name.ToLower();
                        string attribHref = lname switch
                        {
                            "link" => attributes["href"] != null ? attributes["href"].Value : string.Empty,
                            "meta" => attributes["content"] != null ? attributes["content"].Value : string.Empty,
                            _ => attributes["href"] != null ? attributes["href"].Value : string.Empty
                        };
                        var hrefDeEntitized = HtmlEntity.DeEntitize(attribHref);
                        // A link is skipped as a self-link only when its decoded text equals the
                        // page's absolute URI exactly; relative forms of the same URL are not
                        // caught here.
                        if (hrefDeEntitized == uri.AbsoluteUri)
                        {
                            continue;
                        }

                        string href = hrefDeEntitized;
                        string rel = HtmlEntity.DeEntitize(attributes["rel"] != null ? attributes["rel"].Value : string.Empty);
                        if (href != string.Empty)
                        {
                            if (href.TrimStart(new char[] { '.', '/', '#' }).Length == href.Length && !Uri.TryCreate(href, UriKind.Absolute, out Uri? shortUri))
                            {
                                href = relativeLinkBasePrepend + href;
                            }

                            Uri? uriHref = childClient.CleanUri(href, response.TerminusUri);

                            var hrefHost = uriHref?.Host;
                            if (hrefHost != null)
                            {
                                // Loopback hosts are skipped only when they differ from the
                                // project's host, so a project whose own host is localhost can
                                // still be crawled.
                                if (hrefHost != Project.Url.Host)
                                {
                                    bool isLocalhost = (hrefHost.ToLower() == "localhost");
                                    if ((IPAddress.TryParse(hrefHost, out IPAddress? hostIp) && hostIp != null && IPAddress.IsLoopback(hostIp)) || isLocalhost)
                                    {
                                        // Ignore loopback on an external domain
                                        progressLogInterface.Report(new CrawlLogEventArgs($" ☇ ignoring loopback href {href}", 0));
                                        continue;
                                    }
                                }
                            }

                            if (uriHref == null || !(uriHref.Scheme == "http" || uriHref.Scheme == "https"))
                            {
                                // Check common protocols
                                var lowerHref = href.ToLower();
                                if (!lowerHref.StartsWith("data:") &&
                                     !lowerHref.StartsWith("mailto:") &&
                                     !lowerHref.StartsWith("tel:") &&
                                     !lowerHref.StartsWith("fax:") &&
                                     !lowerHref.StartsWith("javascript:") &&
                                     !lowerHref.StartsWith("ftp:") &&
                                     !lowerHref.StartsWith("vscode:") &&
                                     !lowerHref.StartsWith("about:") &&
                                     !lowerHref.StartsWith("ipfs:") &&
                                     !ignoredProtocolRegex.IsMatch(href)
                                   )
                                {
                                    Uri.TryCreate($"error://malformed/?{Uri.EscapeDataString(href)}", UriKind.Absolute, out Uri? uriHrefErr);
                                    if (uriHrefErr != null)
                                    {
                                        {
                                            // For invalid urls that can still be stored with a malformed protocol
                                            pageHrefs.Add(href);
                                            await CreateDummyResource(
                                                "[invalid url]",
                                                href,
                                                uriHrefErr,
                                                ResourceCollection.Page,
                                                ResourceType.Unknown,
                                                400,
                                                true,
                                                false,
                                                false,
                                                string.Empty,
                                                0,
                                                response.TimeMillis
                                            );
                                            await UpdateCounts();
                                            linksMalformed += 1;
                                        }
                                    }
                                }
                                // Otherwise href is ignored
                                continue;
                            }
                            // Otherwise href is a valid URI

                            // Normal valid link
                            if (!linkHits.Contains(uriHref.AbsoluteUri))
                            {
                                // Ignoring purely duplicate link contents, including query params

                                // Handle rel=nofollow
                                if (rel.ToLower().Contains("nofollow") && !Project.SettingsObject.FollowRelNoFollow)
                                {
                                    var isExternal = Project.UriIsExternal(uriHref);
                                    await CreateDummyResource(
                                        "[forbidden by rel=nofollow]",
                                        uriHref.AbsoluteUri,
                                        uriHref,
                                        ResourceCollection.Page,
                                        ResourceType.Unknown,
                                        -403,
                                        isExternal,
                                        false,
                                        true,
                                        string.Empty,
                                        0,
                                        0
                                    );
                                    pageHrefsNoFollow.Add(uriHref.AbsoluteUri);
                                    continue;
                                }

                                pageHrefs.Add(uriHref.AbsoluteUri);
                                linkHits.Add(uriHref.AbsoluteUri);

                                // The linkHits check above means the same key never reaches Add
                                // twice, so this never throws on a duplicate.
                                hrefExistsArgs.Add(uriHref.AbsoluteUri, uriHref);
                            }
                        }
                    }

                    // Get which URIs exist publically
                    var hrefsExistsPublic = await resources.ResourcesExistsPublically(Project.Id, pageHrefs);

                    // Filter which of the pageHrefs do not exist
                    var pageHrefsContinuing = pageHrefs.Except(hrefsExistsPublic).ToList();

                    // Queue those that don't exist
                    foreach (var hrefNew in pageHrefsContinuing)
                    {
                        // A shallow seed passes followLinks false, so its links are recorded on
                        // the page but nothing is queued. Raw malformed hrefs have no entry in
                        // hrefExistsArgs, so they are never queued either.
                        if (followLinks && hrefExistsArgs.TryGetValue(hrefNew, out Uri? hrefUri))
                        {
                            var isExternal = Project.UriIsExternal(hrefUri);
                            // External pages are requested only when the project's setting says
                            // so; with NoRobots they are stored as not requested.
                            if (isExternal && crawlSettings.ExternalPageHandling != ProjectExternalPageHandling.Get)
                            {
                                if (crawlSettings.ExternalPageHandling == ProjectExternalPageHandling.NoRobots)
                                {
                                    await CreateDummyResource("[external, not requested]", hrefUri.AbsoluteUri, hrefUri, ResourceCollection.Page, ResourceType.Unknown, -403, true, false, true, string.Empty, 0, 0);
                                }
                                continue;
                            }
                            batcher.AddQueuer(
                                Project.Id,
                                Project.Crawl,
                                hrefUri,
                                QueuerTypes.Page,
                                isExternal
                            );
                            linksQueued += 1;
                        }
                    }
                    // All new links found on the page are inserted in one batch after the loop.
                    await batcher.BatchInsert();
                    batcher.Dispose();
                }
                sw.Stop();

                if (!external)
                {
                    progressLogInterface.Report(new CrawlLogEventArgs($" ☇ processed links, {linksQueued} queued, {linksMalformed} malformed", sw.ElapsedMilliseconds));
                }
                sw.Restart();
            }

            var mediaHrefs = new List<string>();
            var mediaHrefsMalformed = new List<string>();
            if (!external)
            {
                // All with src or href attributes: css, js, images, etc
                var linkHits = new List<string>();
                // Media comes from stylesheets, scripts, images, audio, video, iframes and
                // og:image meta tags. The attribute read is href for link, content for meta and
                // src for the rest.
                var mediaNodes = document.DocumentNode.SelectNodes("//link[@rel='stylesheet'] | //script | //img | //audio | //video | //iframe | //meta[@property='og:image']");
                if (mediaNodes != null && mediaNodes.Count > 0)
                {
                    foreach (var media in mediaNodes)
                    {
                        var attributes = media.Attributes;
                        var attribHrefName = media.Name.ToLower() switch
                        {
                            "link" => "href",
                            "meta" => "content",
                            _ => "src",
                        };
                        var attribHref = attributes[attribHrefName] != null
                            ? HtmlEntity.DeEntitize(attributes[attribHrefName].Value)
                            : string.Empty;
                        if (attribHref != string.Empty)
                        {
                            string href = attribHref;
                            if (href.TrimStart(new char[] { '.', '/', '#' }).Length == href.Length && !Uri.TryCreate(href, UriKind.Absolute, out Uri? shortUri))
                            {
                                href = relativeLinkBasePrepend + href;
                            }

                            Uri? uriHref = childClient.CleanUri(href, response.TerminusUri);
                            // linkHits is filled only when a new asset is handled, so a URL
                            // already stored for the project is listed again each time it repeats
                            // on the page.
                            if (uriHref != null && !linkHits.Contains(uriHref.AbsoluteUri))
                            {
                                // Not null and not a link we've already indexed and queued

                                // Skip embedded/inline content, e.g. "data:[<media-type>][;base64],<data>"
                                // Malformed protocols can sometimes be indexed
                                if (uriHref == null || !uriHref.Scheme.StartsWith("http"))
                                {
                                    // Only the pattern decides which non-http media hrefs are
                                    // ignored here; every other one is stored as a 400 asset
                                    // placeholder.
                                    if (!ignoredProtocolRegex.IsMatch(href))
                                    {
                                        Uri.TryCreate($"error://malformed/?{Uri.EscapeDataString(href)}", UriKind.Absolute, out Uri? uriHrefErr);
                                        if (uriHrefErr != null)
                                        {
                                            {
                                                mediaHrefsMalformed.Add(href);
                                                await CreateDummyResource(
                                                    "[invalid url]",
                                                    href,
                                                    uriHrefErr,
                                                    ResourceCollection.Asset,
                                                    ResourceType.Unknown,
                                                    400,
                                                    true,
                                                    false,
                                                    false,
                                                    string.Empty,
                                                    0,
                                                    response.TimeMillis
                                                );
                                                await UpdateCounts();
                                            }
                                        }
                                    }
                                    // Otherwise href is ignored
                                    continue;
                                }
                                // Otherwise href is a valid URI

                                // Analyze for exclusive internal links as it's faster
                                // External resources will be considered when index is run
                                mediaHrefs.Add(uriHref.AbsoluteUri);
                                // Assets are indexed inline and awaited, so they are fetched
                                // within this page's thread slots and before the page itself is
                                // stored. Media already stored for the project is listed on the
                                // page but not fetched again.
                                if (!external && !await resources.ResourceExists(Project.Id, uriHref.AbsoluteUri))
                                {
                                    // The stylesheet selector means a link here is always CSS. An
                                    // unmatched tag name falls to Video, and the two lines after
                                    // the switch repeat the script and image cases.
                                    ResourceType type = media.Name.ToLower() switch
                                    {
                                        "link" => ResourceType.CSS,
                                        "script" => ResourceType.Script,
                                        "meta" or "img" => ResourceType.Image,
                                        "iframe" => ResourceType.Frame,
                                        "audio" => ResourceType.Audio,
                                        "video" => ResourceType.Video,
                                        _ => ResourceType.Video
                                    };
                                    if (media.Name.ToLower() == "script") type = ResourceType.Script;
                                    if (media.Name.ToLower() == "img") type = ResourceType.Image;

                                    // Index newly found asset, as the project's asset setting says
                                    if (crawlSettings.AssetHandling is ProjectAssetHandling.Get or ProjectAssetHandling.GetPlus)
                                    {
                                        await IndexAsset(uriHref, type);
                                    }
                                    else if (crawlSettings.AssetHandling == ProjectAssetHandling.NoRobots)
                                    {
                                        await CreateDummyResource("[asset, not requested]", uriHref.AbsoluteUri, uriHref, ResourceCollection.Asset, type, -403, Project.UriIsExternal(uriHref), false, true, string.Empty, 0, 0);
                                    }

                                    // Adjust linkHits to prevent unnecssary index
                                    linkHits.Add(uriHref.AbsoluteUri);

                                    await UpdateCounts();
                                }
                            }
                        }
                    }
                }
            }

            CancellationToken.ThrowIfCancellationRequested();

            sw.Restart();

            // Track all child links
            List<string> hrefsAll = new List<string>(pageHrefs.Count + pageHrefsMalformed.Count + pageHrefsNoFollow.Count);
            hrefsAll.AddRange(pageHrefs);
            hrefsAll.AddRange(pageHrefsMalformed);
            hrefsAll.AddRange(pageHrefsNoFollow);
            List<string> mediaAll = new List<string>(mediaHrefs.Count + mediaHrefsMalformed.Count);
            mediaAll.AddRange(mediaHrefs);
            mediaAll.AddRange(mediaHrefsMalformed);

            // The page is stored under the requested URL with the final URI beside it. Size is
            // stored as 0, while the transferred size comes from the status, the headers and the
            // UTF-8 byte length of the content. The redirect chain is kept only when the response
            // was redirected.
            await resources.CreateOrIgnoreOrUpdate(
                Project.Id,
                Project.Crawl,
                title,
                uri.AbsoluteUri,
                response.TerminusUri,
                contentCollection,
                contentType,
                response.StatusCode,
                external,
                response.IsRedirect,
                false,
                response.TerminusIp,
                response.HeadersCombined,
                body,
                0,
                HttpUtils.GetTransferred(response.StatusCode, null, response.Headers, Encoding.UTF8.GetByteCount(response.Content ?? string.Empty)),
                response.TimeMillis,
                hrefsAll,
                mediaAll,
                response.IsRedirect ? response.Redirects : []
            );

            sw.Stop();

            await UpdateCounts();

            // The delay runs after the page is stored, while the item still holds its total and
            // document slots, and it is cancellable. With one document thread and a 2-second
            // delay, page fetches are spaced at least 2 seconds apart, plus fetch time.
            if (crawlSettings.CrawlDelay > 0)
            {
                sw.Restart();
                await Task.Delay(TimeSpan.FromSeconds(crawlSettings.CrawlDelay), CancellationToken);
                sw.Stop();
                progressLogInterface.Report(new CrawlLogEventArgs("  🕒 crawl delay", sw.ElapsedMilliseconds));
            }
        }
    }
}
