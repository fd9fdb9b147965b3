/*
 * Opens a URL through an IOpenInBrowser service and does nothing when no service is available. A
 * malformed URL makes the Uri constructor throw.
 */
namespace Welbetor.Utils;

public class Openers
{
    public static async Task ExternalUrl(string url)
    {
        var launcher = ServiceHelper.Default?.GetService<IOpenInBrowser>();
        if (launcher == null)
        {
            return;
        }

        var uri = new Uri(url);
        await launcher.Open(uri);
    }
}
