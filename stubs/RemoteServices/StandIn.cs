// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for the remote hosts
// themselves: one server on this machine that answers, at one address, the paths the program sends to
// oauth2.googleapis.com, accounts.google.com, www.googleapis.com, searchconsole.googleapis.com,
// analyticsadmin.googleapis.com, analyticsdata.googleapis.com and ssl.bing.com, the maker's feedback and
// crash-report form endpoints, a Matomo index.php, the maker's feeds (app-feeds.example) from the
// folder named by --feeds, and one plain page for the maker's web pages (app-vendor.example/pages/).
// The program is pointed at it by its RemoteServicesUrl setting (see the README).

namespace RemoteServices;

public static class StandIn
{
    public const string DefaultUrl = "http://127.0.0.1:5055";

    /// <summary>
    /// The server, answering from the data file named by <paramref name="dataFile"/>; the arguments
    /// are the host's own (--urls, logging), with 127.0.0.1:5055 when no address is given, and --feeds,
    /// the folder of the feed files.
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

        WebApplication app = builder.Build();
        GoogleSignIn.Map(app, file);
        SearchConsole.Map(app, file);
        Analytics.Map(app, file);
        BingWebmaster.Map(app, file);
        Feedback.Map(app);
        Feeds.Map(app, builder.Configuration["feeds"]);
        Connectivity.Map(app);
        Pages.Map(app);
        Matomo.Map(app, file);
        return app;
    }
}
