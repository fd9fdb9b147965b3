using System.Net;
using Microsoft.Data.Sqlite;
using Welbetor.Models;
using Welbetor.Utils;
using Xunit;

namespace Welbetor.Tests;

public class DataLayerTests
{
    private static async Task<long> Count(string table, uint project)
    {
        using var connection = await Database.Instance.GetPooledConnection();
        using var command = Database.Instance.GetPooledCommand(connection, $"SELECT COUNT(*) FROM {table} WHERE Project = @project;");
        command.Parameters.AddWithValue("@project", project);
        return (long)(await command.ExecuteScalarAsync())!;
    }

    [Fact]
    public async Task ListProjectKeepsItsUrlsSettingsAndDeletesWithItsData()
    {
        Assert.True(Database.DatabaseFile.StartsWith(TestHome.Path), Database.DatabaseFile + " " + TestHome.Path);

        Project project = (await new Projects().GetOrCreate("two sites", ProjectType.CrawledList, "https://a.example/docs/*\nhttps://b.example/\nnot a url"))!;
        Assert.Equal(["https://a.example/docs/*", "https://b.example/"], project.GetValidUris().Select(uri => uri.AbsoluteUri));
        Assert.Equal(["a.example", "b.example"], project.GetValidHosts());
        Assert.False(project.UriIsExternal(new Uri("https://a.example/docs/page")));
        Assert.True(project.UriIsExternal(new Uri("https://a.example/other")));

        // A list project defaults to ignoring assets; a setting saved through Settings reads back.
        ProjectCrawlSettings settings = project.SettingsObject;
        Assert.Equal(ProjectAssetHandling.Ignore, settings.AssetHandling);
        settings.CrawlDelay = 2;
        settings.NetworkTimeout = 7;
        await settings.SaveConfiguration(project);
        Project reread = (await new Projects().GetById(project.Id))!;
        Assert.Equal(2, reread.SettingsObject.CrawlDelay);
        Assert.Equal(7, reread.SettingsObject.NetworkTimeout);
        Assert.Equal(ProjectAssetHandling.Ignore, reread.SettingsObject.AssetHandling);

        // The same URLs come back as the existing project; other URLs under its name are another
        // project, with a name of its own.
        Assert.Equal(project.Id, (await new Projects().GetOrCreate("other name", ProjectType.CrawledList, "https://a.example/docs/*\nhttps://b.example/\nnot a url"))!.Id);
        Assert.Equal("two sites (2)", (await new Projects().GetOrCreate("two sites", ProjectType.CrawledUrl, "https://c.example/"))!.Name);

        Crawl crawl = await reread.GetCrawl(true);
        Assert.Equal(crawl.Id, reread.Crawl);
        Assert.Equal(crawl.Id, (await reread.GetCrawl()).Id);
        await new Resources().CreateOrIgnoreOrUpdate(reread.Id, reread.Crawl, "Home", "https://b.example/", new Uri("https://b.example/"),
            ResourceCollection.Page, ResourceType.Page, 200, false, false, false, IPAddress.Loopback, "Content-Type: text/html", "<p>hi</p>",
            9, 120, 5, [], [], []);
        Assert.Equal(1, await Count("Resources", reread.Id));
        Assert.Equal(1, await Count("Crawls", reread.Id));

        await reread.Delete();
        Assert.Null(await new Projects().GetById(reread.Id));
        Assert.Equal(0, await Count("Resources", reread.Id));
        Assert.Equal(0, await Count("Crawls", reread.Id));
        Assert.Equal(0, await Count("ResourcesFullText", reread.Id));
    }
}
