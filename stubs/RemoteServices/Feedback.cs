// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for the maker's two
// plain form endpoints: the feedback form's https://feedback.example/api/feedback/ (form fields email,
// category and message) and the crash reports' https://crash-reports.example/api/error/ (form field
// message). Each message taken is written to the server's log; nothing is sent on. A post without the
// fields the program sends is refused with 400.

namespace RemoteServices;

public static class Feedback
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/feedback/", async (HttpRequest request) =>
        {
            if (await Fields(request, "email", "category", "message") is not { } form)
            {
                return Results.BadRequest();
            }
            app.Logger.LogInformation("Feedback from {Email} ({Category}):\n{Message}", form["email"].ToString(), form["category"].ToString(), form["message"].ToString());
            return Results.Ok();
        });
        app.MapPost("/api/error/", async (HttpRequest request) =>
        {
            if (await Fields(request, "message") is not { } form)
            {
                return Results.BadRequest();
            }
            app.Logger.LogInformation("Crash report:\n{Message}", form["message"].ToString());
            return Results.Ok();
        });
    }

    /// <summary>The posted form, or null when it is not a form or lacks one of the fields.</summary>
    private static async Task<IFormCollection?> Fields(HttpRequest request, params string[] names)
    {
        if (!request.HasFormContentType)
        {
            return null;
        }
        IFormCollection form = await request.ReadFormAsync();
        return names.All(form.ContainsKey) ? form : null;
    }
}
