// Part of the stand-in for the remote services (stubs/RemoteServices). Stands in for the
// connectivity check the host's network status makes (https://www.gstatic.com/generate_204): an
// empty 204, which tells the program the network answers.

namespace RemoteServices;

public static class Connectivity
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/generate_204", () => Results.NoContent());
    }
}
