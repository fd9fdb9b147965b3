/*
 * Crawls a local test site built to hold one of each case and checks what the crawl stored. The
 * cases are plain pages, a page whose body names another charset, a redirect and a chain of them,
 * a missing page, an image, a feed, robots.txt and a sitemap. Resource rows are read back directly
 * from SQLite by Stored and also through the Resources and ResourcesRedirects models. The crawl's
 * own record and the plugin issues report are checked last.
 */
using Microsoft.Data.Sqlite;
using Welbetor.Models;
using Welbetor.Utils;
using Xunit;

namespace Welbetor.Tests;

public class CrawlerTests
{
    /// <summary>
    /// Reads every Resources row of the project with raw SQL, keyed by Href. The integer flag
    /// columns count as true when above zero, and the Collection column is cast to its enum.
    /// </summary>
    private static async Task<Dictionary<string, (int Status, bool Redirect, bool External, bool NoRobots, string Url, ResourceCollection Collection)>> Stored(uint project)
    {
        var rows = new Dictionary<string, (int, bool, bool, bool, string, ResourceCollection)>();
        using var connection = await Database.Instance.GetPooledConnection();
        using var command = Database.Instance.GetPooledCommand(connection, "SELECT Href, Status, Redirect, External, NoRobots, Url, Collection FROM Resources WHERE Project = @project;");
        command.Parameters.AddWithValue("@project", project);
        using SqliteDataReader reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            rows[reader.GetString(0)] = (reader.GetInt32(1), reader.GetInt32(2) > 0, reader.GetInt32(3) > 0, reader.GetInt32(4) > 0, reader.GetString(5), (ResourceCollection)reader.GetInt32(6));
        }
        return rows;
    }

    [Fact]
    public async Task CrawlStoresTheSiteAsItIs()
    {
        using TestSite site = new();
        site.Page("/", """<html><head><title>Home</title><link rel="alternate" type="application/rss+xml" href="/feed.xml"></head><body><a href="/about">About</a> <a href="/missing">Gone</a> <a href="/old">Old</a> <a href="/older">Older</a> <a href="/private/secret">Secret</a> <a href="http://external.invalid/page">Out</a><img src="/logo.png" alt="logo"></body></html>""")
            .Page("/about", """<html><head><meta http-equiv="Content-Type" content="text/html; charset=iso-8859-1"><title>About café</title></head><body><a href="/">Home</a></body></html>""")
            .Page("/new", """<html><head><title>New</title></head><body>moved here</body></html>""")
            .Page("/from-sitemap", """<html><head><title>Only in the sitemap</title></head><body>listed</body></html>""")
            .Page("/private/secret", "<title>Secret</title>")
            .Redirect("/old", "/new")
            .Redirect("/older", "/old")
            .Add("/logo.png", 200, "image/png", "PNG")
            .Add("/feed.xml", 200, "application/rss+xml", "<rss><channel><title>News</title></channel></rss>")
            .Add("/robots.txt", 200, "text/plain", "User-agent: *\nDisallow: /private/\n")
            .Add("/sitemap.xml", 200, "application/xml", $"""<?xml version="1.0"?><urlset xmlns="http://www.sitemaps.org/schemas/sitemap/0.9"><url><loc>{site.Root}from-sitemap</loc></url></urlset>""");

        // The sitemap must be enabled for /from-sitemap, which no page links to, to be crawled.
        // NoRobots makes the external link a row that is recorded but not requested.
        Project project = await site.Crawl("test site", configure: settings =>
        {
            settings.SitemapEnabled = true;
            settings.ExternalPageHandling = ProjectExternalPageHandling.NoRobots;
        });
        var stored = await Stored(project.Id);

        Assert.Equal(200, stored[site.Url("/").AbsoluteUri].Status);
        Assert.Equal(200, stored[site.Url("/about").AbsoluteUri].Status);
        // /missing is linked from the home page but never added to the test site, and it is stored
        // with 404.
        Assert.Equal(404, stored[site.Url("/missing").AbsoluteUri].Status);
        var redirected = stored[site.Url("/old").AbsoluteUri];
        Assert.True(redirected.Redirect);
        // Url holds where the redirect lands, here /new, while the key stays the requested /old.
        Assert.Equal(site.Url("/new").AbsoluteUri, redirected.Url);
        Assert.Equal(ResourceCollection.Asset, stored[site.Url("/logo.png").AbsoluteUri].Collection);
        // The feed named by a link element's href is crawled.
        Assert.Equal(200, stored[site.Url("/feed.xml").AbsoluteUri].Status);
        // A page sent as UTF-8 keeps its text, whatever charset its body names.
        Assert.Equal("About café", (await new Resources().GetByHref(project.Id, site.Url("/about").AbsoluteUri))!.Name);
        // The sitemap is honoured: a page only it lists is crawled.
        Assert.Equal(200, stored[site.Url("/from-sitemap").AbsoluteUri].Status);
        // robots.txt is honoured: the disallowed page is recorded, never requested.
        Assert.True(stored[site.Url("/private/secret").AbsoluteUri].NoRobots);
        Assert.DoesNotContain("GET /private/secret", site.Requested);
        // The external link is recorded as not requested, as the project's setting says.
        var external = stored["http://external.invalid/page"];
        Assert.True(external.External && external.NoRobots);

        Crawl crawl = await project.GetCrawl();
        Assert.True(crawl.Complete);
        Assert.Contains("starting new crawl", crawl.Log);
        var counts = System.Text.Json.Nodes.JsonNode.Parse(crawl.Report)!["detail"]!["counts"]!;
        Assert.Equal(5, (int)counts["pageInternalOk"]!);
        // The two internal redirects are /old and /older.
        Assert.Equal(2, (int)counts["pageInternalRedirect"]!);

        // A redirect's hops are the addresses passed through before it landed: one hop is an
        // internal redirect, two a chain, and neither a loop.
        var older = await new Resources().GetByHref(project.Id, site.Url("/older").AbsoluteUri);
        var chain = await new ResourcesRedirects().FilterByResources([older!.Id]);
        // /older goes to /old and then to /new, so its hops are /older and /old, with the landing
        // address /new left out.
        Assert.Equal([site.Url("/older"), site.Url("/old")], chain.Values.Single().Select(hop => hop.Url));
        // The issues list is limited to the crawl category. Each row's cells are joined into one
        // string so that an issue code and its URL can be matched together.
        var (issues, _) = await Welbetor.ViewModels.PluginViewModels.PluginReportRunner.RunAsync(new() { Report = "issueslist", ProjectId = project.Id, Categories = ["crawl"] });
        var found = issues.Rows.Select(row => string.Join(" ", row)).ToList();
        Assert.Contains(found, row => row.Contains("crawl.links.internal_redirect") && row.Contains(site.Url("/old").AbsoluteUri));
        Assert.Contains(found, row => row.Contains("crawl.redirect.chain") && row.Contains(site.Url("/older").AbsoluteUri));
        // No address repeats along /older, /old, /new, so no loop may be reported.
        Assert.DoesNotContain(found, row => row.Contains("crawl.redirect.loop"));
    }
}
