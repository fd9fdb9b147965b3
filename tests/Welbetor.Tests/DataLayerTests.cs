using Welbetor.Models;
using Xunit;

namespace Welbetor.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task ListProjectKeepsItsUrlsAndIsFoundByThem()
    {
        Assert.True(Database.DatabaseFile.StartsWith(TestHome.Path), Database.DatabaseFile + " " + TestHome.Path);

        Project project = (await new Projects().GetOrCreate("two sites", ProjectType.CrawledList, "https://a.example/docs/*\nhttps://b.example/\nnot a url"))!;
        Assert.Equal(["https://a.example/docs/*", "https://b.example/"], project.GetValidUris().Select(uri => uri.AbsoluteUri));
        Assert.Equal(["a.example", "b.example"], project.GetValidHosts());
        Assert.False(project.UriIsExternal(new Uri("https://a.example/docs/page")));
        Assert.True(project.UriIsExternal(new Uri("https://a.example/other")));

        // The same URLs come back as the existing project; other URLs under its name are another
        // project, with a name of its own.
        Assert.Equal(project.Id, (await new Projects().GetOrCreate("other name", ProjectType.CrawledList, "https://a.example/docs/*\nhttps://b.example/\nnot a url"))!.Id);
        Assert.Equal("two sites (2)", (await new Projects().GetOrCreate("two sites", ProjectType.CrawledUrl, "https://c.example/"))!.Name);

        // A read on the thread of a write whose transaction is open has a connection of its own.
        await Database.Instance.Write(async (connection, transaction) => Assert.Equal("two sites", (await new Projects().GetById(project.Id))!.Name));
    }
}
