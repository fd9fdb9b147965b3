/*
 * Turns a completed crawl into a table of issue findings. Process checks the project and its
 * crawl, builds an IssueSink limited to the chosen categories and levels, and loads every
 * resource. It then streams the stored bodies once: robots.txt and internal sitemaps are kept as
 * text, and each eligible HTML page is scanned, checked and has its subresource addresses
 * collected. Those pieces feed a SiteIndex for the per-resource and whole-site checks, and the
 * sink's findings, in arrival order, become the rows.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Welbetor.Models;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// Runs the Issues list checks over a project's completed crawl: every stored HTML page is
/// scanned and checked, then every resource and the site as a whole, with robots.txt, the fetched
/// sitemaps and the linked services' data. One row per finding.
/// </summary>
public class IssuesListPlugin : PluginBase
{
    public override string Name => "issueslist";
    public override string PluginUrl => "/reports/issueslist/";
    public override string Title => "Issues List";
    public override string Category => "Utility";
    public override string Version => "2.0.0";
    public override string Author => "WelbeTor";
    public override string Synopsis => "Discover a broad array of technical issues.";
    public override string Description =>
        """
        The Issues List reads a completed crawl the way a search engine and a screen reader would, and lists what stands in their way: broken links and redirects, robots.txt and sitemap problems, missing or duplicate titles and descriptions, canonical and hreflang mistakes, invalid structured data, unlabelled controls, heavy pages and more.

        Each row names the issue, how serious it is, and the page it was found on. Hover an issue for what it means and how to fix it.

        Recrawl the project to pick up fixes. This plugin works on completed crawls only.
        """;

    /// <summary>Lowest first, so a descending sort on LEVEL puts the most serious issues first.</summary>
    private static readonly string[] levelRank =
        [.. Enum.GetValues<IssueLevel>().Select(level => level.ToString().ToLowerInvariant())];

    /// <summary>The categories to report; empty for all.</summary>
    public List<IssueCategory> Categories { get; set; } = [];

    /// <summary>The levels to report; empty for all.</summary>
    public List<IssueLevel> Levels { get; set; } = [];

    public uint PerPage { get; set; } = 20;

    /// <summary>
    /// Raised synchronously from Process with a stage message before each of its three stages.
    /// </summary>
    public event Action<string>? OnProgress;

    /// <summary>
    /// The enum member named <paramref name="name"/>, ignoring case, or null when none is.
    /// </summary>
    public static TEnum? ParseName<TEnum>(string name) where TEnum : struct, Enum =>
        Enum.TryParse(name, ignoreCase: true, out TEnum value) && Enum.IsDefined(value) ? value : null;

    /// <summary>A category by name, as the command line and MCP give it.</summary>
    public static IssueCategory ParseCategory(string name) =>
        ParseName<IssueCategory>(name) ?? throw new ArgumentException($"Unknown issue category: {name}");

    /// <summary>A level by name, as the command line and MCP give it.</summary>
    public static IssueLevel ParseLevel(string name) =>
        ParseName<IssueLevel>(name) ?? throw new ArgumentException($"Unknown issue level: {name}");

    /// <summary>
    /// Arguments missing from the object leave the current property values; names that
    /// ParseCategory or ParseLevel do not know throw ArgumentException.
    /// </summary>
    public override async Task<PluginResult> RunAsync(JsonObject arguments)
    {
        SetIfPresent<uint>(arguments, "project", v => ProjectId = v);
        SetIfPresent<uint>(arguments, "perpage", v => PerPage = v);
        SetListIfPresent(arguments, "categories", Categories, node => ParseCategory(node.GetValue<string>()));
        SetListIfPresent(arguments, "levels", Levels, node => ParseLevel(node.GetValue<string>()));
        return await Process();
    }

    public async Task<PluginResult> Process()
    {
        // LEVEL sorts by levelRank rather than alphabetically, so the level text written into each
        // row must match its lowercase names.
        var result = new PluginResult
        {
            Headings = ["ID", "LEVEL", "ISSUE", "CNT", "DETAIL", "URL", "KEY", "CATEGORY"],
            NumericHeadings = ["ID", "CNT"],
            RankedHeadings = new(StringComparer.OrdinalIgnoreCase) { ["LEVEL"] = levelRank },
        };

        Project? project = await new Models.Projects().GetById(ProjectId);
        if (project is null)
        {
            // Errors are returned in Extra with no rows rather than thrown.
            result.Extra["error"] = $"No project has the id {ProjectId}.";
            return result;
        }

        // A crawl still running, or one that stopped short, would report its missing pages as
        // issues.
        Models.Crawl? crawl = project.Crawl == 0 ? null : await new Crawls().GetById(project.Crawl);
        // A project whose Crawl is 0 skips the lookup and also ends up here.
        if (crawl is null || !crawl.Complete)
        {
            result.Extra["error"] = "The issues list runs on a completed crawl, and this project's crawl has not completed.";
            return result;
        }

        OnProgress?.Invoke("Indexing resources…");

        // An empty filter means every value. Example: with one category in Categories and Levels
        // empty, every catalog issue of that category is kept at any level, and the sink drops all
        // other issues.
        HashSet<IssueCategory> categories = Categories.Count > 0 ? [.. Categories] : [.. Enum.GetValues<IssueCategory>()];
        HashSet<IssueLevel> levels = Levels.Count > 0 ? [.. Levels] : [.. Enum.GetValues<IssueLevel>()];
        var sink = new IssueSink(IssuesListCatalog.All.Where(issue => categories.Contains(issue.Category) && levels.Contains(issue.Level)));

        List<ResourceInfo> resources = await IssuesListCrawl.LoadResources(project);

        OnProgress?.Invoke("Checking pages…");

        Uri seed = project.GetFirstValidUri();
        IReadOnlySet<string> projectHosts = new HashSet<string>(project.GetValidHosts(), StringComparer.OrdinalIgnoreCase);
        // The leading slash replaces the seed's path, so robots.txt is looked up at the root of
        // the seed's host.
        var robotsHref = new Uri(seed, "/robots.txt").AbsoluteUri;

        // Matched on exact Href text; if no resource matches, robotsFile stays null and the site
        // gets no SiteRobots.
        ResourceInfo? robotsFile = resources.FirstOrDefault(resource => resource.Href == robotsHref);
        string? robotsBody = null;
        List<KeyValuePair<ResourceInfo, string>> sitemaps = [];
        HashSet<string> imageUrls = new(StringComparer.Ordinal);
        HashSet<string> renderUrls = new(StringComparer.Ordinal);
        HashSet<string> assetUrls = new(StringComparer.Ordinal);

        // TryAdd keeps the first resource for a repeated id instead of throwing.
        Dictionary<uint, ResourceInfo> byId = [];
        foreach (ResourceInfo resource in resources)
            byId.TryAdd(resource.Id, resource);

        var scanner = new IssuesListScanner();
        // Each body goes to the first branch it fits and is then dropped. Only HTML pages that are
        // OK, not redirects, non-empty and with an absolute Url are scanned.
        await IssuesListCrawl.ReadBodies(project.Id, (id, body) =>
        {
            if (!byId.TryGetValue(id, out ResourceInfo? resource))
                return;

            if (resource == robotsFile)
            {
                robotsBody = body;
            }
            else if (resource.Type == ResourceType.Sitemap && !resource.External && resource.IsOk)
            {
                sitemaps.Add(new(resource, body));
            }
            else if (resource.IsHtmlPage && resource.IsOk && !resource.Redirect && !string.IsNullOrEmpty(body)
                && Uri.TryCreate(resource.Url, UriKind.Absolute, out Uri? pageUri))
            {
                // The scan is told whether the response headers carry hreflang; CheckPage reports
                // page findings into the sink, and its result is kept on the resource as Page.
                PageFacts facts = scanner.Scan(body, IssuesListChecks.HasHreflangHeader(resource.Headers));
                resource.Page = IssuesListChecks.CheckPage(resource, facts, pageUri, projectHosts, sink);

                // What the page loads, resolved the way the browser would.
                Uri baseUri = IssuesListChecks.TryResolve(pageUri, facts.BaseHref, out Uri resolvedBase) ? resolvedBase : pageUri;
                foreach (SubresourceFact subresource in facts.Subresources)
                {
                    if (!IssuesListChecks.TryResolve(baseUri, subresource.Url, out Uri target))
                        continue;

                    // Every resolved subresource counts as an asset, images also go to imageUrls,
                    // and scripts and stylesheets also go to renderUrls; subresources that do not
                    // resolve are skipped.
                    string url = IssuesListChecks.WithoutFragment(target);
                    assetUrls.Add(url);
                    if (subresource.Kind == SubresourceKind.Image)
                        imageUrls.Add(url);
                    else if (subresource.Kind is SubresourceKind.Script or SubresourceKind.Stylesheet)
                        renderUrls.Add(url);
                }
            }
        });

        OnProgress?.Invoke("Checking the site…");

        var auxiliary = new ResourcesAuxiliary();
        // Built after the body pass, because the robots body, the sitemaps and the URL sets are
        // only complete then. The robots body stays null when ResourcesFullText has no row for the
        // robots file.
        var site = new SiteIndex(resources, seed.AbsoluteUri, DateTimeOffset.UtcNow)
        {
            Robots = robotsFile is null ? null : new SiteRobots(robotsFile, robotsBody),
            Auxiliary = await auxiliary.FilterByProject(project.Id),
            AuxiliaryOrphans = await auxiliary.FilterOrphans(project.Id),
        };
        site.Sitemaps.AddRange(sitemaps);
        site.ImageUrls.UnionWith(imageUrls);
        site.RenderUrls.UnionWith(renderUrls);
        site.AssetUrls.UnionWith(assetUrls);

        // Resource checks run before site checks, so in the output their findings follow the page
        // findings and come before the site findings.
        foreach (ResourceInfo resource in site.Resources)
            IssuesListChecks.CheckResource(resource, site, sink);

        IssuesListChecks.CheckSite(site, sink);

        foreach (IssueFinding finding in sink.Findings)
        {
            // Findings with examples get their lead and items joined by Listing; plain findings
            // keep their Detail.
            string detail = finding.Examples is null
                ? finding.Detail
                : IssuesListChecks.Listing(finding.Detail, finding.Examples);

            // Level and category are lowercased, so LEVEL values match the names in levelRank.
            result.Rows.Add([
                finding.Resource.Id.ToString(CultureInfo.InvariantCulture),
                finding.Issue.Level.ToString().ToLowerInvariant(),
                finding.Issue.Title,
                finding.Count.ToString(CultureInfo.InvariantCulture),
                detail,
                finding.Resource.Href,
                finding.Issue.Key,
                finding.Issue.Category.ToString().ToLowerInvariant(),
            ]);
        }

        // Total counts every row produced.
        result.Total = (uint)result.Rows.Count;
        return result;
    }
}
