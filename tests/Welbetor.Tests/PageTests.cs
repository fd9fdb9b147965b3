using Bunit;
using Welbetor.Models;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// Each window page at its route, rendered in the app's layout with the services the app registers
/// (AppWindow), driven through its main action on a site of its own.
/// </summary>
public class PageTests
{
    private static readonly TimeSpan Crawling = TimeSpan.FromSeconds(30);

    private static TestSite Site()
    {
        TestSite site = new();
        site.Page("/", """<html><head><title>Garden home</title></head><body><h1>Garden</h1><p>Tomatoes and seeds.</p><a href="/about">About</a> <a href="/old">Old</a> <a href="/missing">Gone</a><img src="/logo.png" alt="logo"></body></html>""")
            .Page("/about", """<html><head><title>About the garden</title></head><body><p>Who grows the tomatoes.</p><a href="/">Home</a></body></html>""")
            .Redirect("/old", "/about")
            .Add("/logo.png", 200, "image/png", "PNG");
        return site;
    }

    private static async Task<Project> Uncrawled(TestSite site, string name)
    {
        TestServices.Register();
        return (await new Projects().GetOrCreate(name, ProjectType.CrawledUrl, site.Root.AbsoluteUri))!;
    }

    [Fact]
    public async Task CrawlerPageStartsTheCrawlSavesItsSettingsAndReindexes()
    {
        using TestSite site = Site();
        Project project = await Uncrawled(site, "crawler page site");
        using AppWindow window = new();

        // A project never crawled starts at once; its counts and log follow the crawl.
        var page = window.Open<Welbetor.Pages.Crawler>($"/crawler/{project.Id}/", ("ProjectId", (int)project.Id));
        page.WaitForAssertion(() =>
        {
            Assert.StartsWith("Completed", page.FindAll(".content__main__crawler__status__content__group__value")[0].TextContent);
            Assert.Equal("5 (4 pages, 1 asset)", page.FindAll(".content__main__crawler__status__content__group__value")[1].TextContent);
        }, Crawling);
        Assert.Contains(page.FindAll("#logScrollContent span"), line => line.TextContent.Contains("crawl complete"));

        // The settings panel saves each change to the project, and holds its linked services.
        page.Find("button[title='Crawler Settings']").Click();
        Assert.True(page.HasComponent<LinkedServices>());
        await page.Find("#crawlDelay").ChangeAsync(new Microsoft.AspNetCore.Components.ChangeEventArgs { Value = "0.25" });
        Assert.Equal(0.25, (await new Projects().GetById(project.Id))!.SettingsObject.CrawlDelay);

        // Reindex asks first, then crawls the site again from scratch.
        int fetched = site.Requested.Count(request => request == "GET /about");
        page.FindAll("button").Single(button => button.TextContent == "Reindex").Click();
        page.FindAll("button").Single(button => button.TextContent == "Do it.").Click();
        page.WaitForAssertion(() => Assert.True(site.Requested.Count(request => request == "GET /about") > fetched), Crawling);
        page.WaitForAssertion(() => Assert.StartsWith("Completed", page.FindAll(".content__main__crawler__status__content__group__value")[0].TextContent), Crawling);
    }
}
