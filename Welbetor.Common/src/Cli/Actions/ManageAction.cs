/*
 * Requires a dependency service that reports itself installable, then accepts exactly one of the
 * install or uninstall flags. It returns 0 on success or 8 when the operation fails.
 */
using System.Diagnostics.CodeAnalysis;
using Welbetor.Utils;

namespace Welbetor.Cli.Actions;

/// <summary>
/// Installs or removes the optional JavaScript rendering dependencies.
/// </summary>
[SuppressMessage("CodeQuality", "IDE0051", Justification = "Invoked reflectively by Welbetor.Cli.Program.LaunchAction")]
internal static class ManageAction
{
    public static async Task<int> RunAsync(ManageVerb verb)
    {
        IRenderGetDependencies? rgd = ServiceHelper.Default?.GetService<IRenderGetDependencies>();

        // Comparing with true treats a missing service provider or service the same as one that is
        // not installable.
        if (rgd?.Installable() != true)
        {
            ConsoleUtils.ExitWithHelp(1, "JavaScript rendering management is not available on this platform.");
        }

        // Together these two checks leave exactly one flag set for the code below.
        if (verb.InstallChromium && verb.UninstallChromium)
        {
            ConsoleUtils.ExitWithHelp(1, "--install-chromium and --uninstall-chromium cannot be used together.");
        }

        if (!verb.InstallChromium && !verb.UninstallChromium)
        {
            ConsoleUtils.ExitWithHelp(1, "Specify --install-chromium or --uninstall-chromium.");
        }

        if (verb.InstallChromium)
        {
            Console.Out.WriteLine("Installing JavaScript rendering dependencies...");
            // The null-forgiving operator relies on the availability check having ended the run
            // when no service was found.
            bool installed = await rgd!.Install();
            if (installed)
            {
                Console.Out.WriteLine("Installed.");
            }
            else
            {
                Console.Error.WriteLine("Installation failed.");
            }
            return installed ? 0 : 8;
        }

        Console.Out.WriteLine("Removing JavaScript rendering dependencies...");
        bool removed = await rgd!.Uninstall();
        if (removed)
        {
            Console.Out.WriteLine("Removed.");
        }
        else
        {
            Console.Error.WriteLine("Removal failed.");
        }
        return removed ? 0 : 8;
    }
}
