namespace Welbetor.Crawler;

/// <summary>
/// What Playwright's installer has left in a browsers folder.
/// </summary>
public static class PlaywrightBrowsers
{
    /// <summary>
    /// A Chromium build the installer finished: it writes its completion marker into the browser's
    /// folder last.
    /// </summary>
    public static bool Installed(string browsersPath)
    {
        return Directory.Exists(browsersPath)
            && Directory.EnumerateDirectories(browsersPath, "chromium-*")
                .Any(directory => File.Exists(Path.Combine(directory, "INSTALLATION_COMPLETE")));
    }
}
