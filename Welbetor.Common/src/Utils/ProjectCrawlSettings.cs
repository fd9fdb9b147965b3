/*
 * Holds a project's crawl configuration, which is stored as JSON in the project's Settings field.
 * Internal fields hold the stored values under fixed JSON names. The public JsonIgnore properties
 * read those fields back through the user license, so an unsupported feature reads as off, zero or
 * empty, and through defaults chosen by project type. Deserialize builds an instance and then
 * calls UpdateProjectDefaults, and SaveConfiguration writes the serialized form back. IsCrawlable
 * and GetSitemapUri apply the disallow rules and the sitemap path, and NormalizeSitemapUrl reduces
 * user input to a rooted path and query.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Welbetor.Auxiliary;
using Welbetor.Models;

namespace Welbetor.Utils;

/// <summary>
/// One crawl exclusion: a plain substring tested against the whole absolute URI, or a regex tested
/// against the path only, as IsCrawlable applies them.
/// </summary>
public class ProjectCrawlSettingsDisallow
{
    /// <summary>
    /// Built lazily by GetCompiledRegex and reused; it is private, so it is not serialized.
    /// </summary>
    private Regex? _compiledRegex;

    public ProjectCrawlSettingsDisallow()
    {
        Match = string.Empty;
        IsRegex = false;
    }

    public ProjectCrawlSettingsDisallow(string match, bool isRegex)
    {
        Match = match;
        IsRegex = isRegex;
    }

    public string Match { get; set; }
    public bool IsRegex { get; set; }

    /// <summary>
    /// Bounds every regex built here; IsCrawlable treats a match timeout as no match.
    /// </summary>
    public static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

    // Null when the pattern is usable, otherwise the .NET parse/safety rejection.
    public static string? RegexError(string pattern)
    {
        // Runs before parsing, so a flagged pattern returns a message even when its syntax is
        // valid.
        if (SelectorMatcher.HasCatastrophicBacktracking(pattern))
        {
            return "it's flagged for catastrophic backtracking, it could stall a crawl";
        }

        try
        {
            // The Regex is built only to check the parse and is then discarded; invalid syntax
            // throws ArgumentException, whose message is returned.
            _ = new Regex(pattern, RegexOptions.None, MatchTimeout);
            return null;
        }
        catch (ArgumentException e)
        {
            return e.Message;
        }
    }

    public Regex? GetCompiledRegex()
    {
        if (!IsRegex)
        {
            return null;
        }

        // Compiled once per instance; changing Match or IsRegex afterwards does not rebuild it.
        if (_compiledRegex == null)
        {
            try
            {
                _compiledRegex = new Regex(Match, RegexOptions.Compiled, MatchTimeout);
            }
            catch (ArgumentException)
            {
                // An unparsable pattern returns null and nothing is cached, so each later call
                // tries again; IsCrawlable then skips the rule.
                return null;
            }
        }

        return _compiledRegex;
    }
}

public class ProjectCrawlSettingsHeader(string name, string value)
{
    public string Name { get; set; } = name;
    public string Value { get; set; } = value;
}

public class ProjectCrawlSettings
{
    /// <summary>
    /// Seconds, as in GetNetworkTimeoutOptions; it also caps the JavaScript post-render wait.
    /// </summary>
    public double NetworkTimeout { get; set; } = 15;
    public double CrawlDelay { get; set; } = 0;
    public const string DefaultSitemapUrl = "/sitemap.xml";

    /// <summary>
    /// These JsonInclude fields hold the raw stored values, and the public properties of the same
    /// names are JsonIgnore and only add defaults and license checks on read. Unknown here means no
    /// explicit choice, resolved from the project-type defaults.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("AssetHandling")]
    internal ProjectAssetHandling assetHandling = ProjectAssetHandling.Unknown;

    [JsonInclude]
    [JsonPropertyName("ExternalPageHandling")]
    internal ProjectExternalPageHandling externalPageHandling = ProjectExternalPageHandling.Unknown;

    [JsonInclude]
    [JsonPropertyName("JavascriptTimeoutPostRendered")]
    internal double javascriptTimeoutPostRendered = 10;

    [JsonInclude]
    [JsonPropertyName("JavascriptEnabled")]
    internal bool javascriptEnabled = false;

    [JsonInclude]
    [JsonPropertyName("FollowRelNoFollow")]
    internal bool followRelNoFollow = false;

    [JsonInclude]
    [JsonPropertyName("IndexMetaNoRobots")]
    internal bool indexMetaNoRobots = false;

    /// <summary>
    /// Nullable, so a stored file without this key reads as disabled; SitemapEnabled requires
    /// exactly true.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("SitemapEnabled")]
    internal bool? sitemapEnabled;

    [JsonInclude]
    [JsonPropertyName("CrawlDisallows")]
    internal List<ProjectCrawlSettingsDisallow>? crawlDisallows;

    [JsonInclude]
    [JsonPropertyName("CrawlHeaders")]
    internal List<ProjectCrawlSettingsHeader>? crawlHeaders;

    /// <summary>
    /// Unknown, the enum default when the key is absent, is read as Standard by CrawlThreadModel.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("CrawlThreadModel")]
    internal ProjectCrawlThreadModel crawlThreadModel;

    /// <summary>
    /// Fallbacks used when the stored handling is Unknown; they are not serialized and are
    /// recomputed from the project type by the constructor and UpdateProjectDefaults.
    /// </summary>
    private ProjectAssetHandling defaultAssetHandling = ProjectAssetHandling.Get;
    private ProjectExternalPageHandling defaultExternalPageHandling = ProjectExternalPageHandling.Get;
    private bool sitemapSupported = true;
    /// <summary>
    /// Holds a normalized rooted path and query; the setter keeps the previous value when
    /// normalization returns null.
    /// </summary>
    private string sitemapUrl = DefaultSitemapUrl;

    public string SearchProperty { get; set; } = string.Empty;
    public string AnalyticsProperty { get; set; } = string.Empty;

    [JsonInclude]
    [JsonPropertyName("RewriteUrlArguments")]
    internal string rewriteUrlArguments = string.Empty;

    public string AnalyticsUrl { get; set; } = string.Empty;

    public ProjectCrawlSettings()
    {
        // Set through the setters, so the stored lists are non-null on a fresh instance even when
        // the license hides them.
        CrawlDisallows = [];
        CrawlHeaders = [];
    }

    public ProjectCrawlSettings(Project project) : this()
    {
        if (project == null)
        {
            return;
        }

        // Project types other than these two keep the field initializers, which match CrawledUrl.
        switch (project.Type)
        {
            case ProjectType.CrawledUrl:
            {
                defaultAssetHandling = ProjectAssetHandling.Get;
                defaultExternalPageHandling = ProjectExternalPageHandling.Get;
                sitemapSupported = true;
                break;
            }
            case ProjectType.CrawledList:
            {
                defaultAssetHandling = ProjectAssetHandling.Ignore;
                defaultExternalPageHandling = ProjectExternalPageHandling.Ignore;
                sitemapSupported = false;
                break;
            }
        }
    }

    [JsonIgnore]
    public bool FollowRelNoFollow
    {
        get
        {
            IUserLicense license = Settings.GetUserLicense()!;
            // True only when both the stored flag and the license allow it; the stored flag itself
            // is left unchanged.
            return followRelNoFollow && license.Supports(AppFeature.FollowRelNoFollow);
        }
        set => followRelNoFollow = value;
    }

    [JsonIgnore]
    public bool IndexMetaNoRobots
    {
        get
        {
            IUserLicense license = Settings.GetUserLicense()!;
            return indexMetaNoRobots && license.Supports(AppFeature.IndexMetaNoRobots);
        }
        set => indexMetaNoRobots = value;
    }

    [JsonIgnore]
    public bool SitemapEnabled
    {
        // False for list projects even when enabled, because sitemapSupported is false for them.
        get => sitemapSupported && sitemapEnabled == true;
        set => sitemapEnabled = value;
    }

    public string SitemapUrl
    {
        get => sitemapUrl;
        // Normalized without a project URI, so an absolute URL returns null and the old value is
        // kept, while "maps/site.xml" becomes "/maps/site.xml".
        set => sitemapUrl = NormalizeSitemapUrl(value, null) ?? sitemapUrl;
    }

    [JsonIgnore]
    public string RewriteUrlArguments
    {
        get
        {
            IUserLicense license = Settings.GetUserLicense()!;
            return license.Supports(AppFeature.UrlRewrites) ? rewriteUrlArguments : string.Empty;
        }
        // The stored value is capped at 1000 characters; the getter returns empty without the
        // UrlRewrites feature.
        set => rewriteUrlArguments = value.Length > 1000 ? value[..1000] : value;
    }

    public SearchType SearchType { get; set; }
    public bool SearchInspect { get; set; }
    public AnalyticsType AnalyticsType { get; set; }

    public const int DefaultAuxiliaryDays = 30;

    private int searchDays = DefaultAuxiliaryDays;
    private int analyticsDays = DefaultAuxiliaryDays;

    public int SearchDays
    {
        get => searchDays;
        set => searchDays = ClampAuxiliaryDays(value);
    }

    public int AnalyticsDays
    {
        get => analyticsDays;
        set => analyticsDays = ClampAuxiliaryDays(value);
    }

    private static int ClampAuxiliaryDays(int days)
    {
        // Only values from GetAuxiliaryDaysOptions are kept; for example 60 becomes 30, while 90
        // stays 90.
        return GetAuxiliaryDaysOptions().Contains(days) ? days : DefaultAuxiliaryDays;
    }

    public int GetDocumentThreadCount()
    {
        // Reads the CrawlThreadModel property, so license and crawl-delay adjustments apply;
        // Gentle, Single and any other value get one document thread.
        return CrawlThreadModel switch
        {
            ProjectCrawlThreadModel.Standard => 2,
            ProjectCrawlThreadModel.Turbo => 4,
            _ => 1
        };
    }

    public int GetTotalThreadCount()
    {
        // For example Standard with a CrawlDelay of 0.5 reads as Gentle, giving 4 threads in total
        // and 1 document thread.
        return CrawlThreadModel switch
        {
            ProjectCrawlThreadModel.Turbo => 10,
            ProjectCrawlThreadModel.Standard => 8,
            ProjectCrawlThreadModel.Gentle => 4,
            _ => 1
        };
    }

    public void UpdateProjectDefaults(Project project)
    {
        // An explicit stored choice wins; only Unknown takes the project-type default.
        if (assetHandling == ProjectAssetHandling.Unknown)
        {
            defaultAssetHandling = project.Type == ProjectType.CrawledUrl ? ProjectAssetHandling.Get : ProjectAssetHandling.Ignore;
        }

        if (externalPageHandling == ProjectExternalPageHandling.Unknown)
        {
            defaultExternalPageHandling =
                project.Type == ProjectType.CrawledUrl ? ProjectExternalPageHandling.Get : ProjectExternalPageHandling.Ignore;
        }

        // Unlike the constructor, this turns sitemap support off for every type except CrawledUrl.
        sitemapSupported = project.Type == ProjectType.CrawledUrl;
    }

    [JsonIgnore]
    public ProjectExternalPageHandling ExternalPageHandling
    {
        // Reads fall back to the project-type default, and writes store the value as given, so
        // writing Unknown brings the fallback back.
        get => externalPageHandling == ProjectExternalPageHandling.Unknown ? defaultExternalPageHandling : externalPageHandling;
        set => externalPageHandling = value;
    }

    [JsonIgnore]
    public ProjectAssetHandling AssetHandling
    {
        get => assetHandling == ProjectAssetHandling.Unknown ? defaultAssetHandling : assetHandling;
        set => assetHandling = value;
    }

    /// <summary>
    /// Whether assets sent without a Content-Length are downloaded to measure them, which is what
    /// the GetPlus asset handling adds to Get.
    /// </summary>
    [JsonIgnore]
    public bool DownloadAssetsWithoutContentLength
    {
        // Setting false writes Get, replacing whatever handling was set before, including Ignore
        // or NoRobots.
        get => AssetHandling == ProjectAssetHandling.GetPlus;
        set => AssetHandling = value ? ProjectAssetHandling.GetPlus : ProjectAssetHandling.Get;
    }

    [JsonIgnore]
    public ProjectCrawlThreadModel CrawlThreadModel
    {
        get
        {
            // An unset model reads as Standard, and so goes through the crawl delay check below.
            ProjectCrawlThreadModel threadModel = crawlThreadModel;
            if (threadModel == ProjectCrawlThreadModel.Unknown)
            {
                threadModel = ProjectCrawlThreadModel.Standard;
            }

            IUserLicense license = Settings.GetUserLicense()!;
            // Turbo without the TurboThreads feature drops to Standard, which the next step can
            // turn into Gentle.
            if (threadModel == ProjectCrawlThreadModel.Turbo && !license.Supports(AppFeature.TurboThreads))
            {
                threadModel = ProjectCrawlThreadModel.Standard;
            }

            // Any positive delay turns Standard into Gentle, while Turbo and Single stay
            // unchanged. For example, stored Turbo with no license and a delay of 1 becomes
            // Standard and then Gentle.
            return threadModel == ProjectCrawlThreadModel.Standard && CrawlDelay > 0
                ? ProjectCrawlThreadModel.Gentle
                : threadModel;
        }
        set => crawlThreadModel = value;
    }

    [JsonIgnore]
    public bool JavascriptEnabled
    {
        get
        {
            IUserLicense license = Settings.GetUserLicense()!;
            return javascriptEnabled && license.Supports(AppFeature.JavascriptRendering);
        }
        set => javascriptEnabled = value;
    }

    [JsonIgnore]
    public double JavascriptTimeoutPostRendered
    {
        get
        {
            IUserLicense license = Settings.GetUserLicense()!;
            // Zero when the stored value is not positive or JavaScript rendering is not licensed;
            // otherwise capped at NetworkTimeout, so 30 with a 15-second timeout gives 15.
            return javascriptTimeoutPostRendered > 0 && license.Supports(AppFeature.JavascriptRendering)
                ? Math.Min(javascriptTimeoutPostRendered, NetworkTimeout)
                : 0;
        }
        set => javascriptTimeoutPostRendered = value;
    }

    [JsonIgnore]
    public List<ProjectCrawlSettingsDisallow> CrawlDisallows
    {
        get
        {
            IUserLicense license = Settings.GetUserLicense()!;
            // Without the feature, a new empty list is returned, and changes made to it through
            // AddDisallow or RemoveDisallow are not kept.
            return crawlDisallows == null || !license.Supports(AppFeature.CrawlDisallows)
                ? [] : crawlDisallows;
        }
        set => crawlDisallows = value;
    }

    [JsonIgnore]
    public List<ProjectCrawlSettingsHeader> CrawlHeaders
    {
        get
        {
            IUserLicense license = Settings.GetUserLicense()!;
            // Same rule as CrawlDisallows; StoredCrawlHeaders reaches the stored list whatever the
            // license.
            return crawlHeaders == null || !license.Supports(AppFeature.CrawlHeaders)
                ? [] : crawlHeaders;
        }
        set => crawlHeaders = value;
    }

    // Raw store accessor, bypassing the license gate on CrawlHeaders above.
    internal List<ProjectCrawlSettingsHeader> StoredCrawlHeaders => crawlHeaders ??= [];

    public static ProjectCrawlSettings Deserialize(string jsonString, Project project)
    {
        // An empty string gives type-based defaults without parsing; whitespace or other invalid
        // JSON reaches the catch and gives the same result.
        if (jsonString == string.Empty)
        {
            return new ProjectCrawlSettings(project);
        }

        try
        {
            // The parameterless constructor runs first, so lists absent from the JSON stay empty.
            // A JSON literal null deserializes to null and falls back to new settings.
            ProjectCrawlSettings projectSettings = JsonSerializer.Deserialize(jsonString, ProjectCrawlSettingsContext.Default.ProjectCrawlSettings)
                                                   ?? new ProjectCrawlSettings(project);
            // Needed because deserialization goes through the parameterless constructor, whose
            // defaults assume a CrawledUrl project.
            projectSettings.UpdateProjectDefaults(project);
            return projectSettings;
        }
        catch (JsonException)
        {
            return new ProjectCrawlSettings(project);
        }
    }

    public static List<double> GetCrawlDelayOptions()
    {
        return [0, 0.25, 0.5, 1, 2, 3, 4, 5, 10];
    }

    public static List<ProjectType> GetProjectTypes()
    {
        return [ProjectType.CrawledUrl, ProjectType.CrawledList];
    }

    public static List<ProjectCrawlThreadModel> GetThreadModelOptions()
    {
        return [ProjectCrawlThreadModel.Single, ProjectCrawlThreadModel.Gentle, ProjectCrawlThreadModel.Standard, ProjectCrawlThreadModel.Turbo];
    }

    public static List<double> GetJavascriptIdleNetworkOptions()
    {
        return [0, 0.25, 0.5, 1, 2, 3, 4, 5, 10, 15, 30, 45, 60];
    }

    // options marked Default will be set to the project's custom type during deserialization
    public static List<ProjectExternalPageHandling> GetExternalPageHandlingOptions()
    {
        return [ProjectExternalPageHandling.Ignore, ProjectExternalPageHandling.NoRobots, ProjectExternalPageHandling.Get];
    }

    public static List<ProjectAssetHandling> GetAssetHandlingOptions()
    {
        return [ProjectAssetHandling.Ignore, ProjectAssetHandling.NoRobots, ProjectAssetHandling.Get, ProjectAssetHandling.GetPlus];
    }

    public static List<int> GetAuxiliaryDaysOptions()
    {
        // Includes DefaultAuxiliaryDays, so the ClampAuxiliaryDays fallback is always one of the
        // listed options.
        return [7, 28, DefaultAuxiliaryDays, 90, 180, 365];
    }

    public static List<double> GetNetworkTimeoutOptions()
    {
        return [5, 10, 15, 30, 45, 60, 90];
    }

    public void AddHeader(string name, string value)
    {
        // Goes through the license-checked getter; see CrawlHeaders.
        CrawlHeaders.Add(new ProjectCrawlSettingsHeader(name, value));
    }

    public void RemoveHeader(ProjectCrawlSettingsHeader header)
    {
        // Removes by reference, since the header class defines no Equals.
        CrawlHeaders.Remove(header);
    }

    public void AddDisallow(string match, bool isRegex)
    {
        CrawlDisallows.Add(new ProjectCrawlSettingsDisallow(match, isRegex));
    }

    public void RemoveDisallow(ProjectCrawlSettingsDisallow disallow)
    {
        CrawlDisallows.Remove(disallow);
    }

    public bool IsCrawlable(Uri uri)
    {
        // The first matching rule decides, and an empty list makes every URI crawlable.
        foreach (ProjectCrawlSettingsDisallow disallow in CrawlDisallows)
        {
            if (disallow.IsRegex)
            {
                Regex? compiledRegex = disallow.GetCompiledRegex();
                try
                {
                    if (compiledRegex != null && compiledRegex.IsMatch(uri.AbsolutePath))
                    {
                        return false;
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    // A backtracking pattern can stall, and stopping a crawl on an
                    // uncancellable match isn't possible - this page just isn't disallowed.
                }

                continue;
            }

            if (uri.AbsoluteUri.Contains(disallow.Match))
            {
                return false;
            }
        }

        return true;
    }

    // Where the sitemap check probes, or null when the project has sitemaps
    // disabled - enablement is the setting's job, not the caller's.
    public Uri? GetSitemapUri(Uri projectUri)
    {
        return SitemapEnabled && Uri.TryCreate(projectUri, SitemapUrl, out Uri? uri) ? uri : null;
    }

    public static string? NormalizeSitemapUrl(string? input, Uri? projectUri)
    {
        string sitemapUrl = input?.Trim() ?? string.Empty;
        if (sitemapUrl == string.Empty)
        {
            return DefaultSitemapUrl;
        }

        // The leading-slash test comes first because a rooted path can parse as an absolute file
        // URI on Unix. An absolute URL is accepted only with an http or https scheme and the
        // project's host, and only its path and query are kept.
        if (!sitemapUrl.StartsWith('/') && Uri.TryCreate(sitemapUrl, UriKind.Absolute, out Uri? absolute))
        {
            if (projectUri == null || absolute.Scheme != Uri.UriSchemeHttp && absolute.Scheme != Uri.UriSchemeHttps
                || !string.Equals(absolute.Host, projectUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            sitemapUrl = absolute.PathAndQuery;
        }
        else if (!sitemapUrl.StartsWith('/'))
        {
            // A bare host prefix is stripped, so with host site.com, "site.com/map.xml" becomes
            // "/map.xml"; anything else is rooted, so "map.xml" becomes "/map.xml".
            sitemapUrl = projectUri != null && sitemapUrl.StartsWith($"{projectUri.Host}/", StringComparison.OrdinalIgnoreCase)
                ? sitemapUrl[projectUri.Host.Length..]
                : "/" + sitemapUrl;
        }

        // Resolving against a fixed base collapses dot segments, so "/a/../b.xml" becomes
        // "/b.xml". A result on another host, such as from "//other/x", returns null.
        Uri base_ = new("https://sitemap.invalid/");
        if (!Uri.TryCreate(base_, sitemapUrl, out Uri? killDotSegments) || killDotSegments.Host != base_.Host)
        {
            return null;
        }

        return killDotSegments.PathAndQuery;
    }

    public async Task SaveConfiguration(Project project)
    {
        if (project == null)
        {
            return;
        }

        // Writes only the JsonInclude fields and the public properties not marked JsonIgnore, so
        // license checks never change the stored values.
        string json = JsonSerializer.Serialize(this, ProjectCrawlSettingsContext.Default.ProjectCrawlSettings);
        project.Settings = json;
        // The in-memory project and its stored Settings field both receive the same JSON.
        await project.UpdateField("Settings", json);
    }
}

[JsonSerializable(typeof(ProjectCrawlSettings))]
public partial class ProjectCrawlSettingsContext : JsonSerializerContext;
