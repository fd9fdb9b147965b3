using System.Net;
using System.Net.Sockets;
using System.Text;
using Welbetor.Models;
using Welbetor.Utils;

namespace Welbetor.Tests;

/// <summary>
/// A small web site served on 127.0.0.1 for crawls: each path answers with its status, type, body
/// and, for redirects, Location. Requests are recorded, so a test can tell what was fetched.
/// </summary>
internal sealed class TestSite : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, (int Status, string Type, string Body, string? Location)> pages = [];

    public TestSite()
    {
        // A free port is found by binding port 0, then handed to the listener.
        using (TcpListener probe = new(IPAddress.Loopback, 0))
        {
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        Root = new Uri($"http://127.0.0.1:{Port}/");
        listener.Prefixes.Add(Root.AbsoluteUri);
        listener.Start();
        _ = Task.Run(Serve);
    }

    public int Port { get; }
    public Uri Root { get; }
    public List<string> Requested { get; } = [];

    public TestSite Page(string path, string html) => Add(path, 200, "text/html; charset=utf-8", html);

    public TestSite Add(string path, int status, string type, string body, string? location = null)
    {
        pages[path] = (status, type, body, location);
        return this;
    }

    public TestSite Redirect(string path, string location) => Add(path, 301, "text/html", string.Empty, location);

    public Uri Url(string path) => new(Root, path);

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            string path = context.Request.Url!.AbsolutePath;
            lock (Requested)
            {
                Requested.Add($"{context.Request.HttpMethod} {path}");
            }

            var (status, type, body, location) = pages.TryGetValue(path, out var page) ? page : (404, "text/html", "<title>Not found</title>", null);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            if (location != null)
            {
                context.Response.RedirectLocation = location;
            }
            context.Response.ContentLength64 = bytes.Length;
            if (context.Request.HttpMethod != "HEAD")
            {
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        listener.Stop();
        listener.Close();
    }

    /// <summary>
    /// Creates a project on the site and crawls it as the program starts a new crawl, returning
    /// the project as stored afterwards.
    /// </summary>
    public async Task<Project> Crawl(string name, string? urls = null, Action<ProjectCrawlSettings>? configure = null)
    {
        TestServices.Register();
        urls ??= Root.AbsoluteUri;
        ProjectType type = urls.Contains('\n') ? ProjectType.CrawledList : ProjectType.CrawledUrl;
        Project project = (await new Projects().GetOrCreate(name, type, urls))!;
        if (configure != null)
        {
            ProjectCrawlSettings settings = project.SettingsObject;
            configure(settings);
            await settings.SaveConfiguration(project);
        }

        await Welbetor.Crawler.Crawler.Instance.SetProject(project, false);
        await Welbetor.Crawler.Crawler.Instance.StartCrawl();
        return (await new Projects().GetById(project.Id))!;
    }
}
