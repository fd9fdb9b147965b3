/*
 * Reports internet availability through a shared instance. Update raises Updated synchronously
 * with the caller's args, which carry one flag, InternetAvailable.
 */
using Welbetor.ViewModels;

namespace Welbetor.Events;

public class NetworkStatus
{
    public NetworkStatus()
    {
    }

    public static NetworkStatus Instance => SingletonInstance;

    private static readonly NetworkStatus SingletonInstance = new NetworkStatus();

    public event NetworkStatusUpdatedEventHandler? Updated;

    public void Update(NetworkStatusEventArgs eva)
    {
        OnUpdated(eva);
    }

    protected virtual void OnUpdated(NetworkStatusEventArgs eva)
    {
        Updated?.Invoke(this, eva);
    }
}

public class NetworkStatusEventArgs(bool internetAvailable) : EventArgs
{
    public bool InternetAvailable { get; set; } = internetAvailable;

    public override string ToString()
    {
        // Returns a fixed label, so InternetAvailable never appears in it.
        return "{{ NetworkStatusEventArgs }}";
    }
}
