// A stand-in for Playwright's browser download host (its CDN), which cannot be reached here. Point
// Playwright's installer at it with PLAYWRIGHT_DOWNLOAD_HOST=http://127.0.0.1:<port>; it answers
// GET /builds/<browser>/<revision>/<file> with the archives of BrowserArchives.cs, made at request
// time from Debian's installed chromium package, and 404 for anything else.
//
//   dotnet run --project stubs/ChromiumDownload -- --urls http://127.0.0.1:5123
//
// It listens only on loopback addresses: with no --urls it takes a free port on 127.0.0.1, and it
// refuses to start on any other address. Once listening it prints one line per address,
// "ChromiumDownload listening on http://127.0.0.1:<port>", and one line per request it answers.

using System.Net;
using ChromiumDownload;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(args);
// Its own request lines say what was asked for; ASP.NET Core's per-request log would repeat them.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
string? urls = builder.Configuration["urls"];
if (string.IsNullOrWhiteSpace(urls))
{
    urls = "http://127.0.0.1:0";
    builder.WebHost.UseUrls(urls);
}
foreach (string url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
{
    if (!IsLoopback(url))
    {
        Console.Error.WriteLine($"ChromiumDownload listens only on loopback addresses (127.0.0.1, [::1], localhost), not {url}");
        return 2;
    }
}

WebApplication app = builder.Build();

app.Use(async (context, next) =>
{
    await next(context);
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}" + (context.Response.ContentLength is long length ? $" ({length} bytes)" : ""));
});

app.MapGet("/builds/{browser}/{revision}/{file}", (string browser, string revision, string file) =>
{
    ArchiveAnswer answer = BrowserArchives.Answer(browser, revision, file);
    return answer.Zip is byte[] zip
        ? Results.Bytes(zip, "application/zip")
        : Results.Text(answer.Message, "text/plain", statusCode: answer.StatusCode);
});

app.MapFallback((HttpContext context) => Results.Text($"Not served: {context.Request.Path}. This stand-in serves only /builds/<browser>/<revision>/<file> archives for Playwright's installer.", "text/plain", statusCode: 404));

await app.StartAsync();
ICollection<string> addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
foreach (string address in addresses)
{
    Console.WriteLine($"ChromiumDownload listening on {address}");
}
await app.WaitForShutdownAsync();
return 0;

// True for an http URL whose host is a loopback address or "localhost".
static bool IsLoopback(string url)
{
    if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
    {
        return false;
    }
    if (uri.IsLoopback)
    {
        return true;
    }
    return IPAddress.TryParse(uri.Host.Trim('[', ']'), out IPAddress? address) && IPAddress.IsLoopback(address);
}
