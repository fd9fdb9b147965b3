using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace Welbetor.Tests;

/// <summary>
/// The stand-in for the remote services (stubs/RemoteServices), run in this process on a port chosen
/// at start-up and kept for the whole run. The program is pointed at it as a user points it, through
/// its settings overridden by environment (RemoteServicesUrl, and the OAuth client the browser sign-in
/// needs), set before anything reads them. Each test serves its own data file.
/// </summary>
internal static class RemoteStandIn
{
    public const string ClientId = "welbetor-tests.apps.googleusercontent.com";
    public const string ClientSecret = "welbetor-tests-secret";
    public const string ServiceAccountEmail = "crawler@welbetor-tests.iam.gserviceaccount.com";
    public const string SignInUser = "person@example.com";
    public const string BingKey = "0123456789abcdef0123456789abcdef";
    public const string MatomoToken = "fedcba9876543210fedcba9876543210";

    public static readonly int Port = FreePort();

    public static string Url => $"http://127.0.0.1:{Port}";

    /// <summary>The service account's own key; the stand-in holds its public half.</summary>
    public static readonly RSA Key = RSA.Create(2048);

    private static readonly string DataFile = Path.Combine(TestHome.Path, "remote-services.json");

    /// <summary>The maker's feed files the stand-in serves (plugins.json for the plug-in directory).</summary>
    public static readonly string FeedsFolder = Path.Combine(TestHome.Path, "feeds");
    private static WebApplication? app;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("WELBETOR_ApplicationSettings__RemoteServicesUrl", Url);
        Environment.SetEnvironmentVariable("WELBETOR_ApplicationSettings__GoogleOAuthClientId", ClientId);
        Environment.SetEnvironmentVariable("WELBETOR_ApplicationSettings__GoogleOAuthClientSecret", ClientSecret);
    }

    /// <summary>A service account key file as Google Cloud downloads one, for the given key.</summary>
    public static string KeyJson(RSA key) => new JsonObject
    {
        ["type"] = "service_account",
        ["project_id"] = "welbetor-tests",
        ["private_key_id"] = "1",
        ["private_key"] = key.ExportPkcs8PrivateKeyPem(),
        ["client_email"] = ServiceAccountEmail,
        ["client_id"] = "1",
    }.ToJsonString();

    /// <summary>
    /// Serves the data (the Google accounts added), starting the server the first time; later calls
    /// rewrite the data file, which the server reads again when it changes.
    /// </summary>
    public static async Task Serve(JsonObject data)
    {
        data["google"] = new JsonObject
        {
            ["serviceAccounts"] = new JsonArray(new JsonObject { ["clientEmail"] = ServiceAccountEmail, ["publicKey"] = Key.ExportSubjectPublicKeyInfoPem() }),
            ["oauthClients"] = new JsonArray(new JsonObject { ["clientId"] = ClientId, ["clientSecret"] = ClientSecret }),
            ["users"] = new JsonArray(SignInUser),
        };
        await File.WriteAllTextAsync(DataFile, data.ToJsonString());
        if (app == null)
        {
            Directory.CreateDirectory(FeedsFolder);
            app = RemoteServices.StandIn.Create(DataFile, ["--urls", Url, "--feeds", FeedsFolder], quiet: true);
            await app.StartAsync();
        }
    }

    /// <summary>
    /// Serves the maker's news feed, this RSS text, starting the server (with no service data) the
    /// first time.
    /// </summary>
    public static async Task ServeNews(string rss)
    {
        Directory.CreateDirectory(FeedsFolder);
        await File.WriteAllTextAsync(Path.Combine(FeedsFolder, "feed.xml"), rss);
        if (app == null)
        {
            await Serve([]);
        }
    }

    /// <summary>A page's figures by day, each day so many days before today.</summary>
    public static JsonObject Days(params (int DaysAgo, JsonObject Figures)[] days)
    {
        JsonObject byDay = [];
        foreach ((int daysAgo, JsonObject figures) in days)
        {
            byDay[$"today-{daysAgo}"] = figures;
        }
        return byDay;
    }

    private static int FreePort()
    {
        using TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
