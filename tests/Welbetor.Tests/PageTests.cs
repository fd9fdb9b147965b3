/*
 * Each window page is opened through AppWindow at its route, driven with bUnit events, and checked
 * both in its markup and in what the models stored afterwards (Projects, Resources,
 * ResourcesAuxiliary). Most tests build a local TestSite from Site(), then either crawl it first
 * with site.Crawl or create a never-crawled project, and pass the project's id to the page as a
 * parameter. Crawls, searches and saves finish after the event that starts them, so checks go
 * through WaitForAssertion, and each event goes through Send so that a render landing between
 * finding an element and firing its handler does not fail the test. The link test swaps in a
 * shell-script browser through the XDG folders and pumps the GLib main loop itself.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Welbetor.Auxiliary;
using Welbetor.Cocoa.Xplat;
using Welbetor.Models;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using SearchSortHelper = Welbetor.ViewModels.SearchSortHelper;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// Each window page at its route, rendered in the app's layout with the services the app registers
/// (AppWindow), driven through its main action on a site of its own.
/// </summary>
public class PageTests
{
    /// <summary>
    /// Limit for waits that span a whole crawl of a test site, well beyond the short limits the
    /// other waits use.
    /// </summary>
    private static readonly TimeSpan Crawling = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Five addresses: the home page links to /about, /old and /missing and shows /logo.png; /about
    /// links home; /old redirects to /about; /missing is never registered, and the tests expect a
    /// 404 for it.
    /// </summary>
    private static TestSite Site()
    {
        TestSite site = new();
        site.Page("/", """<html><head><title>Garden home</title></head><body><h1>Garden</h1><p>Tomatoes and seeds.</p><a href="/about">About</a> <a href="/old">Old</a> <a href="/missing">Gone</a><img src="/logo.png" alt="logo"></body></html>""")
            .Page("/about", """<html><head><title>About the garden</title></head><body><p>Who grows the tomatoes.</p><a href="/">Home</a></body></html>""")
            .Redirect("/old", "/about")
            .Add("/logo.png", 200, "image/png", "PNG");
        return site;
    }

    /// <summary>
    /// Sends an event to an element as found at the time: a render in between (the page updating
    /// itself from the crawler, or a search finishing) renumbers the handlers, so the element is
    /// found again and the event sent again.
    /// </summary>
    private static void Send(Action act)
    {
        // Attempts 0 to 39 are caught and retried after 50 ms, so the handler gets about two
        // seconds to settle; the exception from attempt 40 is no longer caught and fails the test.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // The action must find its element itself, inside the lambda, so each retry looks
                // up the handler id of the current render.
                act();
                return;
            }
            catch (Bunit.Rendering.UnknownEventHandlerIdException) when (attempt < 40)
            {
                // Blocks the test thread so the renderer can finish the render that renumbered the
                // handlers.
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Single throws when no button, or more than one, has exactly this trimmed text, so a test
    /// stops here instead of clicking the wrong button.
    /// </summary>
    private static AngleSharp.Dom.IElement Button(IRenderedComponent<MainLayout> page, string text) =>
        page.FindAll("button").Single(button => button.TextContent.Trim() == text);

    /// <summary>
    /// Registers the test services before the model store is used, then gets or creates a
    /// CrawledUrl project rooted at the site; the result is taken as non-null.
    /// </summary>
    private static async Task<Project> Uncrawled(TestSite site, string name)
    {
        TestServices.Register();
        return (await new Projects().GetOrCreate(name, ProjectType.CrawledUrl, site.Root.AbsoluteUri))!;
    }

    /// <summary>
    /// The crawler page over a project that has no crawl yet: its auto-start, the settings panel
    /// and Reindex with its confirmation.
    /// </summary>
    [Fact]
    public async Task CrawlerPageStartsTheCrawlSavesItsSettingsAndReindexes()
    {
        using TestSite site = Site();
        // Never crawled, so opening its crawler page is what starts the first crawl.
        Project project = await Uncrawled(site, "crawler page site");
        using AppWindow window = new();

        // A project never crawled starts at once; its counts and log follow the crawl.
        var page = window.Open<Welbetor.Pages.Crawler>($"/crawler/{project.Id}/", ("ProjectId", (int)project.Id));
        page.WaitForAssertion(() =>
        {
            // The first status value is the crawl's state, and it reads "Completed" only once the
            // crawl has ended.
            Assert.StartsWith("Completed", page.FindAll(".content__main__crawler__status__content__group__value")[0].TextContent);
            // Five resources: the pages /, /about, /old and /missing make 4, and /logo.png is the
            // 1 asset.
            Assert.Equal("5 (4 pages, 1 asset)", page.FindAll(".content__main__crawler__status__content__group__value")[1].TextContent);
        }, Crawling);
        // The log is read once the counts are final, so it should already hold the completion
        // line.
        Assert.Contains(page.FindAll("#logScrollContent span"), line => line.TextContent.Contains("crawl complete"));

        // The settings panel saves each change to the project, and holds its linked services.
        Send(() => page.Find("button[title='Crawler Settings']").Click());
        // The panel counts as open once the LinkedServices component is part of the render tree.
        page.WaitForAssertion(() => Assert.True(page.HasComponent<LinkedServices>()));
        // The value arrives as the string "0.25", as a browser would send it, and must be stored
        // as the number 0.25.
        Send(() => page.Find("#crawlDelay").Change(new ChangeEventArgs { Value = "0.25" }));
        // The project is read back from the store on every poll; GetAwaiter().GetResult() is
        // needed because WaitForAssertion only takes a synchronous check.
        page.WaitForAssertion(() => Assert.Equal(0.25, new Projects().GetById(project.Id).GetAwaiter().GetResult()!.SettingsObject.CrawlDelay));

        // Reindex asks first, then crawls the site again from scratch.
        int fetched = site.Requested.Count(request => request == "GET /about");
        // The request count for /about was taken before these clicks, so a higher count later
        // shows the site was fetched again rather than served from the first crawl.
        Send(() => Button(page, "Reindex").Click());
        // Reindex only opens a confirmation; nothing is crawled until "Do it." is clicked.
        Send(() => Button(page, "Do it.").Click());
        // The count can rise while the new crawl is still running, so completion is waited for on
        // its own below.
        page.WaitForAssertion(() => Assert.True(site.Requested.Count(request => request == "GET /about") > fetched), Crawling);
        page.WaitForAssertion(() => Assert.StartsWith("Completed", page.FindAll(".content__main__crawler__status__content__group__value")[0].TextContent), Crawling);
    }

    /// <summary>
    /// Google sign-in from the crawler page's linked services, then a Search Console load into the
    /// project's auxiliary data.
    /// </summary>
    [Fact]
    public async Task CrawlerPageSignsInWithGoogleAndLoadsSearchConsole()
    {
        using TestSite site = Site();
        // Crawled first, so the page does not start a crawl of its own and the search data has
        // rows to attach to.
        Project project = await site.Crawl("google sign-in site");
        string home = site.Url("/").AbsoluteUri;
        // The remote service answers for this site's root, grants access to the sign-in user, and
        // gives the home page one day with 4 clicks, 40 impressions and position 2.
        await RemoteStandIn.Serve(new JsonObject
        {
            ["searchConsole"] = new JsonArray(new JsonObject
            {
                ["siteUrl"] = site.Root.AbsoluteUri,
                ["access"] = new JsonArray(RemoteStandIn.SignInUser),
                ["pages"] = new JsonObject { [home] = RemoteStandIn.Days((1, new JsonObject { ["clicks"] = 4, ["impressions"] = 40, ["position"] = 2 })) },
            }),
        });
        // Saving Gsc as the search type before the window opens is what lets the panel offer
        // Google sign-in.
        ProjectCrawlSettings settings = project.SettingsObject;
        settings.SearchType = SearchType.Gsc;
        await settings.SaveConfiguration(project);
        using AppWindow window = new();

        // The linked-services panel signs in through the browser, which the sign-in page sends back. A
        // click queued behind a render fails where it is waited for, so each is sent with its wait.
        var page = window.Open<Welbetor.Pages.Crawler>($"/crawler/{project.Id}/", ("ProjectId", (int)project.Id));
        Send(() => page.Find("button[title='Crawler Settings']").Click());
        Send(() =>
        {
            Button(page, "Sign In with Google").Click();
            // "Refresh Data" is enabled only once sign-in has completed, so this wait marks the
            // round trip through the browser.
            page.WaitForAssertion(() => Assert.False(Button(page, "Refresh Data").HasAttribute("disabled")), Crawling);
        });
        Send(() =>
        {
            Button(page, "Refresh Data").Click();
            // One page was served, so the page reports loading exactly one.
            page.WaitForAssertion(() => Assert.Contains("Loaded 1 page.", page.Markup), Crawling);
        });
        // The 4 clicks served for the home page must end up on its row in the project's auxiliary
        // resources.
        Assert.Equal(4L, (await new ResourcesAuxiliary().FilterByProject(project.Id)).Values.Single(row => row.Url == home).SearchClicks);
        await Linking.Forget(project, AuxiliaryFamily.Search);
    }

    /// <summary>
    /// The projects page over its full lifecycle: create a list project, edit it, delete it, with
    /// the news feed shown beside.
    /// </summary>
    [Fact]
    public async Task ProjectsPageCreatesEditsAndDeletesAProjectAndShowsTheNews()
    {
        using TestSite site = Site();
        // The news feed holds a single item, whose title the aside must show.
        await RemoteStandIn.ServeNews("""
            <rss version="2.0"><channel><title>News</title>
            <item><title>Crawler released</title><description>Faster crawls.</description><link>https://app.example/news/</link></item>
            </channel></rss>
            """);
        TestServices.Register();
        using AppWindow window = new();
        var page = window.Open<Welbetor.Pages.Index>("/");
        // The first render may come before the feed is read, so the story is waited for.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".content__aside__projects h3"), story => story.TextContent == "Crawler released"));

        // A list without "Run with Defaults" is named from the next id and opens its crawler page
        // asking it not to start.
        Send(() => page.Find("input[name=projecttype][value=CrawledList]").Change(new ChangeEventArgs { Value = "CrawledList" }));
        // Two URLs on separate lines, both on this site, so the new project's URLs contain the
        // site's root.
        Send(() => page.Find("form[name=projectCreate] textarea").Change(site.Url("/").AbsoluteUri + "\n" + site.Url("/about").AbsoluteUri));
        // Unchecked, so the crawler page is opened with autorun=0 and no crawl starts.
        Send(() => page.Find(".content__main__form__body__options__autorun input").Change(false));
        Send(() => page.Find("form[name=projectCreate]").Submit());
        // Assigned inside the polling lambda, so the project from the passing attempt is still
        // available after the wait.
        Project? created = null;
        page.WaitForAssertion(() =>
        {
            created = new Projects().All().GetAwaiter().GetResult().SingleOrDefault(project => project.Urls.Contains(site.Root.AbsoluteUri));
            Assert.NotNull(created);
            Assert.EndsWith($"/crawler/{created.Id}/?autorun=0", window.Navigation.Uri);
        });
        // Lists are named from their id, so the expected name is known only once the project
        // exists.
        Assert.Equal($"List {created!.Id}", created.Name);
        Assert.Equal(ProjectType.CrawledList, created.Type);

        // Edit: the name, the list's URLs and an uploaded icon, saved together.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".content__main__projects__project__name__text"), title => title.TextContent.Contains(site.Root.Host)));
        // The row is found by its crawler link in the markup, not by its position in the list.
        int row = page.FindAll(".content__main__projects__project").ToList().FindIndex(element => element.InnerHtml.Contains($"/crawler/{created.Id}/"));
        // Edit opens an inline form for that row; the "!" takes the row's edit button as present.
        Send(() => page.FindAll(".content__main__projects__project")[row].QuerySelector("button[title='Edit project']")!.Click());
        Send(() => page.Find(".content__main__projects__project__edit__name").Change("Garden pages"));
        Send(() => page.Find(".content__main__projects__project__edit__urls").Change(site.Url("/about").AbsoluteUri));
        // Bytes of the file the upload below sends as icon.png with an image/png type.
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGNQWOAARwzEcQCeQxABCtZLRgAAAABJRU5ErkJggg==");
        // Uploaded through the page's InputFile component, as a picked file would be.
        Send(() => page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(png, "icon.png", contentType: "image/png")));
        // The icon preview becomes a data URL once the upload is read; the wait allows three
        // seconds.
        page.WaitForAssertion(() => Assert.StartsWith("data:image/png;base64,", page.Find(".content__main__projects__project__edit__icon img").GetAttribute("src")), TimeSpan.FromSeconds(3));
        Send(() => page.Find("form.content__main__projects__project__edit").Submit());
        // All three edits must arrive in the store from a single submit; Urls is trimmed so
        // whitespace around the stored list does not count.
        page.WaitForAssertion(() =>
        {
            Project stored = new Projects().GetById(created.Id).GetAwaiter().GetResult()!;
            Assert.Equal("Garden pages", stored.Name);
            Assert.Equal(site.Url("/about").AbsoluteUri, stored.Urls.Trim());
            Assert.NotEmpty(stored.Icon);
        });

        // Delete asks first.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("form.content__main__projects__project__edit")));
        // The index is taken again from the current markup, once the edit form has closed, rather
        // than reused from before the save.
        row = page.FindAll(".content__main__projects__project").ToList().FindIndex(element => element.InnerHtml.Contains($"/crawler/{created.Id}/"));
        Send(() => page.FindAll(".content__main__projects__project")[row].QuerySelector("button[title='Edit project']")!.Click());
        Send(() => page.Find("button[title='Delete project']").Click());
        // The dialog names the project by its edited name.
        page.WaitForAssertion(() => Assert.Contains("Delete all project data for Garden pages?", page.Find(".overlay__modal__dialog__message").TextContent));
        Send(() => Button(page, "Do it.").Click());
        // Confirmed, the project must be gone from the store and then from the list.
        page.WaitForAssertion(() => Assert.Null(new Projects().GetById(created.Id).GetAwaiter().GetResult()));
        page.WaitForAssertion(() => Assert.DoesNotContain(page.FindAll(".content__main__projects__project"), element => element.InnerHtml.Contains($"/crawler/{created.Id}/")));
    }

    /// <summary>
    /// Two sites on the same host, each created as its own project with a name of its own.
    /// </summary>
    [Fact]
    public async Task ProjectsPageCreatesASecondSiteOnAHostThatHasOne()
    {
        using TestSite first = Site(), second = Site();
        TestServices.Register();
        using AppWindow window = new();
        var page = window.Open<Welbetor.Pages.Index>("/");

        // Filled in the order the sites are created, so index 1 is the second project.
        List<Project> created = [];
        foreach (TestSite site in new[] { first, second })
        {
            // A plain site project takes its address in the URL input.
            Send(() => page.Find("form[name=projectCreate] input[inputmode=url]").Change(site.Root.AbsoluteUri));
            Send(() => page.Find(".content__main__form__body__options__autorun input").Change(false));
            Send(() => page.Find("form[name=projectCreate]").Submit());
            page.WaitForAssertion(() =>
            {
                // Matched by the exact root address, so each site finds only its own project.
                Project? project = new Projects().All().GetAwaiter().GetResult().SingleOrDefault(project => project.Url == site.Root);
                Assert.NotNull(project);
                Assert.EndsWith($"/crawler/{project.Id}/?autorun=0", window.Navigation.Uri);
                // Added only after both checks pass, and a passing attempt ends the wait, so each
                // site adds exactly one project.
                created.Add(project);
            }, TimeSpan.FromSeconds(10));
        }
        // Both are named from their host, and the second has a name of its own.
        Assert.StartsWith("127.0.0.1", created[1].Name);
        // Both names begin with the host, so the second must differ in what follows.
        Assert.NotEqual(created[0].Name, created[1].Name);
    }

    /// <summary>
    /// The search page: a query with paging, a reversed sort, a canned search and a CSV export.
    /// </summary>
    [Fact]
    public async Task SearchPageSearchesSortsPagesAndExportsTheResults()
    {
        using TestSite site = Site();
        // 24 links, enough to need a second page of results.
        string posts = string.Concat(Enumerable.Range(1, 24).Select(i => $"<a href=\"/post/{i}\">Post {i}</a>"));
        // The posts page also links to /missing, which gives the crawl its client error.
        site.Page("/posts", $"<html><head><title>Posts</title></head><body>{posts}<a href=\"/missing\">Gone</a></body></html>");
        for (int i = 1; i <= 24; i++)
        {
            site.Page($"/post/{i}", $"<html><head><title>Post {i} on tomatoes</title></head><body><p>Tomatoes, part {i}.</p></body></html>");
        }
        // The crawl starts from /posts rather than from the root.
        Project project = await site.Crawl("search page site", site.Url("/posts").AbsoluteUri);
        using AppWindow window = new();
        var page = window.Open<Welbetor.Pages.Search>($"/search/{project.Id}/", ("ProjectId", (int)project.Id));
        // Results show before any query is typed.
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".result")));

        // A query, then the next page of its results (by id, as the crawl found them).
        Send(() => page.Find("#queryInput").Change("tomatoes"));
        // 24 posts match "tomatoes"; with 20 per page, page one shows 1 to 20 of 24 and page two
        // the other 4 (24 - 20).
        page.WaitForAssertion(() => Assert.Equal("1 - 20 of 24", page.Find(".pagination__info__paging").TextContent + page.Find(".pagination__info__count").TextContent));
        Assert.All(page.FindAll(".result__main__title__label"), title => Assert.EndsWith("on tomatoes", title.TextContent));
        Send(() => page.FindAll(".pagination__pages button").First(button => button.TextContent == "2").Click());
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll(".result").Count));
        // The fourth and last result on page two is the last one the crawl found.
        string lastFound = page.FindAll(".result__main__title__label")[3].TextContent;

        // Sorted the other way round, from the first page again: the last found comes first.
        Send(() => page.Find("select[name=sort]").Change(SearchSortHelper.GetSortableOptionValue(ResourceSortField.Id, ResourceSortDirection.Descending)));
        page.WaitForAssertion(() => Assert.Equal(lastFound, page.FindAll(".result__main__title__label")[0].TextContent));
        // A full first page of 20 shows the sort kept the query's 24 matches.
        Assert.Equal(20, page.FindAll(".result").Count);

        // A canned search: the client errors of the whole crawl, internal and external.
        Send(() => Button(page, "Client Errors").Click());
        // Only one status shows, 404, from /missing.
        page.WaitForAssertion(() => Assert.Equal(["404"], page.FindAll(".result__aside__code__status").Select(status => status.TextContent)));

        // The export form saves the results through the save dialogue.
        Send(() => page.Find(".pagination__info__export button").Click());
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("form.export__form")));
        Send(() => page.Find("form.export__form").Submit());
        // Exactly one CSV must appear within ten seconds.
        page.WaitForAssertion(() => Assert.Single(Directory.GetFiles(window.Saved, "*.csv")), TimeSpan.FromSeconds(10));
        string csv = File.ReadAllText(Directory.GetFiles(window.Saved, "*.csv")[0]);
        // The file holds the client-error search shown last, not the earlier query: /missing is in
        // it and /post/1 is not.
        Assert.Contains(site.Url("/missing").AbsoluteUri, csv);
        Assert.DoesNotContain(site.Url("/post/1").AbsoluteUri, csv);
    }

    /// <summary>
    /// The resource page for a redirected address and for a missing one.
    /// </summary>
    [Fact]
    public async Task ResourcePageShowsTheRedirectChainSavesTheSourceAndMarksAnErrorFixed()
    {
        using TestSite site = Site();
        Project project = await site.Crawl("resource page site");
        // Looked up by the /old address, yet its page shows the About page it redirected to.
        Resource about = (await new Resources().GetByHref(project.Id, site.Url("/old").AbsoluteUri))!;
        using AppWindow window = new();

        // The page a redirect led to, with the chain behind it and its stored document to save.
        var page = window.Open<Welbetor.Pages.Resource>($"/search/{project.Id}/resource/{about.Id}/", ("ProjectId", (int)project.Id), ("ResourceId", (int)about.Id));
        page.WaitForAssertion(() => Assert.Equal("About the garden", page.Find("h1").TextContent));
        // The redirect chain is shown only after its link is clicked.
        Send(() => page.FindAll("a").Single(link => link.TextContent.StartsWith("Redirect Chain")).Click());
        // One hop: its number 1 and the address it came from, /old.
        page.WaitForAssertion(() => Assert.Equal(["1", site.Url("/old").AbsoluteUri], page.FindAll("table td").Select(cell => cell.TextContent)));
        // Source writes the stored document through the save dialogue, so the one saved file holds
        // the About text.
        Send(() => Button(page, "Source").Click());
        page.WaitForAssertion(() => Assert.Contains("Who grows the tomatoes.", File.ReadAllText(Assert.Single(Directory.GetFiles(window.Saved)))));

        // An error marked fixed is stored as fixed and shown so.
        Resource missing = (await new Resources().GetByHref(project.Id, site.Url("/missing").AbsoluteUri))!;
        // The window is moved to the missing resource's address before its page is opened with the
        // new ids.
        window.Navigation.NavigateTo($"/search/{project.Id}/resource/{missing.Id}/");
        page = window.Open<Welbetor.Pages.Resource>($"/search/{project.Id}/resource/{missing.Id}/", ("ProjectId", (int)project.Id), ("ResourceId", (int)missing.Id));
        // The button starts disabled, so clicking before it is enabled would do nothing.
        page.WaitForAssertion(() => Assert.False(Button(page, "Mark as Fixed").HasAttribute("disabled")));
        Send(() => Button(page, "Mark as Fixed").Click());
        page.WaitForAssertion(() =>
        {
            // Marking as fixed stores both a 200 status and the Fixed type for the resource.
            Resource stored = new Resources().GetById(missing.Id).GetAwaiter().GetResult();
            Assert.Equal(200, stored.Status);
            Assert.Equal(ResourceType.Fixed, stored.Type);
        });
        // The heading shows the fixed state once the page has reloaded the resource.
        page.WaitForAssertion(() => Assert.StartsWith("[fixed/", page.Find("h1").TextContent));
    }

    /// <summary>
    /// The API page: its opening answer, then a GetResources call built from its form.
    /// </summary>
    [Fact]
    public async Task ApiPageAnswersGetProjectsAndGetResources()
    {
        using TestSite site = Site();
        Project project = await site.Crawl("api page site");
        using AppWindow window = new();
        var page = window.Open<Welbetor.Pages.Api>("/api/");
        // The first answer lists the projects, so the crawled project's quoted name appears in it.
        page.WaitForAssertion(() => Assert.Contains("\"api page site\"", page.Find(".content__aside__json__content").TextContent));

        // GetResources for this project, a query and two fields.
        Send(() => page.Find("select[name=project]").Change(project.Id.ToString()));
        Send(() => page.Find("textarea[name=query]").Change("tomatoes"));
        // Asks for the name field as one of the returned fields.
        Send(() => page.Find("#cbResources-name").Change(true));
        // The second form on the page is the one that sends GetResources.
        Send(() => page.FindAll("form")[1].Submit());
        page.WaitForAssertion(() =>
        {
            Assert.Contains("GetResources", page.Find(".content__aside__json__url").TextContent);
            // The About page's text contains "tomatoes", so its title comes back.
            Assert.Contains("\"About the garden\"", page.Find(".content__aside__json__content").TextContent);
        });
        // The shown request echoes the query in backticks.
        Assert.Contains("query: `tomatoes`", page.Find(".content__aside__json__url").TextContent);
    }

    /// <summary>
    /// Writes into the C library's environment, which GIO reads, so the XDG folders apply to the
    /// native code in this process.
    /// </summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// With mayBlock 0, one pass over the default main context dispatches whatever is ready and
    /// returns without waiting.
    /// </summary>
    [DllImport("libglib-2.0.so.0")]
    private static extern int g_main_context_iteration(IntPtr context, int mayBlock);

    /// <summary>
    /// A link opened through the desktop's default browser, found through the XDG folders.
    /// </summary>
    [Fact]
    public async Task ALinkOpensInTheDesktopsBrowser()
    {
        // The desktop's browser for http, where GIO looks for it (the native environment's user data
        // and config folders): one that writes down the address it is given.
        string desktop = Directory.CreateTempSubdirectory("welbetor-desktop-").FullName, opened = Path.Combine(desktop, "opened"), browser = Path.Combine(desktop, "browser");
        // The 1 overwrites any value already set, so GIO looks only in the temporary folder.
        setenv("XDG_DATA_HOME", desktop, 1);
        setenv("XDG_CONFIG_HOME", desktop, 1);
        // The script writes to a .part file and renames it, so the address file appears only once
        // it is complete and is never read half written.
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" > {opened}.part && mv {opened}.part {opened}\n");
        // Only the owner may read, write and run the script; it must be executable for the desktop
        // entry to launch it.
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(Path.Combine(desktop, "applications"));
        // %u passes the link to the script as its first argument.
        File.WriteAllText(Path.Combine(desktop, "applications", "browser.desktop"), $"[Desktop Entry]\nType=Application\nName=Browser\nExec={browser} %u\n");
        // Makes the entry above the default handler for http links.
        File.WriteAllText(Path.Combine(desktop, "mimeapps.list"), "[Default Applications]\nx-scheme-handler/http=browser.desktop\n");

        // The program's opener hands the link to the main loop, which this test runs as the window does.
#pragma warning disable CA1416 // the Cocoa service, which runs here on the stand-ins
        Task open = Task.Run(() => new OpenInBrowser().Open(new Uri("http://127.0.0.1:8180/about.html")));
#pragma warning restore CA1416
        // At most 500 passes of about 20 ms, roughly ten seconds, stopping once the opener has
        // returned and the address file exists.
        for (int wait = 0; wait < 500 && !(open.IsCompleted && File.Exists(opened)); wait++)
        {
            // The opener's work is dispatched here, since this test runs the main loop in the
            // window's place.
            g_main_context_iteration(IntPtr.Zero, 0);
            await Task.Delay(20);
        }
        // echo ends the address with a newline, which the file keeps.
        Assert.Equal("http://127.0.0.1:8180/about.html\n", File.ReadAllText(opened));
    }

    /// <summary>
    /// The error page, rendered in the layout with no services or site behind it.
    /// </summary>
    [Fact]
    public void ErrorPageSaysAnErrorOccurred()
    {
        using AppWindow window = new();
        var page = window.Open<Welbetor.Pages.Error>("/error");
        // The message is read from the page's red heading.
        Assert.Equal("An error occurred while processing your request.", page.Find("h2.text-danger").TextContent);
    }
}
