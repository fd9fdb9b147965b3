using System.Text.Json.Nodes;
using Welbetor.Models;
using Welbetor.ViewModels;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// The view models as the command line reaches them through ViewModels.Api: searching a crawled
/// site and listing its crawls.
/// </summary>
public class ViewModelTests
{
    // Home links to every page; /missing answers 404, the logo is an asset.
    private static TestSite Site()
    {
        TestSite site = new();
        site.Page("/", """<html><head><title>Home</title></head><body><a href="/about">About</a> <a href="/blog/post-one">One</a> <a href="/blog/post-two">Two</a> <a href="/missing">Gone</a><img src="/logo.png" alt="logo"></body></html>""")
            .Page("/about", """<html><head><title>About us</title></head><body><p>Who we are.</p><a href="/">Home</a></body></html>""")
            .Page("/blog/post-one", """<html><head><title>Post one</title></head><body><h1>First</h1><p>Crawling, at length.</p></body></html>""")
            .Page("/blog/post-two", """<html><head><title>Post two</title></head><body><h1>Second</h1><p>Indexing, briefly.</p></body></html>""")
            .Add("/logo.png", 200, "image/png", "PNG");
        return site;
    }

    private static List<string> Urls(JsonObject answer) =>
        [.. answer["results"]!.AsArray().Select(row => new Uri(row!["url"]!.GetValue<string>()).AbsolutePath)];

    private static Task<JsonObject> Resources(uint project, string query, string sort = "url", uint offset = 0, uint perpage = 100)
    {
        var (field, direction) = SearchSortHelper.GetSortableSplitProperties(sort);
        return new Api().GetResources(string.Empty, project, query, "any", false, false, ["name", "status", "type"], offset, perpage, field, direction);
    }

    [Fact]
    public async Task GetResourcesAnswersFieldQueriesWithTheRightRowsSortAndPages()
    {
        using TestSite site = Site();
        Project project = await site.Crawl("search site");

        JsonObject missing = await Resources(project.Id, "status:404");
        Assert.Equal(["/missing"], Urls(missing));
        Assert.Equal(404, missing["results"]![0]!["status"]!.GetValue<int>());

        // NOT over a group is every term negated; AND binds before OR.
        Assert.Equal(["/", "/blog/post-one", "/blog/post-two"], Urls(await Resources(project.Id, "type:html AND NOT (url:about OR status:404)")));
        Assert.Equal(["/about", "/blog/post-one"], Urls(await Resources(project.Id, "url:about OR url:blog AND content:crawling")));
        Assert.Equal(["/logo.png"], Urls(await Resources(project.Id, "NOT type:html")));
        Assert.Equal(["/blog/post-two"], Urls(await Resources(project.Id, "title:\"post two\"")));

        // Sorted by url descending, one a page: the second page holds the second row.
        JsonObject page = await Resources(project.Id, "url:blog", "-url", offset: 1, perpage: 1);
        Assert.Equal(["/blog/post-one"], Urls(page));
        Assert.Equal(2u, page["results"]![0]!["result"]!.GetValue<uint>());
        Assert.Equal(2, page["__meta__"]!["results"]!["total"]!.GetValue<int>());
        Assert.Equal(0, page["__meta__"]!["results"]!["pagination"]!["previousOffset"]!.GetValue<int>());
        Assert.Null(page["__meta__"]!["results"]!["pagination"]!["nextOffset"]);
        Assert.Equal("-url", page["__meta__"]!["request"]!["arguments"]!["sort"]!.GetValue<string>());

        // A query that can't be read (a comparator on a text field) matches nothing, not
        // everything.
        Assert.Empty(Urls(await Resources(project.Id, "name:>5")));
        Assert.Equal(6, (await Resources(project.Id, string.Empty))["__meta__"]!["results"]!["total"]!.GetValue<int>());
        // yes on a yes/no field means yes: none of these resources has search data.
        Assert.Equal(6, (await Resources(project.Id, "NOT search.data: yes"))["__meta__"]!["results"]!["total"]!.GetValue<int>());
    }

    [Fact]
    public async Task GetCrawlsListsTheCrawlWithItsReport()
    {
        using TestSite site = Site();
        Project project = await site.Crawl("crawled site");

        JsonObject crawls = await new Api().GetCrawls(string.Empty, project.Id, CrawlCompleteStatus.Complete, ["report", "created"]);
        JsonNode crawl = Assert.Single(crawls["results"]!.AsArray())!;
        Assert.Equal(project.Crawl, crawl["id"]!.GetValue<uint>());
        Assert.True(crawl["complete"]!.GetValue<bool>());
        Assert.NotEmpty(crawl["report"]!.AsObject());
        Assert.Equal("-created", crawls["__meta__"]!["request"]!["arguments"]!["sort"]!.GetValue<string>());
        Assert.Contains(project.Crawl, (await new Api().GetCrawls(string.Empty, project.Id, CrawlCompleteStatus.Any, []))["results"]!.AsArray().Select(row => row!["id"]!.GetValue<uint>()));
    }
}
