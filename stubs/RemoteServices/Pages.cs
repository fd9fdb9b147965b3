// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for the maker's web
// pages the program opens in the browser (https://app-vendor.example/pages/{name}/: buy, review, home,
// the store pages, plug-ins): one plain page for all of them, saying that it is a stand-in and that
// nothing can be bought here.

namespace RemoteServices;

public static class Pages
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/pages/{name}/", () => Results.Content(
            """
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>Stand-in page</title></head>
            <body><h1>Stand-in page</h1><p>This page is the local remote-services stand-in, answering for the
            maker's web pages. Nothing can be bought here.</p></body></html>
            """, "text/html; charset=utf-8"));
    }
}
