/*
 * Publishes network status changes: Update forwards a NetworkStatusEventArgs from the shared
 * Instance to every Updated subscriber, doing nothing when none is attached.
 */
namespace Welbetor.Events
{
    public class NetworkStatus
    {
        public NetworkStatus() { }

        private static readonly NetworkStatus SingletonInstance = new NetworkStatus();
        public static NetworkStatus Instance { get { return SingletonInstance; } }

        public event NetworkStatusUpdatedEventHandler Updated;
        public void Update(NetworkStatusEventArgs eva)
        {
            OnUpdated(eva);
        }

        protected virtual void OnUpdated(NetworkStatusEventArgs eva)
        {
            // is there any anonymous subscribers?
            Updated?.Invoke(this, eva);
        }
    }
}
