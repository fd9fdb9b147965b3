using System.Net.Http;
using System.Net.NetworkInformation;
using Welbetor.Crawler;
using Welbetor.Utils;

namespace Welbetor.Cocoa.Xplat
{
    public class NetworkStatus : INetworkStatus
    {
        /// <summary>
        /// A real connection within the last 2 seconds counts as proof of internet without probing.
        /// </summary>
        static readonly TimeSpan SuccessRelief = TimeSpan.FromSeconds(2);
        /// <summary>
        /// A probe result is reused for 15 seconds, so repeated calls cause at most one request per
        /// window.
        /// </summary>
        static readonly TimeSpan ProbeMemo = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Starting at MinValue makes the first call past the earlier checks always probe.
        /// </summary>
        bool lastProbeResult = false;
        DateTime lastProbe = DateTime.MinValue;

        public async Task<bool> HasInternet()
        {
            // No OS-level interface up means there is no internet, settled with no network traffic at all.
            if (!HasLiveInterface())
                return false;

            // A connection just succeeded, so the internet works right now.
            if (DateTime.UtcNow - (Client.GetLastSuccessfulConnection() ?? DateTime.MinValue) < SuccessRelief)
                return true;

            // Otherwise prove it with a tiny request, remembering the answer for a short while.
            if (DateTime.UtcNow - lastProbe < ProbeMemo)
                return lastProbeResult;

            lastProbeResult = await Probe();
            // Timestamp is set after the await, so overlapping calls inside that gap can each
            // start a probe.
            lastProbe = DateTime.UtcNow;
            return lastProbeResult;
        }

        // The OS reports a network and at least one non-loopback interface is up.
        static bool HasLiveInterface()
        {
            return NetworkInterface.GetIsNetworkAvailable()
                && NetworkInterface.GetAllNetworkInterfaces().Any(static ni =>
                    ni.OperationalStatus == OperationalStatus.Up
                    && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        static async Task<bool> Probe()
        {
            try
            {
                using var client = new Client();
                // The generate_204 endpoint answers with an empty 204, which counts as success.
                var response = await client.GetResult(Settings.AtRemoteServices("https://www.gstatic.com/generate_204"), null!);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Ambiguous local failure: optimistically say online.
                return true;
            }
        }
    }
}
