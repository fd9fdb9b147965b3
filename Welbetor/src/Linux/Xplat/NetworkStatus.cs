/*
 * Reports whether the machine has internet access by running an external command and reading its
 * output, returning false on any failure. HasInternet picks the route once per call. Inside a
 * sandbox it asks the desktop portal's NetworkMonitor over the session bus through gdbus.
 * Otherwise it asks NetworkManager through nmcli. Both helpers wait for the process to exit, read
 * all of standard output, and log exceptions to the console instead of throwing.
 */
using System.Diagnostics;
using Welbetor.Utils;

namespace Welbetor.Linux.Xplat;

public class NetworkStatus : INetworkStatus
{
    public async Task<bool> HasInternet()
    {
        // A non-empty FLATPAK_ID means the app runs inside a Flatpak sandbox, so the portal is
        // queried instead of nmcli.
        if (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("FLATPAK_ID")))
        {
            return await HasInternetFlatpak();
        }
        else
        {
            return await HasInternetSystem();
        }
    }

    private async Task<bool> HasInternetSystem()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "nmcli",
                Arguments = "networking connectivity check",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };

            using var process = Process.Start(psi);
            // A null process means nothing was started, which is reported as offline.
            if (process == null)
            {
                return false;
            }

            await process.WaitForExitAsync();
            var output = await process.StandardOutput.ReadToEndAsync();
            var result = output.Trim();

            // Only the exact state full counts; states such as limited or portal return false.
            return result == "full";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NetworkStatus] Error checking internet connectivity: {ex}");
            return false;
        }
    }

    private async Task<bool> HasInternetFlatpak()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "gdbus",
                Arguments = "call --session --dest org.freedesktop.portal.Desktop --object-path /org/freedesktop/portal/desktop --method org.freedesktop.portal.NetworkMonitor.GetConnectivity",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };

            using var process = Process.Start(psi);
            if (process == null)
            {
                return false;
            }

            await process.WaitForExitAsync();
            var output = await process.StandardOutput.ReadToEndAsync();

            // gdbus prints the result as a tuple such as (uint32 4,), and the trailing comma
            // anchors the match. Portal values 3 (captive portal) and 4 (full) both count as
            // connected.
            if (output.Contains("3,") || output.Contains("4,"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NetworkStatus] Error checking internet connectivity: {ex}");
            return false;
        }
    }
}
