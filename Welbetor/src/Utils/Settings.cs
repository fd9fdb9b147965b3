/*
 * Supplies app-wide settings. These are a per-user data folder created on first use, string values
 * read from the ApplicationSettings section of an embedded appsettings.json and cached per key,
 * and the registered IUserLicense, cached once found. ProjectCrawlSettings holds one project's
 * crawl options as JSON stored on the project. Its JavaScript, disallow and header getters consult
 * the license, so a naggable license sees those features off or empty. IsCrawlable applies the
 * disallow rules to a URI.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace Welbetor.Utils;

public static class Settings
{
    private static string memoAppDir = string.Empty;
    private static IUserLicense? memoUserLicense = null;
    private static Dictionary<string, string> memoAppConfig = new Dictionary<string, string>();

    /// <summary>
    /// Creates the WelbeTor folder under LocalApplicationData on first access and caches the
    /// path.
    /// </summary>
    public static string ApplicationDataDirectory
    {
        get {
            // Once cached, the path is returned without touching the file system. CreateDirectory
            // does nothing if the folder already exists.
            if (memoAppDir != string.Empty) {
                return memoAppDir;
            }
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appDataDir = Path.Combine(appDataPath, "WelbeTor");
            lock (memoAppDir) {
                Directory.CreateDirectory(appDataDir);
                memoAppDir = appDataDir;
            }
            return memoAppDir;
        }
    }

    public static string ApplicationVersion
    {
        get { return Settings.GetMemoizedAppSetting("Version"); }
    }

    public static string MicrosoftStoreUrl
    {
        get { return Settings.GetMemoizedAppSetting("MicrosoftStoreUrl"); }
    }

    public static string AppleStoreUrl
    {
        get { return Settings.GetMemoizedAppSetting("AppleStoreUrl"); }
    }

    public static string GooglePlayUrl
    {
        get { return Settings.GetMemoizedAppSetting("GooglePlayUrl"); }
    }

    public static string WebsiteHomeUrl
    {
        get { return Settings.GetMemoizedAppSetting("WebsiteHomeUrl"); }
    }

    public static string WebsiteBuyUrl
    {
        get { return Settings.GetMemoizedAppSetting("WebsiteBuyUrl"); }
    }

    public static string GithubPluginUrl
    {
        get { return Settings.GetMemoizedAppSetting("GithubPluginUrl"); }
    }

    /// <summary>
    /// Reads the resource named Welbetor.appsettings.json from this assembly and builds a fresh
    /// configuration on every call. A missing resource throws.
    /// </summary>
    public static IConfigurationRoot GetConfiguration()
    {
        var myAssembly = Assembly.GetExecutingAssembly();
        var names = myAssembly.GetManifestResourceNames();

        Stream jsonStream;
        jsonStream = myAssembly.GetManifestResourceStream("Welbetor.appsettings.json");
        if (jsonStream == null) {
            throw new Exception("missing appsettings.json");
        }

        var builder = new ConfigurationBuilder()
            .AddJsonStream(jsonStream);
        var configuration = builder.Build();
        
        return configuration;
    }

    /// <summary>
    /// Looks up ApplicationSettings:key on the first request and caches the result, including a
    /// null when the key is absent. Later reads skip the resource.
    /// </summary>
    private static string GetMemoizedAppSetting(string key)
    {
        if (!Settings.memoAppConfig.ContainsKey(key)) {
            var configuration = Settings.GetConfiguration();
            lock (Settings.memoAppConfig) {
                Settings.memoAppConfig.Add(key, configuration.GetSection("ApplicationSettings").GetSection(key).Value);
            }
        }

        return Settings.memoAppConfig[key];
    }

    /// <summary>
    /// A null result is not cached, so a missing service is looked up again on the next call.
    /// </summary>
    public static IUserLicense? GetUserLicense()
    {
        if (Settings.memoUserLicense == null) {
            Settings.memoUserLicense = ServiceHelper.Default?.GetService<IUserLicense>();
        }

        return Settings.memoUserLicense;
    }
}

public class ProjectCrawlSettings
{
    public double NetworkTimout { get; set; } = 15;

    public ProjectCrawlSettings()
    {
        this.CrawlDisallows = new List<ProjectCrawlSettingsDisallow>();
        this.CrawlHeaders = new List<ProjectCrawlSettingsHeader>();
    }

    public double CrawlDelay { get; set; }
    public bool DownloadAssetsWithoutContentLength { get; set; }
    private bool javascriptEnabled = false;

    /// <summary>
    /// Returns true only when the option is enabled and the license is not naggable. Serialization
    /// reads this getter, so saving under a naggable license stores false.
    /// </summary>
    public bool JavascriptEnabled
    {
        get {
            var userLicence = Settings.GetUserLicense();
            return javascriptEnabled && !userLicence.IsFeatureNaggable();
        }
        set { this.javascriptEnabled = value; }
    }

    private List<ProjectCrawlSettingsDisallow> crawlDisallows;

    /// <summary>
    /// Under a naggable license, or when unset, this returns a new empty list on each read.
    /// AddDisallow and RemoveDisallow then change only that throwaway list, and saving writes an
    /// empty list.
    /// </summary>
    public List<ProjectCrawlSettingsDisallow>? CrawlDisallows
    {
        get {
            var userLicence = Settings.GetUserLicense();
            if (crawlDisallows == null || userLicence.IsFeatureNaggable()) {
                return new List<ProjectCrawlSettingsDisallow>();
            }

            return crawlDisallows;
        }
        set { crawlDisallows = value; }
    }

    private List<ProjectCrawlSettingsHeader> crawlHeaders;

    /// <summary>
    /// Uses the same gating as CrawlDisallows, so headers added while naggable go into a temporary
    /// list and are not kept.
    /// </summary>
    public List<ProjectCrawlSettingsHeader>? CrawlHeaders
    {
        get {
            var userLicence = Settings.GetUserLicense();
            if (crawlHeaders == null || userLicence.IsFeatureNaggable()) {
                return new List<ProjectCrawlSettingsHeader>();
            }

            return crawlHeaders;
        }
        set { crawlHeaders = value; }
    }

    /// <summary>
    /// Empty or malformed JSON gives default settings. The JSON literal null deserializes to null.
    /// </summary>
    public static ProjectCrawlSettings Deserialize(string jsonString)
    {
        if (jsonString == string.Empty) {
            return new ProjectCrawlSettings();
        }

        try {
            var configuration = System.Text.Json.JsonSerializer.Deserialize<ProjectCrawlSettings>(jsonString);

            return configuration;
        }
        catch (System.Text.Json.JsonException jsonEx) {
            return new ProjectCrawlSettings();
        }
    }

    public static List<double> GetCrawlDelayOptions()
    {
        return new List<double> { 0, 0.25, 0.5, 1, 2, 3, 4, 5, 10 };
    }

    public static List<double> GetNetworkTimoutOptions()
    {
        return new List<double> { 5, 10, 15, 30, 45, 60, 90 };
    }

    public void AddHeader(string name, string value)
    {
        this.CrawlHeaders.Add(new ProjectCrawlSettingsHeader(name, value));
    }

    public void RemoveHeader(ProjectCrawlSettingsHeader header)
    {
        this.CrawlHeaders.Remove(header);
    }

    public void AddDisallow(string match, bool isRegex)
    {
        this.CrawlDisallows.Add(new ProjectCrawlSettingsDisallow(match, isRegex));
    }

    public void RemoveDisallow(ProjectCrawlSettingsDisallow disallow)
    {
        this.CrawlDisallows.Remove(disallow);
    }

    public bool IsCrawlable(Uri uri)
    {
        var isAllowed = true;
        foreach (var disallow in this.CrawlDisallows) {
            if (disallow.IsRegex) {
                System.Text.RegularExpressions.Regex? regex;
                try {
                    regex = new System.Text.RegularExpressions.Regex(disallow.Match);
                }
                catch (System.Text.RegularExpressions.RegexParseException ex) {
                    continue;
                }

                if (regex != null && regex.IsMatch(uri.AbsolutePath)) {
                    isAllowed = false;
                    break;
                }
            }
            else {
                if (uri.AbsoluteUri.Contains(disallow.Match)) {
                    isAllowed = false;
                    break;
                }
            }
        }

        return isAllowed;
    }

    /// <summary>
    /// Serializes through the getters, so the stored JSON reflects the license gating at save time.
    /// It sets the in-memory project's Settings and then passes the same string to UpdateField.
    /// </summary>
    public async System.Threading.Tasks.Task SaveConfiguration(Welbetor.Models.Project project)
    {
        if (project == null) {
            return;
        }

        var strConfiguration = System.Text.Json.JsonSerializer.Serialize(this);
        project.Settings = strConfiguration;

        await project.UpdateField("Settings", strConfiguration);
    }
}

/// <summary>
/// A disallow rule whose Match is a regex when IsRegex is set and a plain substring otherwise.
/// </summary>
public class ProjectCrawlSettingsDisallow
{
    public ProjectCrawlSettingsDisallow(string match, bool isRegex)
    {
        this.Match = match;
        this.IsRegex = isRegex;
    }

    public string Match { get; set; }
    public bool IsRegex { get; set; }
}

public class ProjectCrawlSettingsHeader
{
    public ProjectCrawlSettingsHeader(string name, string value)
    {
        this.Name = name;
        this.Value = value;
    }

    public string Name { get; set; }
    public string Value { get; set; }
}
