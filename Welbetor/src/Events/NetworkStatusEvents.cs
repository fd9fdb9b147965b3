/*
 * Defines the network status event signature and its argument, which carries one
 * internet-available flag set at construction and still writable afterwards.
 */
namespace Welbetor.Events;
using System;
using System.Net.NetworkInformation;

public delegate void NetworkStatusUpdatedEventHandler(object sender, NetworkStatusEventArgs eva);

public class NetworkStatusEventArgs : EventArgs
{
    public NetworkStatusEventArgs(bool internetAvailable) => InternetAvailable = internetAvailable;

    public bool InternetAvailable { get; set; }

    /// <summary>
    /// Prints only the type name, never the flag.
    /// </summary>
    public override string ToString() => $"{{ {nameof(NetworkStatusEventArgs)} }}";
}
