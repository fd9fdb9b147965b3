/*
 * Runs one project's web crawl: it fetches the project's start page, harvests links and media from
 * the HTML, stores every result through Resources, and then takes further URLs from the Queuers
 * queue until the queue is empty or the crawl is cancelled. StartCrawl and ResumeCrawl create a
 * fresh cancellation token, reset the state flags and run StartOrResumeMain on a worker task.
 * PauseCrawl cancels that token, and the next ThrowIfCancellationRequested check raises
 * OperationCanceledException, which sends control to the finalizing path. Progress flows through
 * three IProgress instances made in the constructor; their handlers update the shared log list,
 * the Counts property and the timer and log singletons. Project is assigned only by SetProject,
 * and the crawl methods dereference it, so SetProject has to run before a crawl starts.
 */
using HtmlAgilityPack;
using Welbetor.Events;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Web;

namespace Welbetor {
    /// <summary>
    /// One instance, exposed through Instance, holds the state of the crawl currently in progress;
    /// the state flags and the cancellation source are plain fields shared between the caller's
    /// thread and the worker task.
    /// </summary>
    internal class Crawler {
        /// <summary>
        /// Created when the type initializes, so the constructor's one-second timer starts ticking
        /// at that moment, before any project is set.
        /// </summary>
        private static readonly Crawler SingletonInstance = new();

        /// <summary>
        /// Progress&lt;T&gt; runs its handler on the SynchronizationContext that is current when it
        /// is constructed, or on the thread pool if there is none, so the three handlers run on the
        /// context current when the singleton is built.
        /// </summary>
        private readonly IProgress<CrawlUpdateEventArgs> progressUpdateInterface;

        /// <summary>
        /// Set true by AdvanceCrawl when the queue drains and by SetProject when nothing is queued;
        /// FinalizeCrawl reads it to choose between its "paused" and "complete" log lines.
        /// </summary>
        private bool complete = false;
        /// <summary>
        /// Starts true so that IsIndexing reports false until StartOrResumeResetState clears it.
        /// </summary>
        private bool paused = true;
        /// <summary>
        /// Starts true so that IsFinalized reports true before any crawl; it becomes false at each
        /// start or resume and true again when FinalizeCrawl finishes.
        /// </summary>
        private bool finalized = true;
        /// <summary>
        /// Its ElapsedTimeSpan is assigned from the stored crawl seconds in SetProject, so a
        /// resumed crawl keeps counting from the saved total rather than from zero.
        /// </summary>
        private StopWatchWithOffset watch = new(TimeSpan.FromSeconds(0));
        /// <summary>
        /// Every access goes through lock on this list, because the Progress handler and
        /// GetCrawlLogEntriesList can run on different threads; ReportLogOnUpdated caps it at
        /// 262,144 entries.
        /// </summary>
        private RangeObservableCollection<string> crawlLogEntries = [];
        /// <summary>
        /// Holding the timer in a field keeps a live reference to it, because a
        /// System.Threading.Timer with no remaining reference can be garbage collected and stop
        /// firing.
        /// </summary>
        private Timer? progressTimer;

        private IProgress<CrawlLogEventArgs> progressLogInterface;
        private IProgress<CrawlTimerEventArgs> progressTimerInterface;

        /// <summary>
        /// The three service fields are created lazily by GetQueuers, GetResources and GetClient;
        /// the client is also dropped and rebuilt when the project or its timeout changes, or after
        /// a failed page request.
        /// </summary>
        private Queuers? queuers;
        private Resources? resources;
        private Client? client;

        public Crawler() {
            progressTimerInterface = new Progress<CrawlTimerEventArgs>(ReportTimerOnUpdated);
            progressLogInterface = new Progress<CrawlLogEventArgs>(ReportLogOnUpdated);
            progressUpdateInterface = new Progress<CrawlUpdateEventArgs>(ReportUpdateOnUpdated);

            // The timer callback fires at once and then every second; TimerTick reports only while
            // the watch is running, so the ticks before any crawl starts produce no updates.
            watch.Reset();
            TimeSpan timerSpan = TimeSpan.FromSeconds(1);
            progressTimer = new Timer((e) => { TimerTick(); }, null, TimeSpan.Zero, timerSpan);
        }

        public static Crawler Instance => SingletonInstance;
        public Project? Project { get; private set; }
        public ProjectCounts? Counts { get; private set; }
        /// <summary>
        /// Replaced together with CancellationSource on every start or resume; every
        /// ThrowIfCancellationRequested in the crawl path reads this copy.
        /// </summary>
        private CancellationToken CancellationToken { get; set; }
        private CancellationTokenSource? CancellationSource { get; set; }

        /// <summary>
        /// Lower-cases every element and attribute name so that the later lowercase XPath queries
        /// and attribute lookups (for example "//head/title" or attributes["href"]) match markup
        /// written as "&lt;TITLE&gt;" or "HREF=". It then runs the same text-entity pass as
        /// NormalizeDocumentEntities.
        /// </summary>
        public static void NormalizeDocumentTags(HtmlDocument document) {
            // HtmlAgilityPack returns null, not an empty collection, when SelectNodes finds
            // nothing, hence the null checks here and in the later queries.
            HtmlNodeCollection? tagNodes = document.DocumentNode.SelectNodes("//*");
            if (tagNodes != null) {
                foreach (HtmlNode node in tagNodes) {
                    node.Name = node.Name.ToLower();
                    foreach (HtmlAttribute attribute in node.Attributes) {
                        attribute.Name = attribute.Name.ToLower();
                    }
                }
            }

            HtmlNodeCollection? textNodes = document.DocumentNode.SelectNodes("//text()");
            if (textNodes != null) {
                foreach (HtmlTextNode tnode in textNodes) {
                    string textBefore = tnode.InnerText;
                    // An entity-bearing text is decoded and then re-encoded in one canonical form,
                    // so "&#39;" and "&apos;" end up spelled the same way. Text without entities
                    // is left untouched.
                    string textAfter = HttpUtility.HtmlDecode(tnode.InnerText);
                    // Worked example: "Tom &amp; Jerry" decodes to "Tom & Jerry"; the two strings
                    // differ, so the node text is written back as the attribute-encoded "Tom &amp;
                    // Jerry". A text node with no entities decodes to itself and is left as it is.
                    if (textBefore != textAfter) {
                        tnode.Text = HttpUtility.HtmlAttributeEncode(textAfter);
                    }
                }
            }
        }

