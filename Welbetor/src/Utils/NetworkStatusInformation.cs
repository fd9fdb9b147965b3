/*
 * Tracks whether the internet is reachable by polling an INetworkStatus service from the service
 * locator. Polling runs on a timer every two seconds and starts immediately. The last result is
 * held in a static flag shared by all instances, and NetworkStatus is notified only when that flag
 * flips.
 */
using NetworkStatus = Welbetor.Events.NetworkStatus;
using NetworkStatusEventArgs = Welbetor.Events.NetworkStatusEventArgs;

namespace Welbetor.Utils;

public class NetworkStatusInformation
{
    private static readonly NetworkStatusInformation SingletonInstance = new NetworkStatusInformation();
    private static bool internetConnected = false;
    private Timer? poller;

    public NetworkStatusInformation()
    {
    }

    public static NetworkStatusInformation Instance => SingletonInstance;

    public bool IsInternetAvailable => internetConnected;

    public void StartPolling()
    {
        var ts = TimeSpan.FromSeconds(2);
        // The callback is an async lambda that returns nothing, so exceptions are caught inside
        // it. A failed check, including a missing service, is logged and the timer keeps firing.
        poller = new Timer(async ev =>
        {
            try
            {
                await UpdateConnectivity();
            }
            catch (Exception ex)
            {
                // Keep the last known state; the next tick tries again.
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }, null, TimeSpan.Zero, ts);
    }

    public void StopPolling()
    {
        poller?.Dispose();
        poller = null;
    }

    public async Task UpdateConnectivity()
    {
        Boolean isConnected = await GetConnectivity();
        // The flag starts false, so a first check that finds no connection raises no event.
        if (isConnected != internetConnected)
        {
            internetConnected = isConnected;
            NetworkStatus.Instance.Update(new NetworkStatusEventArgs(isConnected));
        }
    }

    private async Task<bool> GetConnectivity()
    {
        var connectivityService = ServiceHelper.Default?.GetService<INetworkStatus>();
        if (connectivityService == null)
        {
            throw new Exception("GetConnectivity, missing service");
        }

        return await connectivityService.HasInternet();
    }
}
