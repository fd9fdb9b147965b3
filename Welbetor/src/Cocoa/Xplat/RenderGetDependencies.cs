/*
 * Adapts RG's browser install, check and removal calls to the dependency interface, and always
 * reports itself installable.
 */
using Welbetor.Utils;

namespace Welbetor.Cocoa.Xplat
{
    public class RenderGetDependencies : IRenderGetDependencies
    {
        public bool Installable() => true;

        public bool Installed() => RG.BrowsersInstalled();

        public async Task<bool> Install()
        {
            try
            {
                await RG.InstallBrowsers();
            }
            catch (Exception ex)
            {
                // Install failures are rethrown as InvalidOperationException with the cause as
                // inner exception, so Install returns true or throws.
                throw new InvalidOperationException(
                    "Playwright Chromium could not be installed " + ex.Message, ex);
            }

            return true;
        }

        public async Task<bool> Uninstall()
        {
            RG.RemovePlaywrightBrowserFiles();
            return await Task.FromResult(true);
        }
    }
}