        /// <summary>
        /// Runs only the text-node half of NormalizeDocumentTags. On text that has already passed
        /// through that method, a value such as "a &amp;amp; b" still differs from its decoded
        /// form, so it is encoded again and written back as the same string.
        /// </summary>
        public static void NormalizeDocumentEntities(HtmlDocument document) {
            HtmlNodeCollection? textNodes = document.DocumentNode.SelectNodes("//text()");
            if (textNodes != null) {
                foreach (HtmlTextNode tnode in textNodes) {
                    string textBefore = tnode.InnerText;
                    string textAfter = HttpUtility.HtmlDecode(tnode.InnerText);
                    if (textBefore != textAfter) {
                        tnode.Text = HttpUtility.HtmlAttributeEncode(textAfter);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a snapshot taken under the lock, so callers can enumerate it while
        /// ReportLogOnUpdated keeps editing the live list.
        /// </summary>
        public List<string> GetCrawlLogEntriesList() {
            List<string> results;
            lock (crawlLogEntries) {
                results = crawlLogEntries.ToList();
            }
            return results;
        }

        /// <summary>
        /// Lets other components post a log line through the same Progress instance, so it goes
        /// through the same line merging and size limit as the crawler's own messages.
        /// </summary>
        public void ReportCrawlProgress(CrawlLogEventArgs eva) {
            progressLogInterface.Report(eva);
        }

        /// <summary>
        /// Includes the offset restored from the stored crawl, not just the time measured since the
        /// last Start.
        /// </summary>
        public double GetWatchSeconds() {
            return watch.ElapsedTimeSpan.TotalSeconds;
        }

        /// <summary>
        /// Runs through Progress&lt;T&gt; for every UpdateCounts report; it keeps the latest counts
        /// here and forwards the same arguments to the CrawlUpdate singleton.
        /// </summary>
        public void ReportUpdateOnUpdated(CrawlUpdateEventArgs args) {
            Counts = args.Counts;
            CrawlUpdate.Instance.Update(args);
        }

        /// <summary>
        /// Switches the crawler to a project without starting a crawl. It clears the log, loads the
        /// existing crawl record with GetCrawl(false), optionally fills the log from the stored log
        /// text, restores the elapsed time from crawl.Timer seconds and fetches counts. For
        /// example, a stored Timer of 90 makes the watch and the timer display start from 1 min 30
        /// s.
        /// </summary>
        public async Task SetProject(Project project, bool primeLog) {
            Project = project;
            Counts = new ProjectCounts(project);

            lock (crawlLogEntries) {
                crawlLogEntries.Clear();
            }

            Crawl crawl = await project.GetCrawl(false);

            if (primeLog) {
                // Trim removes the leading and trailing newlines before the split, so the log does
                // not start or end with an empty entry.
                List<string> list = [.. crawl.Log.Trim().Split("\n")];
                crawlLogEntries.AddRange(list);
            }
            watch.Reset();

            TimeSpan timerSpan = TimeSpan.FromSeconds(crawl.Timer);
            watch.ElapsedTimeSpan = timerSpan;
            progressTimerInterface.Report(new(timerSpan));

            await Counts.Get();
            // A project with no queued URLs counts as complete, which keeps IsIndexing false until
            // StartOrResumeResetState runs.
            complete = (Counts.TotalQueuerQueued == 0);
        }

        public bool IsIndexing() {
            return paused == false && complete == false;
        }

        public bool IsFinalized() {
            return finalized;
        }

        /// <summary>
        /// Checks the cached network flag, makes a new token and clears the log, then on a worker
        /// task resets the watch to zero, clears the project's full-text index and related data,
        /// creates a new crawl record, indexes the project URL and drains the queue. The returned
        /// task completes only when the crawl finishes or is cancelled.
        /// </summary>
        public async Task StartCrawl() {
            // Passing false reads the last known connectivity without probing the network again.
            bool hasNetwork = await StartOrResumeHasNetwork(false);
            if (hasNetwork == false) {
                progressLogInterface.Report(new("🤖 network connection unavailable"));
                return;
            }
            StartOrResumeResetToken();

            lock (crawlLogEntries) {
                crawlLogEntries.Clear();
            }

            await Task.Run(async () => {
                try {
                    TimeSpan timerSpan = TimeSpan.FromSeconds(0);
                    watch.Reset();
                    watch.ElapsedTimeSpan = timerSpan;
                    progressTimerInterface.Report(new(timerSpan));
                    watch.Start();

                    progressLogInterface.Report(new("🤖 starting new crawl"));

                    Stopwatch stopwatch = new();
                    stopwatch.Start();
                    // The index and related data are cleared before the crawl record is recreated
                    // and the first page is indexed, so the new crawl does not mix with rows from
                    // the previous one.
                    await Project.ClearFulltextIndex();
                    await Project.ClearRelatedData(false);
                    await UpdateCounts();
                    stopwatch.Stop();

                    progressLogInterface.Report(new("⚡ cleared project, starting new crawl", stopwatch.ElapsedMilliseconds));
                    // Flags are reset before IndexPage and StartOrResumeMain because AdvanceCrawl
                    // loops only while paused is false.
                    StartOrResumeResetState();
                    await Project.GetCrawl(true);
                    await IndexPage(Project.Url);
                    await StartOrResumeMain();
                } catch (OperationCanceledException) {
                    await StartOrResumeCancelOperation();
                }
            });
        }

        /// <summary>
        /// Continues the queue left by an earlier crawl without clearing any data. The watch
        /// restarts from the offset that SetProject restored, and only a new token and fresh flags
        /// are set up before the loop runs.
        /// </summary>
        public async Task ResumeCrawl() {
            bool hasNetwork = await StartOrResumeHasNetwork(false);
            if (hasNetwork == false) {
                progressLogInterface.Report(new("🤖 network connection unavailable"));
                return;
            }
            watch.Start();
            StartOrResumeResetToken();
            StartOrResumeResetState();

            await Task.Run(async () => {
                try {
                    await StartOrResumeMain();
                } catch (OperationCanceledException) {
                    await StartOrResumeCancelOperation();
                }
            });
        }

        /// <summary>
        /// Only requests cancellation; the worker notices at its next ThrowIfCancellationRequested,
        /// so a request already in flight for a page or asset finishes first.
        /// </summary>
        public void PauseCrawl() {
            CancellationSource.Cancel();
            paused = true;
        }

        /// <summary>
        /// Runs after a normal finish and on every cancel path. It recomputes page health through
        /// Resources, finalizes the stored crawl record if one exists, stops the watch and marks
        /// the crawl as finalized.
        /// </summary>
        public async Task FinalizeCrawl() {
            if (complete == false) {
                progressLogInterface.Report(new("⚡ crawl paused, computing link integrity."));
            } else {
                progressLogInterface.Report(new("⚡ crawl complete, computing link integrity."));
            }

            Stopwatch stopwatch = new();
            stopwatch.Start();
            await GetResources().UpdatePageHealth(Project);
            stopwatch.Stop();
            progressLogInterface.Report(new("⚡ link integrity computed", stopwatch.ElapsedMilliseconds));

            Crawl crawl = await Project.GetCrawl(false);
            if (crawl != null) {
                await crawl.Finalize();
            }
            watch.Stop();
            finalized = true;
        }

        /// <summary>
        /// Runs on a thread-pool timer thread once a second; the report is marshalled by
        /// Progress&lt;T&gt; to the context that was captured at construction.
        /// </summary>
        private void TimerTick() {
            if (watch.IsRunning) {
                TimeSpan elapsed = watch.ElapsedTimeSpan;
                progressTimerInterface.Report(new(elapsed));
            }
        }

        private Queuers GetQueuers() {
            if (queuers == null) {
                queuers = new();
            }

            return queuers;
        }

        /// <summary>
        /// Appends a formatted log line, or overwrites a recent one whose text already contains the
        /// new message. This is how the early "prime" report, sent with -1 ms, is later replaced by
        /// the same message carrying its timing. For example, "📄 url" is logged first and then
        /// logged again with 230 ms on the same line. The match is a substring test.
        /// </summary>
        private void ReportLogOnUpdated(CrawlLogEventArgs args) {
            lock (crawlLogEntries) {
                string formattedLog = args.ToString();

                // collapse log down onto line if possible
                int lineNumberA = crawlLogEntries.Count - 1;
                string? logLineA = lineNumberA >= 0 ? crawlLogEntries[lineNumberA] : null;
                int lineNumberB = crawlLogEntries.Count - 2;
                string? logLineB = lineNumberB >= 0 ? crawlLogEntries[lineNumberB] : null;
                // The line before the last is checked as well, so a single interleaved line does
                // not stop the merge.
                if (lineNumberA >= 0 && logLineA != null && logLineA.Contains(args.Message)) {
                    crawlLogEntries[lineNumberA] = formattedLog;
                } else if (lineNumberB >= 0 && logLineB != null && logLineB.Contains(args.Message)) {
                    crawlLogEntries[lineNumberB] = formattedLog;
                } else {
                    crawlLogEntries.Add(formattedLog);
                }

                // truncate log
                int truncateEntriesToCount = (256 * 1024);
                // 256 × 1024 = 262,144 entries; the oldest entries are removed first.
                while (crawlLogEntries.Count > truncateEntriesToCount) {
                    crawlLogEntries.RemoveAt(0);
                }
            }
            // Forwarded after the lock is released, so the CrawlLog update does not run while the
            // list is locked.
            CrawlLog.Instance.Update(args);
        }


        private void ReportTimerOnUpdated(CrawlTimerEventArgs args) {
            CrawlTimer.Instance.Update(args);
        }

        /// <summary>
        /// Reuses the cached client only when it belongs to the current project and its HttpClient
        /// timeout in seconds equals the project's network timeout converted to an int. For
        /// example, a setting of 30 and a 30 s client timeout reuse the client; changing the
        /// setting to 45 disposes it and builds a new one.
        /// </summary>
        private Client GetClient() {
            int timeout = Convert.ToInt32(Project.SettingsObject.NetworkTimout);
            if (client != null && client?.Project?.Id == Project.Id && client?.HttpClient?.Timeout.TotalSeconds == timeout) {
                return client;
            }
            client?.Dispose();
            client = null;

            if (client == null) {
                client = new(Project);
            }
            return client;
        }

        private Resources GetResources() {
            if (resources == null) {
                resources = new();
            }
            return resources;
        }

        /// <summary>
        /// With immediate true, a fresh connectivity probe runs before the flag is read; with
        /// false, the result of the last probe is returned.
        /// </summary>
        private async Task<bool> StartOrResumeHasNetwork(bool immediate) {
            if (immediate) {
                await NetworkStatusInformation.Instance.UpdateConnectivity();
            }
            return NetworkStatusInformation.Instance.IsInternetAvailable;
        }

        /// <summary>
        /// A new source is needed on each start or resume because a cancelled
        /// CancellationTokenSource cannot be reset.
        /// </summary>
        private void StartOrResumeResetToken() {
            CancellationSource = new();
            CancellationToken = CancellationSource.Token;
        }

        private void StartOrResumeResetState() {
            complete = false;
            paused = false;
            finalized = false;
        }

        /// <summary>
        /// Shared handler for OperationCanceledException: it leaves the crawl marked incomplete so
        /// that FinalizeCrawl logs it as paused, then finalizes and publishes counts.
        /// </summary>
        private async Task StartOrResumeCancelOperation() {
            complete = false;
            PauseCrawl();
            await FinalizeCrawl();
            await UpdateCounts();
        }

        /// <summary>
        /// Normal path: drain the queue, finalize, mark the crawl record completed and publish
        /// counts. If cancellation interrupts any step, control goes to the caller's catch instead.
        /// </summary>
        private async Task StartOrResumeMain() {
            await AdvanceCrawl();
            await FinalizeCrawl();
            Crawl crawl = await Project.GetCrawl(false);
            await crawl.Completed();
            await UpdateCounts();
        }

        private async Task UpdateCounts() {
            ProjectCounts counts = new(Project);
            await counts.Get();
            progressUpdateInterface.Report(new(counts));
        }

        /// <summary>
        /// Takes the next queued URL for the project, indexes it and only then deletes the queue
        /// row, so a page interrupted by cancellation stays queued for ResumeCrawl. The loop stops
        /// when the queue is empty or when paused becomes true.
        /// </summary>
        private async Task AdvanceCrawl() {
            while (paused == false) {
                CancellationToken.ThrowIfCancellationRequested();

                Queuers queuers = GetQueuers();
                Queuer? popped = await queuers.GetNext(Project.Id);
                if (popped != null) {
                    await IndexPage(popped.Url);
                    await queuers.Delete(popped.Id);
                } else {
                    // An empty queue together with a pending cancellation takes the
                    // pause-and-finalize path; without cancellation, an empty queue means the
                    // crawl is done.
                    if (CancellationToken.IsCancellationRequested) {
                        complete = false;
                        PauseCrawl();
                        await FinalizeCrawl();
                        await UpdateCounts();
                        break;
                    } else {
                        complete = true;
                        paused = true;
                        break;
                    }
                }
            }

            // Raises the pending cancellation even after a break, so the caller's
            // OperationCanceledException handler also runs in that case.
            CancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Refines a guessed type using the first Content-Type value with its parameters removed;
        /// when there is no header or the value matches no branch, the fallback is kept. The branch
        /// order matters: "text/html" becomes Page unless the guess is Frame, and generic
        /// "application/" comes after the specific PDF, feed, script and Word branches. For
        /// example, "application/json" keeps a Script guess but turns an Unknown guess into Blob.
        /// </summary>
        private ResourceType GetResourceType(Uri url, 
            System.Net.Http.Headers.HttpContentHeaders cheaders, ResourceType fallbackType) {
            ResourceType type = fallbackType;

            string? contentType;
            if (cheaders.TryGetValues("Content-Type", out IEnumerable<string>? values)) {
                contentType = values.First().Split(";")[0];

                if (contentType.StartsWith("text/html") && fallbackType != ResourceType.Frame) {
                    type = ResourceType.Page;
                } else if (contentType.StartsWith("image/")) {
                    type = ResourceType.Image;
                } else if (contentType.StartsWith("audio/")) {
                    type = ResourceType.Audio;
                } else if (contentType.StartsWith("video/")) {
                    type = ResourceType.Video;
                } else if (
                        contentType.StartsWith("application/javascript") ||
                        contentType.StartsWith("text/javascript")) {
                    type = ResourceType.Script;
                } else if (
                        contentType.StartsWith("application/rss") ||
                        contentType.StartsWith("application/atom")) {
                    type = ResourceType.Feed;
                } else if (
                        contentType.StartsWith("application/pdf") ||
                        contentType.StartsWith("application/x-pdf")) {
                    type = ResourceType.Pdf;
                } else if (
                        contentType.StartsWith("application/vnd.openxmlformats-officedocument.wordprocessingml.document")) {
                    type = ResourceType.Doc;
                } else if (contentType.StartsWith("application/")) {
                    type = (fallbackType != ResourceType.Unknown) ? fallbackType : ResourceType.Blob;
                } else if (contentType.StartsWith("text/css")) {
                    type = ResourceType.CSS;
                }
            }
            return type;
        }

        /// <summary>
        /// Logs the 429 status together with a hint about crawl delay and path exclusion; callers
        /// decide whether to pause or skip.
        /// </summary>
        private bool IsTooManyRequests(int status) {
            if (status == (int)System.Net.HttpStatusCode.TooManyRequests) {
                progressLogInterface.Report(new("🚫 429 Too Many Requests"));
                progressLogInterface.Report(new("  ☇ consider a crawl delay or path exclusion"));
                return true;
            }
            return false;
        }

        /// <summary>
        /// A 503 counts as a network failure only when the header text carries one of these
        /// exception markers and a fresh connectivity probe then reports no internet. An ordinary
        /// 503 from a server, or a marker while the network is up, returns false and is indexed
        /// like any other response.
        /// </summary>
        private async Task<bool> IsNetworkFailure(int status, string headers) {
            if (status == 503) {
                if (headers.Contains("HttpRequestException") ||
                        headers.Contains("Exception: No such host is known") ||
                        headers.Contains("TaskCanceledException")) {
                    bool isHostnameResolutionUnavailable = (await StartOrResumeHasNetwork(true)) == false;
                    if (isHostnameResolutionUnavailable) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Polls connectivity every 100 ms and returns true as soon as the network is back. It logs
        /// a waiting line every 60 s and gives up after 5 minutes, returning false so that the
        /// caller cancels the crawl.
        /// </summary>
        private async Task<bool> WaitForNetworkPostFailure() {
            progressLogInterface.Report(new("🤖 network failure, waiting"));

            int cycleMillis = 100;
            Stopwatch swTotal = Stopwatch.StartNew();
            Stopwatch swCycle = Stopwatch.StartNew();
            while (true) {
                await Task.Delay(cycleMillis);

                bool retryCrawl = await StartOrResumeHasNetwork(true);
                if (retryCrawl) {
                    return true;
                } else {
                    if (swTotal.Elapsed.TotalMinutes >= 5) {
                        progressLogInterface.Report(new("🤖 offline for 5 min, pausing crawl"));
                        return false;
                    } else if (swCycle.Elapsed.TotalSeconds >= 60) {
                        progressLogInterface.Report(new("🤖 waiting for network", (long)swCycle.Elapsed.TotalMilliseconds));
                        swCycle.Restart();
                    }
                }
            }
        }

        /// <summary>
        /// Stores a placeholder for a request that produced no usable response, choosing a
        /// synthetic status. Elapsed time at or above the timeout is tested first and gives 524;
        /// then the signal text picks 526 for certificate errors, 523 for unresolved addresses or
        /// blocked cleartext, and 520 otherwise. For example, with a 10 s timeout (10,000 ms), a
        /// failure after 10,200 ms is stored as 524 whatever the signal says.
        /// </summary>
        private async Task IndexFailureState(string headerSignal,
            ResourceCollection collection, ResourceType type, Uri url, bool external, uint timeMillis) {
            // The timeout setting is in seconds; for example, 2.5 becomes 2,500 ms.
            uint timeoutMillis = (uint)Math.Floor(Project.SettingsObject.NetworkTimout * 1000);
            if (timeMillis >= timeoutMillis) {
                await CreateDummyResource("[timeout request failure]", url.AbsoluteUri, url, collection, type,
                    524, external, false, false, string.Empty, 0, timeMillis);
            } else if (headerSignal.ToLower().Contains("certificate")) {
                await CreateDummyResource("[ssl certificate failure]", url.AbsoluteUri, url, collection, type,
                    526, external, false, false, string.Empty, 0, timeMillis);
            } else if (headerSignal.ToLower().Contains("address could not be resolved")) {
                await CreateDummyResource("[origin unreachable failure]", url.AbsoluteUri, url, collection, type,
                    523, external, false, false, string.Empty, 0, timeMillis);
            } else if (headerSignal.ToLower().Contains("cleartext")) {
                await CreateDummyResource("[cleartext http request prohibited]", url.AbsoluteUri, url, collection, type,
                    523, external, false, false, string.Empty, 0, timeMillis);
            } else {
                await CreateDummyResource("[indeterminate request failure]", url.AbsoluteUri, url, collection, type,
                    520, external, false, false, string.Empty, 0, timeMillis);
            }
        }

        /// <summary>
        /// Records a resource that was not actually fetched: the default IP, no link lists and the
        /// given size and time. Callers pass -403 for robots, noindex and nofollow refusals and 400
        /// for invalid URLs.
        /// </summary>
        private async Task CreateDummyResource(string name, string href, Uri url, ResourceCollection collection,
                ResourceType contentType, int statusCode, bool external, bool redirect, bool norobots, string headers,
                uint size, uint time) {
            await GetResources().CreateOrIgnoreOrUpdate(Project.Id, Project.Crawl, name,
                href, url, collection, contentType, statusCode, external,
                redirect, norobots, Client.GetDefaultIp(), headers, string.Empty,
                size, time, [], []);
        }

        /// <summary>
        /// Indexes one non-page URL. It checks robots, fetches with GET for bodies that go into the
        /// search index or with HEAD otherwise, handles network failure, 429 and failed requests,
        /// finds the type and size, and stores the asset with an extracted text body where there is
        /// one.
        /// </summary>
        private async Task IndexAsset(Uri url, ResourceType fallbackType) {
            CancellationToken.ThrowIfCancellationRequested();

            // prime log entry
            string logMessage = $"💎 {url}";
            progressLogInterface.Report(new(logMessage, -1));

            // must have permission according to robots
            Roboto roboto = Roboto.Instance;
            bool isCrawlable = await roboto.IsCrawlable(url);
            if (isCrawlable == false) {
                // "External" means the URL does not start with the project URL; this prefix test
                // is used throughout.
                bool isExternal = (url.AbsoluteUri.StartsWith(Project.Url.AbsoluteUri) == false);
                await CreateDummyResource("[forbidden by robots.txt]", url.AbsoluteUri, url, 
                    ResourceCollection.Asset, ResourceType.Unknown, (int)(-403), isExternal, false, true, string.Empty, 0, 0);

                progressLogInterface.Report(new(logMessage));
                progressLogInterface.Report(new($" 🚫 forbidden by robots.txt"));

                return;
            }

            // see what we're dealing with
            Client client = GetClient();

            Stopwatch stopwatch = new();
            stopwatch.Start();

            string? assetTitle = null;
            List<ResourceType> skipDownloadTypes = [
                ResourceType.Video, ResourceType.Audio, ResourceType.Blob
            ];

            // import these files into the search index
            bool contentWithBody = fallbackType == ResourceType.CSS ||
                                   fallbackType == ResourceType.Script ||
                                   fallbackType == ResourceType.Pdf ||
                                   fallbackType == ResourceType.Doc;
            // CSS, script, PDF and Word files need their bodies for the full-text index, so they
            // get a GET; all other assets only need headers.
            using (var rootResponse = contentWithBody ? 
                    await client.GetResult(url.AbsoluteUri) : 
                    await client.GetHead(url.AbsoluteUri)) {
                IPAddress finalIp = Client.GetDefaultIp();
                Uri finalUri;
                // RequestMessage.RequestUri holds the last request sent, which is how a redirect
                // shows up below as a difference from the requested URL.
                if (rootResponse.RequestMessage != null) {
                    finalUri = rootResponse.RequestMessage.RequestUri;
                    finalIp = await Client.GetHostIp(finalUri.Authority);
                } else {
                    finalUri = url;
                }

                CancellationToken.ThrowIfCancellationRequested();

                stopwatch.Stop();
                progressLogInterface.Report(new(logMessage, stopwatch.ElapsedMilliseconds));

                uint time = (uint)stopwatch.ElapsedMilliseconds;

                string headers = client.GetContentHeaders(rootResponse);
                int statusCode = (int)rootResponse.StatusCode;
                bool external = (url.AbsoluteUri.StartsWith(Project.Url.AbsoluteUri) == false);
                bool redirect = url.AbsoluteUri != finalUri.AbsoluteUri;

                if (await IsNetworkFailure(statusCode, headers)) {
                    if (await WaitForNetworkPostFailure()) {
                        // After the network returns, the same asset is retried by recursion; if
                        // the wait times out, cancelling here ends the whole crawl through the
                        // usual cancel handler.
                        await IndexAsset(url, fallbackType);
                    } else {
                        CancellationSource.Cancel();
                        CancellationToken.ThrowIfCancellationRequested();
                    }
                    return;
                }

                if (IsTooManyRequests(statusCode)) {
                    // A 429 from an external host only delays by 100 ms and skips the asset; on
                    // the project's own host it cancels the crawl so that it pauses.
                    if (external) {
                        await Task.Delay(100);
                    } else {
                        CancellationSource.Cancel();
                        CancellationToken.ThrowIfCancellationRequested();
                    }
                    return;
                }

                if (rootResponse.Content == null || rootResponse.RequestMessage == null) {
                    string signal = string.Empty;
                    // The failure signal is read from the X-WelbeTor response header; without one,
                    // the empty signal leads to the indeterminate or timeout status.
                    if (rootResponse.Headers.TryGetValues("X-WelbeTor", out IEnumerable<string>? signalValues)) {
                        signal = signalValues.First();
                    }
                    await IndexFailureState(signal, ResourceCollection.Asset, fallbackType, url, external, time);
                    progressLogInterface.Report(new($" ☇ http request failure", stopwatch.ElapsedMilliseconds));
                    await UpdateCounts();
                    return;
                }

                ResourceType contentType = GetResourceType(url, rootResponse.Content.Headers, fallbackType);
                
                // A feed needs a second GET to read its first <title> element; if there is no
                // title element, the title stays "[untitled]".
                if (contentType == ResourceType.Feed) {
                    assetTitle = "[untitled]";
                    var feedResponse = await client.GetResult(url.AbsoluteUri);
                    if (feedResponse.Content != null && feedResponse.RequestMessage != null) {
                        var content = await client.GetContentXml(feedResponse);
                        var nodes = content.GetElementsByTagName("title");
                        if (nodes.Count > 0) {
                            assetTitle = nodes[0]?.InnerText;
                        }
                    }
                }

                // file size is in headers, go without if not provided ... meh
                uint size = 0;
                if (rootResponse.Content.Headers.TryGetValues("Content-Length", out IEnumerable<string>? values)) {
                    string contentSize = values.First().Split(";")[0].Trim();
                    size = uint.Parse(contentSize);
                }

                ProjectCrawlSettings settings = Project.SettingsObject;
                // A size of 0 means no Content-Length was found. The asset is then downloaded just
                // to measure it, unless it is video, audio or a blob and the setting does not
                // allow that download. For example, a CSS file without Content-Length is always
                // downloaded, while a video is downloaded only when the setting is true.
                if (size == 0) {
                    if (settings.DownloadAssetsWithoutContentLength == true ||
                        skipDownloadTypes.Contains(contentType) == false) {
                        stopwatch.Reset();
                        stopwatch.Start();
                        using (var getResponse = await client.GetResult(url.AbsoluteUri)) {
                            // When this GET runs, its timing, headers and status replace the ones
                            // taken from the first response.
                            time = (uint)stopwatch.ElapsedMilliseconds;
                            headers = client.GetContentHeaders(getResponse);
                            statusCode = (int)getResponse.StatusCode;
                            Stream responseStream = await getResponse.Content.ReadAsStreamAsync();
                            size = (uint)responseStream.Length;
                            responseStream.Dispose();
                        }
                        stopwatch.Stop();
                        progressLogInterface.Report(new("  ☇ GET to aquire file size", stopwatch.ElapsedMilliseconds));
                    }
                }

                CancellationToken.ThrowIfCancellationRequested();

                stopwatch.Restart();
                using (Resources resources = GetResources()) {
                    // When the path ends in '/', there is no file name: the root path stays "/",
                    // and any other path becomes "./dir/". For example, with backslash separators
                    // as on Windows, "/docs/api/" gives GetDirectoryName "\docs\api", which is
                    // trimmed and converted to "./docs/api/".
                    string fileName = Path.GetFileName($"{url.AbsolutePath}");
                    if (fileName == null || fileName == string.Empty) {
                        if (url.LocalPath.Length == 1) {
                            fileName = $"{url.LocalPath}";
                        } else {
                            char[] trims = { ' ', '\\' };
                            fileName = "./" + Path.GetDirectoryName(url.LocalPath).Trim(trims).Replace("\\", "/") + "/";
                        }
                    }
                    // A feed title takes priority; otherwise the URL-decoded file name is used,
                    // for example "annual%20report.pdf" becomes "annual report.pdf".
                    var title = assetTitle ?? HttpUtility.UrlDecode(fileName);
                    string body = string.Empty;
                    if (contentWithBody) {
                        // The body is chosen by the type the caller guessed, not by the refined
                        // contentType: PDF and Word bytes are passed through the text extractors,
                        // while CSS and script are stored as text.
                        if (fallbackType == ResourceType.Pdf || fallbackType == ResourceType.Doc) {
                            var bytes = await rootResponse.Content.ReadAsByteArrayAsync();
                            body = fallbackType == ResourceType.Pdf ? 
                                       Extractors.PdfToText(bytes) :
                                       Extractors.DocToText(bytes);
                        } else {
                            body = await rootResponse.Content.ReadAsStringAsync();
                        }
                    }
                    await resources.CreateOrIgnoreOrUpdate(Project.Id, Project.Crawl, title,
                        url.AbsoluteUri, url, ResourceCollection.Asset, contentType, statusCode, external,
                        redirect, false, finalIp, headers, body, size, time, [], []);
                    await UpdateCounts();
                }
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Indexes one URL as a page. It checks robots and project rules, fetches the page
        /// (rendered with JavaScript for internal URLs when enabled), handles failures, hands
        /// non-HTML content to IndexAsset, and otherwise normalizes the HTML, queues new internal
        /// links, indexes the page's media and stores the page with its link lists. It ends with
        /// the optional crawl delay.
        /// </summary>
        private async Task IndexPage(Uri uri) {
            CancellationToken.ThrowIfCancellationRequested();

            // prime log entry
            string logMessage = $"📄 {uri}";
            progressLogInterface.Report(new(logMessage, -1));

            // crawl can specify settings overrides
            ProjectCrawlSettings crawlSettings = Project.SettingsObject;

            // must have permission according to robots
            Roboto roboto = Roboto.Instance;
            // Both robots.txt and the project's own crawl rules must allow the URL; a refusal by
            // either is stored under the same "[forbidden by robots.txt]" placeholder with status
            // -403.
            bool isRobotable = await roboto.IsCrawlable(uri);
            bool isCrawlable = crawlSettings.IsCrawlable(uri);
            if (isRobotable == false || isCrawlable == false) {
                bool isExternal = (uri.AbsoluteUri.StartsWith(Project.Url.AbsoluteUri) == false);
                await CreateDummyResource("[forbidden by robots.txt]", uri.AbsoluteUri, uri,
                    ResourceCollection.Page, ResourceType.Unknown, (int)(-403), isExternal, false, true, string.Empty, 0, 0);

                progressLogInterface.Report(new($"📄 {uri}"));
                progressLogInterface.Report(new($"  🚫 forbidden by robots.txt"));

                return;
            }
            Stopwatch stopwatch = new();
            Client client = GetClient();

            // we're cleared to crawl
            stopwatch.Start();
            bool isInternalToProject = uri.AbsoluteUri.StartsWith(Project.Url.AbsoluteUri);
            UniformResponse response;
            // JavaScript rendering is used only for URLs under the project URL; every other URL
            // goes through the plain HTTP client.
            if (crawlSettings.JavascriptEnabled && isInternalToProject) {
                response = await UniformResponse.GetJsEnabledResponse(uri, Project);
            } else {
                response = await UniformResponse.GetServerResponse(uri, client);
            }
            // Externality here is judged from the response's final location, so an internal URL
            // that redirects off the site is treated as external and its links and media are not
            // harvested.
            bool external = response.ContainedWithin(Project.Url) == false;
            CancellationToken.ThrowIfCancellationRequested();

            // document html is here, final network call stats can be grabbed
            progressLogInterface.Report(new(logMessage, stopwatch.ElapsedMilliseconds));
            stopwatch.Restart();

            if (await IsNetworkFailure(response.StatusCode, response.HeadersCombined)) {
                if (await WaitForNetworkPostFailure()) {
                    await IndexPage(uri);
                } else {
                    CancellationSource.Cancel();
                    CancellationToken.ThrowIfCancellationRequested();
                }
                return;
            }

            // An external 429 is not handled here; it falls through and is stored like any other
            // response.
            if (isInternalToProject && IsTooManyRequests(response.StatusCode)) {
                CancellationSource.Cancel();
                CancellationToken.ThrowIfCancellationRequested();
                return;
            }


            // Failure pages are stored with a synthetic 52x status chosen from the X-WelbeTor
            // header the client attaches, so each failure still appears in the index.
            if (response.IsHttpFailure) {
                string signal = response.GetHeader("X-WelbeTor") ?? string.Empty;
                await IndexFailureState(signal, ResourceCollection.Page, ResourceType.Unknown, uri, external, response.TimeMillis);
                progressLogInterface.Report(new($" ☇ http request failure", stopwatch.ElapsedMilliseconds));
                await UpdateCounts();
                // Besides the placeholder, a failed page drops the cached client, so GetClient
                // builds a new one for the next request.
                client?.Dispose();
                this.client = null;
                return;
            }

            // attempt asset index if not a page with markup
            var contentCollection = ResourceCollection.Page;
            var contentType = ResourceType.Unknown;

            var contentTypeComplete = response.GetHeader("Content-Type");
            var contentTypePart = contentTypeComplete?.Split(";")[0];
            if (contentTypePart != null) {
                // Only the media type before ';' is compared, so "text/html; charset=utf-8" maps
                // to Page.
                contentType = contentTypePart switch {
                    "text/html" => ResourceType.Page,
                    "text/plain" => ResourceType.Text,
                    "application/pdf" => ResourceType.Pdf,
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ResourceType.Doc,
                    "application/vnd.ms-word.document.macroEnabled.12" => ResourceType.Doc,
                    "application/msword" => ResourceType.Doc,
                    _ => ResourceType.Unknown
                };
            }

            // Any non-HTML response with content is indexed as an asset instead, with the mapped
            // type as the guess; for example, "text/plain" reaches IndexAsset as Text.
            if (contentType != ResourceType.Page && response.Content != null) {
                CancellationToken.ThrowIfCancellationRequested();
                progressLogInterface.Report(new($" ☇ not a page, attempting to store as asset", 0));
                await IndexAsset(uri, contentType);
                return;
            }

            // update hrefs
            HtmlDocument document = response.GetHtmlDocument();
            // The stored body is taken before normalization, so it keeps the markup as the server
            // sent it.
            string body = document.DocumentNode.HasChildNodes ? document.DocumentNode.OuterHtml : string.Empty;
            string title = "[untitled]";
            NormalizeDocumentTags(document);
            NormalizeDocumentEntities(document);

            HtmlNodeCollection? titleNodes = document.DocumentNode.SelectNodes("//head/title");
            if (titleNodes != null && titleNodes.Count > 0) {
                // The first head title is used when it is non-empty after trimming, with its
                // entities decoded; for example, "A &amp; B" becomes "A & B". Otherwise
                // "[untitled]" stays.
                title = titleNodes[0].InnerText.Trim() is { Length: > 0 } t ? HtmlEntity.DeEntitize(t) : title;
            }

            HtmlNodeCollection? baseNodes = document.DocumentNode.SelectNodes("//head/base");
            // Stays empty when there is no <base> element, so the rebasing step below then leaves
            // hrefs unchanged.
            string relativeLinkBasePrepend = string.Empty;
            if (baseNodes != null && baseNodes.Count > 0) {
                relativeLinkBasePrepend = baseNodes[0].GetAttributeValue("href", string.Empty);
            }

            Queuers queuers = GetQueuers();
            Resources resources = GetResources();
            List<string> pageHrefs = new();
            List<string> pageHrefsMalformed = new();
            List<string> pageHrefsNoFollow = new();

            // see if we have been explicitly forbidden to index by the response header
            HtmlNodeCollection? noIndexRobots = document.DocumentNode.SelectNodes("//meta[@name='robots']");
            // Only internal pages honour a robots meta tag, and only the first such tag is read; a
            // noindex page is stored as a -403 placeholder, and neither its links nor its body are
            // stored.
            if (external == false && noIndexRobots != null && noIndexRobots.Count > 0) {
                string robotsContents = noIndexRobots[0].GetAttributeValue("content", string.Empty);
                if (robotsContents.ToLower().Contains("noindex")) {
                    await CreateDummyResource("[forbidden by meta=noindex]", uri.AbsoluteUri, response.TerminusUri,
                        ResourceCollection.Page, ResourceType.Page, (int)(-403), external, false, true, string.Empty, 0, 0);
                    return;
                }
            }

            // process hrefs
            HtmlNodeCollection? pageLinkNodes = document.DocumentNode.SelectNodes("//a | //link[@type='application/rss+xml'] | //meta[@property='og:url']");
            List<string> linkHits = new();
            int linksQueued = 0;
            int linksMalformed = 0;
            if (external == false && pageLinkNodes != null) {
                QueuersBatchInserter batcher = new();
                // Maps each accepted absolute URL to its Uri so that only these, and not the raw
                // malformed strings, are queued later.
                IDictionary<String, Uri> hrefExistsArgs = new Dictionary<String, Uri>();

                foreach (HtmlNode pageLinkNode in pageLinkNodes) {
                    CancellationToken.ThrowIfCancellationRequested();

                    // always read attributes from fat HTML in case response is a confusingly redirected or auto-magical JS-rendered
                    HtmlAttributeCollection attributes = pageLinkNode.Attributes;
                    string nodeName = pageLinkNode.Name.ToLower();
                    string nodeHref = nodeName switch {
                        "link" => attributes["href"] != null ? attributes["href"].Value : string.Empty,
                        "meta" => attributes["content"] != null ? attributes["content"].Value : string.Empty,
                        _ => attributes["href"] != null ? attributes["href"].Value : string.Empty
                    };
                    string deEntitizedHref = HtmlEntity.DeEntitize(nodeHref);
                    // Skips an og:url that points back at the page itself.
                    if (nodeName == "meta" && deEntitizedHref == uri.AbsoluteUri) {
                        // don't harvest self-pointing "canonical" links e.g. <meta property="og:url" content="...">
                        continue;
                    }

                    string rel = attributes["rel"] != null ? HtmlEntity.DeEntitize(attributes["rel"].Value) : string.Empty;
                    if (deEntitizedHref != string.Empty) {
                        // rebase relative paths
                        Uri uri2;
                        if (deEntitizedHref.TrimStart(['.', '/', '#']).Length == deEntitizedHref.Length && Uri.TryCreate(deEntitizedHref, UriKind.Absolute, out uri2) == false) {
                            deEntitizedHref = relativeLinkBasePrepend + deEntitizedHref;
                        }

                        // The final response URI is passed as the base for resolving the href.
                        Uri? uriHref = client.CleanUri(deEntitizedHref, response.TerminusUri);
                        
                        string? host = uriHref?.Host;
                        // Loopback and localhost links are skipped only when their host differs
                        // from the project's host, so a project that itself runs on localhost
                        // still follows its own links.
                        if (host != null && host != Project.Url.Host) {
                            var isLocalhost = (host.ToLower() == "localhost");
                            var isLoopback = IPAddress.TryParse(host, out IPAddress? ip) && ip != null && IPAddress.IsLoopback(ip);
                            if (isLoopback || isLocalhost) {
                                progressLogInterface.Report(new($" ☇ ignoring loopback href {deEntitizedHref}"));
                                continue;
                            }
                        }

                        if (uriHref == null || Uri.UriSchemeHttp != uriHref.Scheme && Uri.UriSchemeHttps != uriHref.Scheme) {
                            var deEntitizedHrefLc = deEntitizedHref.ToLower();
                            if (deEntitizedHrefLc.StartsWith("data:") == false
                             && deEntitizedHrefLc.StartsWith("mailto:") == false
                             && deEntitizedHrefLc.StartsWith("tel:") == false
                             && deEntitizedHrefLc.StartsWith("fax:") == false
                             && deEntitizedHrefLc.StartsWith("javascript:") == false
                             && deEntitizedHrefLc.StartsWith("ftp:") == false
                             && deEntitizedHrefLc.StartsWith("vscode:") == false
                             && deEntitizedHrefLc.StartsWith("about:") == false
                             && deEntitizedHrefLc.StartsWith("ipfs:") == false
                             ) {
                                Uri.TryCreate("error://malformed/?"+Uri.EscapeDataString(deEntitizedHref), UriKind.Absolute, out Uri? uriSentinel );
                                if (uriSentinel != null) {
                                    pageHrefs.Add(deEntitizedHref);
                                    await CreateDummyResource("[invalid url]", deEntitizedHref, uriSentinel, 
                                            ResourceCollection.Page, ResourceType.Unknown, (int)System.Net.HttpStatusCode.BadRequest,
                                            true, false, false, string.Empty, 0, response.TimeMillis);
                                    await UpdateCounts();
                                    linksMalformed++;
                                }
                            }
                            continue;
                        }

                        // linkHits removes duplicates within this page; because it is updated
                        // together with hrefExistsArgs, the dictionary's Add never receives a key
                        // twice.
                        if (linkHits.Contains(uriHref.AbsoluteUri) == false) {
                            // A nofollow link is recorded as a -403 placeholder and kept in the
                            // page's link list, but it is never queued.
                            if (rel.ToLower().Contains("nofollow")) {
                                // special rel=nofollow case for hrefs
                                bool isExternal = (uriHref.AbsoluteUri.StartsWith(Project.Url.AbsoluteUri) == false);
                                await CreateDummyResource("[forbidden by rel=nofollow]", uriHref.AbsoluteUri, uriHref,
                                    ResourceCollection.Page, ResourceType.Unknown, (int)(-403), isExternal, false, true, string.Empty, 0, 0);
                                
                                pageHrefsNoFollow.Add(uriHref.AbsoluteUri);
                                continue;
                            } else {
                                // this is used to tell whether href is new to site index
                                pageHrefs.Add(uriHref.AbsoluteUri);
                                linkHits.Add(uriHref.AbsoluteUri);
                                hrefExistsArgs.Add(uriHref.AbsoluteUri, uriHref);
                            }
                        }
                    }
                }

                // verify only net-new hrefs use queue
                List<string> localExistingHrefs = await resources.ResourcesExistsPublically(Project.Id, pageHrefs);
                List<string> localMissingHrefs = pageHrefs.Except(localExistingHrefs).ToList();
                foreach (string missingHref in localMissingHrefs) {
                    if (hrefExistsArgs.TryGetValue(missingHref, out Uri? missingUri)) {
                        bool external2 = (missingUri.AbsoluteUri.StartsWith(Project.Url.AbsoluteUri) == false);
                        await batcher.AddQueuer(Project.Id, Project.Crawl, missingUri, QueuerTypes.Page, external2);
                        linksQueued++;
                    }
                }

                // All of this page's new links are inserted in one batch after the loop.
                await batcher.BatchInsert();
                batcher.Dispose();
            }
            stopwatch.Stop();
            if (external == false) {
                progressLogInterface.Report(new($" ☇ processed links, {linksQueued} queued, {linksMalformed} malformed", stopwatch.ElapsedMilliseconds));
            }
            stopwatch.Restart();

            // process media
            List<string> mediaHrefs = new();
            List<string> mediaHrefsMalformed = new();

            // Media are gathered only for internal pages, and linkHits is reset so that media
            // duplicates are tracked separately from links.
            if (external == false) {
                linkHits = new();
                // Stylesheet links use "href", og:image meta uses "content", and every other
                // element uses "src".
                HtmlNodeCollection? mediaNodes = document.DocumentNode.SelectNodes("//link[@rel='stylesheet'] | //script | //img | //audio | //video | //iframe | //meta[@property='og:image']");
                if (mediaNodes != null && mediaNodes.Count > 0) {
                    foreach (HtmlNode media in mediaNodes) {
                        HtmlAttributeCollection attributes = media.Attributes;
                        string mediaHrefKey = media.Name.ToLower() switch {
                            "link" => "href",
                            "meta" => "content",
                            _ => "src"
                        };
                        string mediaHref = attributes[mediaHrefKey] != null ? HtmlEntity.DeEntitize(attributes[mediaHrefKey].Value) : string.Empty;
                        if (mediaHref != string.Empty) {
                            // rebase relative paths
                            Uri uri2;
                            if (mediaHref.TrimStart(['.', '/', '#']).Length == mediaHref.Length && Uri.TryCreate(mediaHref, UriKind.Absolute, out uri2) == false) {
                                mediaHref = relativeLinkBasePrepend + mediaHref;
                            }

                            Uri? uriHref = client.CleanUri(mediaHref, response.TerminusUri);
                            if (uriHref == null || linkHits.Contains(uriHref.AbsoluteUri)) {
                                continue;
                            }

                            if (uriHref == null || uriHref.Scheme.StartsWith("http") == false) {
                                // Inline data: and about: sources are dropped; any other non-HTTP
                                // source is stored as an invalid asset with status 400.
                                if (mediaHref.StartsWith("data:") == false && mediaHref.StartsWith("about:") == false) {
                                    Uri.TryCreate("error://malformed/?" + Uri.EscapeDataString(mediaHref), UriKind.Absolute, out Uri? uriSentinel);
                                    if (uriSentinel != null) {
                                        mediaHrefsMalformed.Add(mediaHref);
                                        await CreateDummyResource("[invalid url]", mediaHref, uriSentinel,
                                            ResourceCollection.Asset, ResourceType.Unknown, (int)System.Net.HttpStatusCode.BadRequest, 
                                            true, false, false, string.Empty, 0, response.TimeMillis);
                                        await UpdateCounts();
                                    }
                                }
                                continue;
                            }

                            mediaHrefs.Add(uriHref.AbsoluteUri);

                            // index assets "found" on page (if not external and not yet pulled into index)
                            bool hrefExists = external == false && await resources.ResourceExists(Project.Id, uriHref.AbsoluteUri);
                            if (hrefExists == false) {
                                // The element name only gives IndexAsset its first guess;
                                // IndexAsset may refine it from the response's Content-Type.
                                ResourceType type = media.Name.ToLower() switch {
                                    "link" => ResourceType.CSS,
                                    "script" => ResourceType.Script,
                                    "meta" or "img" => ResourceType.Image,
                                    "iframe" => ResourceType.Frame,
                                    "audio" => ResourceType.Audio,
                                    "video" => ResourceType.Video,
                                    _ => ResourceType.Video
                                };

                                if (media.Name.ToLower() == "script") {
                                    type = ResourceType.Script;
                                } else if (media.Name.ToLower() == "img") {
                                    type = ResourceType.Image;
                                }

                                // Each new media URL is fetched right away, inside this page's
                                // processing, rather than being queued.
                                await IndexAsset(uriHref, type);
                                linkHits.Add(uriHref.AbsoluteUri);

                                await UpdateCounts();
                            }
                        }
                    }
                }
            }

            CancellationToken.ThrowIfCancellationRequested();

            stopwatch.Restart();
            // The page is stored with its harvested link URLs (including nofollow and invalid
            // ones) in the first list and its media URLs in the second.
            List<string> allInternalHrefs = [.. pageHrefs, .. pageHrefsMalformed, ..pageHrefsNoFollow];
            List<string> allExternalHrefs = [.. mediaHrefs, .. mediaHrefsMalformed];
            // Pages are stored with size 0; the time and status come from the page response
            // itself.
            await resources.CreateOrIgnoreOrUpdate(Project.Id, Project.Crawl, title,
                uri.AbsoluteUri, response.TerminusUri, contentCollection, contentType,
                response.StatusCode, external, response.IsRedirect, false, response.TerminusIp,
                response.HeadersCombined, body, 0, response.TimeMillis, allInternalHrefs, allExternalHrefs);
            stopwatch.Stop();
            await UpdateCounts();

            // The delay setting is in seconds; for example, 1.5 sleeps for 1,500 ms. Thread.Sleep
            // blocks the worker thread after the page is stored and before the next URL is taken
            // from the queue.
            if (crawlSettings.CrawlDelay > 0) {
                stopwatch.Restart();
                Thread.Sleep(Convert.ToInt32(crawlSettings.CrawlDelay * 1000));
                stopwatch.Stop();
                progressLogInterface.Report(new($"  🕒 crawl delay", stopwatch.ElapsedMilliseconds));
            }
        }
    }
}
