/*
 * Checks, installs and removes Playwright's Chromium browser. It counts as installed when
 * RG.PlaywrightUserBrowsersPath holds a chromium-* directory, and Installable is false whenever
 * FLATPAK_ID is set. Install wraps any failure of RG.EnsurePlaywrightInitialized in an
 * InvalidOperationException, and Uninstall always reports true.
 */
using Welbetor.Utils;

namespace Welbetor.Linux.Xplat;

public class RenderGetDependencies : IRenderGetDependencies
{
    public bool Installable() => string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("FLATPAK_ID"));

    public bool Installed() => Directory.Exists(RG.PlaywrightUserBrowsersPath) && Directory.GetDirectories(RG.PlaywrightUserBrowsersPath, "chromium-*").Length > 0;

    public async Task<bool> Install()
    {
        try
        {
            await RG.EnsurePlaywrightInitialized();
        }
        catch (Exception e)
        {
            throw new InvalidOperationException(
                "Playwright Chromium could not be installed " + e.Message,
                e);
        }

        return true;
    }

    public async Task<bool> Uninstall()
    {
        RG.RemovePlaywrightBrowserFiles();
        return await Task.FromResult<bool>(true);
    }
}
