/*
 * Opens a given URI in the system browser through MAUI's Browser API.
 */
using Welbetor.Utils;

namespace Welbetor.Maui.Xplat
{
    public class OpenInBrowser : IOpenInBrowser
    {
        public OpenInBrowser()
        {
        }

        public async Task Open(Uri uri)
        {
            await Browser.Default.OpenAsync(uri);
        }

    }
}
