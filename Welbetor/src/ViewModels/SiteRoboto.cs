/*
 * Holds the robots.txt rules for one host and reloads them at most once per Ttl. Updated starts at
 * DateTimeOffset.MinValue, so the first Freshen always loads. Every Freshen stamps Accessed, which
 * Roboto uses to prune idle hosts. LoadRobots fetches /robots.txt at the host root, falls back to
 * "Allow: /" when the fetch fails or returns a non-success status, loads the text into Robots and
 * logs the refresh to the crawler.
 */
using Welbetor.Events;
using Welbetor.Crawler;

namespace Welbetor.ViewModels;

public class SiteRoboto : IDisposable
{
    /// <summary>
    /// Fifteen minutes; this sets both the reload interval and how long an idle entry survives
    /// pruning in Roboto.
    /// </summary>
    public static readonly TimeSpan Ttl = new TimeSpan(0, 15, 0);

    public SiteRoboto(Uri url)
    {
        // Only scheme and authority are kept, whatever URL is passed.
        Host = new Uri($"{url.Scheme}://{url.Authority}");
        Updated = DateTimeOffset.MinValue;
        Accessed = DateTimeOffset.UtcNow;
        Content = string.Empty;
        Robots = new Robots.Robots();
    }

    public DateTimeOffset Updated { get; private set; }
    public DateTimeOffset Accessed { get; private set; }
    public Robots.Robots Robots { get; private set; }
    public Uri Host { get; private set; }
    public string Content { get; private set; }

    public string GetRobotsTxt()
    {
        return Content;
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Reloads when the last load is more than 15 minutes old. Updated gets the time taken before
    /// the load, not after it.
    /// </summary>
    public async Task Freshen()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (now - Ttl > Updated)
        {
            await LoadRobots();
            Updated = now;
        }
        Accessed = DateTimeOffset.UtcNow;
    }

    private async Task LoadRobots()
    {
        System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
        watch.Start();


        // Set a reasonable default - if anything hits this code
        // when we're expecting a loaded list, allow everything.
        string robotsContent = @"Allow: /";

        // An absolute path replaces any path in Host, so the file is always read from the root of
        // the host.
        Uri robotsUri = new Uri(this.Host, "/robots.txt");

        using (Client httpclient = new Client())
        {
            HttpResponseMessage? response = null;
            try
            {
                // Only a success status replaces the default text; a failed body read also keeps
                // it.
                response = await httpclient.GetResult(robotsUri.AbsoluteUri, null);

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        robotsContent = await response.Content.ReadAsStringAsync();
                    }
                    catch (Exception)
                    {
                        // leave default
                    }
                }
            }
            catch (HttpRequestException)
            {
                // leave default
            }
            catch (TaskCanceledException)
            {
                // leave default
            }
            catch (NotSupportedException)
            {
                // leave default
            }
            catch (UriFormatException)
            {
                // leave default
            }
        }

        // The default or fetched text is stored and parsed alike, so rules always exist after a
        // load.
        this.Content = robotsContent;
        this.Robots.LoadContent(robotsContent, this.Host);
        watch.Stop();

        // Logs the host, the path and the elapsed milliseconds through the crawler's progress
        // report.
        CrawlLogEventArgs e = new CrawlLogEventArgs($" 🤖 refreshed {robotsUri.Authority}{robotsUri.AbsolutePath}", watch.ElapsedMilliseconds);
        Crawler.Crawler.Instance.ReportCrawlProgress(e);
    }
}
