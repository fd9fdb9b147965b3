// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for the remote hosts
// themselves: one server on this machine that answers, at one address, the paths the program sends to
// oauth2.googleapis.com, accounts.google.com, www.googleapis.com, searchconsole.googleapis.com,
// analyticsadmin.googleapis.com, analyticsdata.googleapis.com and ssl.bing.com, the maker's feedback and
// crash-report form endpoints, a Matomo index.php, and the maker's news feed
// (app-feeds.example/inapp/feed/) from the RSS file given with --news-feed.
// The program is pointed at it by its RemoteServicesUrl setting (see the README).

namespace RemoteServices;

public static class StandIn
{
    public const string DefaultUrl = "http://127.0.0.1:5055";

    /// <summary>
    /// The server, answering from the data file named by <paramref name="dataFile"/>; the arguments
    /// are the host's own (--urls, logging), with 127.0.0.1:5055 when no address is given.
    /// </summary>
    public static WebApplication Create(string dataFile, string[] args, bool quiet = false)
    {
        DataFile file = new(dataFile);
        // Read once now, so a missing or broken file is said at the start rather than at the first request.
        _ = file.Current;

        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }
        if (quiet)
        {
            builder.Logging.ClearProviders();
        }

        // Read at each request, so the feed can be edited while the stand-in runs.
        string? newsFeed = builder.Configuration["news-feed"];

        WebApplication app = builder.Build();
        if (newsFeed is not null)
        {
            app.MapGet("/inapp/feed/", () => File.Exists(newsFeed)
                ? Results.File(Path.GetFullPath(newsFeed), "application/rss+xml")
                : Results.NotFound($"no news feed at {Path.GetFullPath(newsFeed)}"));
        }
        GoogleSignIn.Map(app, file);
        SearchConsole.Map(app, file);
        Analytics.Map(app, file);
        BingWebmaster.Map(app, file);
        Feedback.Map(app);
        Connectivity.Map(app);
        Matomo.Map(app, file);
        return app;
    }
}
