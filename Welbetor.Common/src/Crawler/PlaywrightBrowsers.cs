namespace Welbetor.Crawler;

/// <summary>
/// What Playwright's installer has left in a browsers folder.
/// </summary>
public static class PlaywrightBrowsers
{
    /// <summary>
    /// Chromium and the headless shell Playwright runs it as, both finished: the installer writes
    /// its completion marker into each browser's folder last.
    /// </summary>
    public static bool Installed(string browsersPath)
    {
        return Finished(browsersPath, "chromium-*") && Finished(browsersPath, "chromium_headless_shell-*");
    }

    private static bool Finished(string browsersPath, string pattern)
    {
        return Directory.Exists(browsersPath)
            && Directory.EnumerateDirectories(browsersPath, pattern)
                .Any(directory => File.Exists(Path.Combine(directory, "INSTALLATION_COMPLETE")));
    }
}
