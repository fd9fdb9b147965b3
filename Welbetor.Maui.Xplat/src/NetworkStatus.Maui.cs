using Welbetor.Utils;
using System.Diagnostics;using System.Net;
using System.Net.Http;

namespace Welbetor.Maui.Xplat
{
    public class NetworkStatus : INetworkStatus
    {
        private bool erroredDns = false;
        private const int successfuleRequestReliefMillis = 2000;

        public NetworkStatus()
        {
        }

        /// <summary>
        /// Reads connectivity on the main thread, then awaits the result here.
        /// </summary>
        public async Task<bool> HasInternet()
        {
            var tcs = new TaskCompletionSource<bool>();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var current = Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess;
                tcs.SetResult(current == Microsoft.Maui.Networking.NetworkAccess.Internet);
            });
            var connectivityResult = await tcs.Task;
            if (OperatingSystem.IsAndroid())
            {
                return await this.HasInternetAndroid(connectivityResult);
            }
            return connectivityResult;
        }

        /// <summary>
        /// A positive platform answer is trusted; a negative one is checked by a recent fetch, DNS,
        /// or HTTP.
        /// </summary>
        public async Task<bool> HasInternetAndroid(bool connectivityResult)
        {
            if (connectivityResult)
            {
                return connectivityResult;
            }

            // Android bypass! It always reports that there is no connectivity when there is (rarely?)
            var lastSuccessfulConnection = Welbetor.Fetch.Client.getLastSuccessfulConnection() ?? DateTime.MinValue;
            TimeSpan timeSinceSuccess = DateTime.UtcNow - lastSuccessfulConnection;
            // A successful request within the last 2000 ms counts as proof of internet.
            TimeSpan noInternetBuffer = new TimeSpan(0, 0, 0, 0, successfuleRequestReliefMillis);

            if (timeSinceSuccess < noInternetBuffer)
            {
                return true;
            }
            // After any unexpected DNS failure, later checks use HTTP only.
            if (!this.erroredDns)
            {
                return await TestDnsNetConnectivity();
            }
            // Some buggy devices, GalaxyA10 for example, have crippled proxy DNS resolvers, instead, use HTTP
            return await TestHttpConnectivity();
        }

        public async Task<bool> TestHttpConnectivity()
        {
            using var client = new Welbetor.Fetch.Client();
            try
            {
                var sw = Stopwatch.StartNew();
                var results = await client.GetResult("https://www.gstatic.com/generate_204");
                var totalSeconds = sw.Elapsed.TotalSeconds;
                // A 204 reply is a success code; any exception counts as offline.
                return results.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> TestDnsNetConnectivity()
        {
            // Usually error, but we can return host not found, still giving us internet
            // Randomize the base URL to avoid potential caching problems
            float seconds = DateTime.UtcNow.Second > 0 ? (DateTime.UtcNow.Second / 10) : 0;
            int rr = seconds > 0 ? (int)Math.Round(seconds) : 0;
            var addrType = System.Net.Sockets.AddressFamily.InterNetwork;
            // Example: minute 07 and rr 4 give 074.example.com.
            var baseUrl = $"{DateTime.UtcNow:mm}{rr}.example.com";

            double dnsAttemptSeconds = 2.0;
            // Lookups longer than two seconds are cancelled and count as offline.
            CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(dnsAttemptSeconds));
            var sw = Stopwatch.StartNew();

            try
            {
                var uo = await System.Net.Dns.GetHostEntryAsync(baseUrl, addrType, cts.Token);
                var totalSeconds = sw.Elapsed.TotalSeconds;
                return true;
            }
            catch (System.Net.Sockets.SocketException e)
            {
                // Host not found still means a resolver answered.
                if (e.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound)
                {
                    var totalSeconds = sw.Elapsed.TotalSeconds;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (OperationCanceledException) // DNS server too slow, or more likely, device has no data
            {
                return false;
            }
            catch (Exception)
            {
                this.erroredDns = true;
                return false;
            }
        }
    }
}
