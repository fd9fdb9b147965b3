using System.Diagnostics;

namespace Welbetor.Cli;

/// <summary>
/// The macOS command-line tool: a link at /usr/local/bin/welbetor to the app's own binary, made
/// and removed with the user's administrator approval. Elsewhere there is none.
/// </summary>
internal static class MacCli
{
    private const string LinkPath = "/usr/local/bin/welbetor";

    public static bool IsInstalled => OperatingSystem.IsMacOS() && new FileInfo(LinkPath).LinkTarget is not null;

    /// <summary>
    /// Installed, but pointing somewhere other than the running binary (an app moved or updated).
    /// </summary>
    public static bool IsStale => IsInstalled && new FileInfo(LinkPath).LinkTarget != Environment.ProcessPath;

    /// <summary>
    /// A link to this binary is in place, so "welbetor" runs it.
    /// </summary>
    public static bool IsUsable => IsInstalled && !IsStale;

    /// <summary>
    /// False when the user cancels the approval or the platform has no such tool.
    /// </summary>
    public static Task<bool> InstallAsync() => RunAsAdministrator($"mkdir -p /usr/local/bin && ln -sf '{Environment.ProcessPath}' '{LinkPath}'");

    public static Task<bool> UninstallAsync() => RunAsAdministrator($"rm -f '{LinkPath}'");

    private static async Task<bool> RunAsAdministrator(string command)
    {
        if (!OperatingSystem.IsMacOS() || Environment.ProcessPath is null)
        {
            return false;
        }

        ProcessStartInfo start = new("/usr/bin/osascript") { RedirectStandardError = true };
        start.ArgumentList.Add("-e");
        start.ArgumentList.Add($"do shell script \"{command}\" with administrator privileges");
        using Process process = Process.Start(start)!;
        string error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // osascript reports a cancelled approval as error -128; anything else is a failure.
        if (process.ExitCode != 0 && !error.Contains("-128"))
        {
            throw new InvalidOperationException(error.Trim());
        }

        return process.ExitCode == 0;
    }
}
