// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for the maker's in-app
// feeds at https://app-feeds.example/inapp/{name}/ (the plug-in directory at /inapp/plugins/, a JSON list
// of plug-ins; the news at /inapp/feed/, RSS), answered with the feed files the user gives the stand-in:
// with --feeds <folder>, /inapp/{name}/ is <folder>/{name}.json or <folder>/{name}.xml, read at each
// request, so an edited file is served at once. A feed without a file is 404, as an offline feed.

namespace RemoteServices;

public static class Feeds
{
    public static void Map(WebApplication app, string? folder)
    {
        app.MapGet("/inapp/{name}/", (string name) =>
        {
            // Only a plain name: the files of the folder itself, nothing above it.
            if (folder is null || name.IndexOfAny(['/', '\\', '.']) >= 0)
            {
                return Results.NotFound();
            }
            foreach (var (extension, type) in new[] { (".json", "application/json"), (".xml", "application/rss+xml") })
            {
                string path = Path.Combine(folder, name + extension);
                if (File.Exists(path))
                {
                    return Results.Text(File.ReadAllText(path), type + "; charset=utf-8");
                }
            }
            return Results.NotFound();
        });
    }
}
