/*
 * Classifies HTTP responses into ResourceType values, estimates transferred bytes, and screens
 * URLs for localhost, private-network addresses and ignored schemes. A Content-Type header passes
 * through GetMimeType, which strips parameters, and then through the ordered contentTypeMap table;
 * GetResourceType adds fallback rules on top of that match. The network helpers write to an
 * IProgress log and consult NetworkStatusInformation.Instance, refreshing it on demand, to tell a
 * lost connection from a server error and to wait for connectivity to return. Byte counts rebuild
 * an HTTP/1.1 status line and header block to estimate head size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Knapcode.SocketToMe.Http;
using Welbetor.Events;
using Welbetor.Models;
using Welbetor.Utils;

namespace Welbetor.Crawler
{
    partial class HttpUtils
    {
        /// <summary>
        /// Ordered table read by GetResourceTypeFromMimeType, where the first matching row wins, so
        /// a more specific pattern must sit before any broader prefix that would also match. Prefix
        /// rows match any MIME type that starts with the pattern, so "image/png" hits "image/";
        /// other rows need the whole type. Both compare ignoring case.
        /// </summary>
        static readonly (string Pattern, bool IsPrefix, ResourceType Type)[] contentTypeMap = [
            ("text/html", false, ResourceType.Page),
            ("image/", true, ResourceType.Image),
            ("text/css", false, ResourceType.CSS),
            ("application/javascript", false, ResourceType.Script),
            ("text/javascript", false, ResourceType.Script),
            ("audio/", true, ResourceType.Audio),
            ("video/", true, ResourceType.Video),
            ("application/rss", true, ResourceType.Feed),
            ("application/atom", true, ResourceType.Feed),
            ("text/plain", false, ResourceType.Text),
            ("application/pdf", false, ResourceType.Pdf),
            ("application/x-pdf", false, ResourceType.Pdf),
            ("application/vnd.openxmlformats-officedocument.wordprocessingml.", true, ResourceType.Doc),
            ("application/vnd.ms-word.", true, ResourceType.Doc),
            ("application/msword", false, ResourceType.Doc),
            ("application/vnd.openxmlformats-officedocument.spreadsheetml.", true, ResourceType.Sheet),
            ("application/vnd.ms-excel", true, ResourceType.Sheet),
            ("text/csv", false, ResourceType.Sheet),
            ("text/tab-separated-values", false, ResourceType.Sheet),
            ("application/vnd.openxmlformats-officedocument.presentationml.", true, ResourceType.Deck),
            ("application/vnd.ms-powerpoint", true, ResourceType.Deck),
        ];
        /// <summary>
        /// Keeps only the MIME type from a Content-Type value: "text/html; charset=utf-8" gives
        /// "text/html", and a value without ';' is only trimmed. The result is a slice of the
        /// input, so no string is allocated.
        /// </summary>
        static ReadOnlySpan<char> GetMimeType(string contentTypeHeader)
        {
            var contentType = contentTypeHeader.AsSpan();
            var semi = contentType.IndexOf(';');
            var mimeType = semi == -1 ? contentType : contentType[..semi];
            return mimeType.Trim();
        }

        /// <summary>
        /// Returns Unknown when no row matches, for example "application/octet-stream".
        /// </summary>
        static ResourceType GetResourceTypeFromMimeType(ReadOnlySpan<char> mimeType)
        {
            foreach (var (pattern, isPrefix, type) in contentTypeMap)
            {
                if (isPrefix
                    ? mimeType.StartsWith(pattern.AsSpan(), StringComparison.OrdinalIgnoreCase)
                    : mimeType.Equals(pattern.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    return type;
                }
            }
            return ResourceType.Unknown;
        }

        public static ResourceType GetResourceTypeFromContentType(string contentTypeHeader)
        {
            return GetResourceTypeFromMimeType(GetMimeType(contentTypeHeader));
        }

        /// <summary>
        /// Matches hrefs whose scheme is one of the listed non-HTTP schemes, ignoring case; the
        /// pattern is anchored at the start and needs the colon, so "mailto:x" matches but "mailto"
        /// alone does not.
        /// </summary>
        [GeneratedRegex(@"^(data|mailto|tel|fax|javascript|ftp|vscode|about|ipfs|irc|bitcoin|dogecoin|litecoin|dash)\:", RegexOptions.IgnoreCase)]
        private static partial Regex IgnoredProtocolRegex();

        /// <summary>
        /// fallbackType is the type the caller expects, and it is kept unless the header yields
        /// something better; only the first Content-Type value is read. Example: fallback Image
        /// with "image/webp" gives Image; fallback Unknown with "application/zip" matches no row
        /// and becomes Blob; fallback Script with "application/zip" stays Script.
        /// </summary>
        public static ResourceType GetResourceType(Uri url, HttpContentHeaders cheaders, ResourceType fallbackType)
        {
            var result = fallbackType;
            if (cheaders.TryGetValues("Content-Type", out var contentTypes))
            {
                var mimeType = GetMimeType(contentTypes.First());
                var foundType = GetResourceTypeFromMimeType(mimeType);
                // An HTML response loaded as a frame is treated as unmatched, so the result stays
                // Frame instead of turning into Page.
                if (foundType == ResourceType.Page &&
                    fallbackType == ResourceType.Frame)
                {
                    foundType = ResourceType.Unknown;
                }
                if (foundType != ResourceType.Unknown)
                {
                    result = foundType;
                }
                else if (fallbackType == ResourceType.Unknown &&
                         mimeType.StartsWith("application/", StringComparison.OrdinalIgnoreCase))
                {
                    result = ResourceType.Blob;
                }
            }
            return result;
        }

        /// <summary>
        /// Logs two lines to the progress log, and only for status 429; the caller decides what to
        /// do with a true result.
        /// </summary>
        public static bool IsTooManyRequests(int status, IProgress<CrawlLogEventArgs> progressLogInterface)
        {
            if (status == 429)
            {
                progressLogInterface.Report(new CrawlLogEventArgs("🚫 429 Too Many Requests", 0));
                progressLogInterface.Report(new CrawlLogEventArgs("  ☇ consider a crawl delay or path exclusion", 0));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Polls connectivity every 100 ms and forces a fresh check each time. Returns true as soon
        /// as the network is back and false after 5 minutes offline; cancelling the token ends the
        /// wait through the exception Task.Delay throws. About once per 60 s of waiting it logs a
        /// progress line carrying that cycle's elapsed milliseconds.
        /// </summary>
        public static async Task<bool> WaitForNetworkPostFailure(IProgress<CrawlLogEventArgs> progressLogInterface, CancellationToken token)
        {
            progressLogInterface.Report(new CrawlLogEventArgs("🤖 network failure, waiting", 0));
            var cycleMillis = 100;
            var swTotal = Stopwatch.StartNew();
            var swCycle = Stopwatch.StartNew();
            while (true)
            {
                await Task.Delay(cycleMillis, token);
                if (await HasInternetConnectivity(immediate: true))
                {
                    return true;
                }
                if (swTotal.Elapsed.TotalMinutes >= 5)
                {
                    progressLogInterface.Report(new CrawlLogEventArgs("🤖 offline for 5 min, pausing crawl", 0));
                    return false;
                }
                if (swCycle.Elapsed.TotalSeconds >= 60)
                {
                    progressLogInterface.Report(new CrawlLogEventArgs("🤖 waiting for network", (long)swCycle.Elapsed.TotalMilliseconds));
                    swCycle.Restart();
                }
            }
        }

        /// <summary>
        /// With immediate false the cached state of NetworkStatusInformation.Instance is returned
        /// as it is; with true it is refreshed first.
        /// </summary>
        public static async Task<bool> HasInternetConnectivity(bool immediate)
        {
            if (immediate)
            {
                await NetworkStatusInformation.Instance.UpdateConnectivity();
            }
            return NetworkStatusInformation.Instance.IsInternetAvailable;
        }

        public static bool UriIsHttp(Uri? uri)
        {
            return uri != null &&
                   (uri.Scheme == "http" || uri.Scheme == "https");
        }

        /// <summary>
        /// Returns Unknown when the response has no Content-Type header.
        /// </summary>
        public static ResourceType GetPageResourceTypeFromUniformResponse(UniformResponse response)
        {
            var mimeType = response.GetHeader("Content-Type");
            return mimeType != null
                ? GetResourceTypeFromContentType(mimeType)
                : ResourceType.Unknown;
        }


        public static Uri? GenerateErrorUri(string href)
        {
            Uri.TryCreate("error://malformed/?" + Uri.EscapeDataString(href),
                          UriKind.Absolute, out var uri);
            return uri;
        }

        /// <summary>
        /// True for the host name "localhost" in any case, or for a loopback IP literal such as
        /// 127.0.0.1.
        /// </summary>
        public static bool UriIsLocalhost(Uri uri)
        {
            var host = uri.Host;
            var isHostname = host.Equals("localhost", StringComparison.CurrentCultureIgnoreCase);
            var isIP = IPAddress.TryParse(host, out var ip) && ip != null && IPAddress.IsLoopback(ip);
            return isHostname || isIP;
        }

        /// <summary>
        /// Only IP-literal hosts are checked against the ranges below; any other host name returns
        /// false, so a DNS name that resolves to a private address is not caught.
        /// </summary>
        public static bool UriIsPrivateIp(Uri uri)
        {
            if (UriIsLocalhost(uri))
            {
                return true;
            }

            var jsHost = uri.Host;
            // Uri.Host wraps IPv6 literals in brackets, and these must be removed before parsing.
            if (!IPAddress.TryParse(jsHost.Trim(['[', ']']), out var jsIp))
            {
                return false;
            }
            if (jsIp.IsIPv4MappedToIPv6)
            {
                jsIp = jsIp.MapToIPv4();
            }
            var ipBytes = jsIp.GetAddressBytes();
            if (jsIp.AddressFamily == AddressFamily.InterNetwork)
            {
                switch (ipBytes[0])
                {
                    case 10:
                        return true;
                    case 172:
                        if (ipBytes[1] >= 16 && ipBytes[1] <= 31)
                            return true;
                        break;
                    case 192:
                        if (ipBytes[1] == 168)
                            return true;
                        break;
                    case 169:
                        if (ipBytes[1] == 254)
                            return true;
                        break;
                    case 100:
                        if (ipBytes[1] >= 64 && ipBytes[1] <= 127)
                            return true;
                        break;
                    case 0:
                        return true;
                }
            }
            else
            {
                // fc00::/7 unique local addresses: masking the low bit of the first byte lets both
                // 0xFC and 0xFD match.
                if ((ipBytes[0] & 0xFE) == 0xFC)
                {
                    return true;
                }
                // fe80::/10 link-local: the first byte is 0xFE and the top two bits of the second
                // byte are 10.
                if (ipBytes[0] == 0xFE && (ipBytes[1] & 0xC0) == 0x80)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks to see if the scheme of the href is an uninteresting send/receive non-http protocol
        /// </summary>
        public static bool HrefIsNoise(string href)
        {
            return IgnoredProtocolRegex()
                .IsMatch(href.Trim());
        }

        /// <summary>
        /// Estimates bytes on the wire as head size plus body size. A Content-Length header comes
        /// first; without it, the encoded body size is used only after the body is read and the
        /// content is a DecompressedContent; otherwise 0 is returned. Head size comes from
        /// DecompressedContent.HeadLength when there is one, or else from GetHeadLength, and the
        /// sum is clamped to uint.MaxValue.
        /// </summary>
        public static uint GetTransferred(HttpResponseMessage response, bool bodyRead)
        {
            if (response.Content == null)
            {
                return 0;
            }
            long bodyBytes;
            var encodeContent = response.Content as DecompressedContent;
            // Reading NonValidated skips header parsing; the value is turned into text before it
            // is parsed as a number.
            if (response.Content.Headers.NonValidated.TryGetValues("Content-Length", out var contentLength) &&
                long.TryParse(contentLength.ToString(), out var contentLengthLong))
            {
                bodyBytes = contentLengthLong;
            }
            else if (bodyRead &&
                     encodeContent != null)
            {
                bodyBytes = encodeContent.EncodedBodySize;
            }
            else
            {
                return 0;
            }
            return (uint)Math.Min((encodeContent?.HeadLength ?? GetHeadLength(response)) + bodyBytes, uint.MaxValue);
        }

        /// <summary>
        /// Builds the same estimate from raw parts and also clamps it to uint.MaxValue.
        /// </summary>
        public static uint GetTransferred(int statusCode, string? reasonPhrase, List<KeyValuePair<string, string>> headers, long bodyLength)
        {
            return (uint)Math.Min(GetHeadLength(statusCode, reasonPhrase, headers) + bodyLength, uint.MaxValue);
        }

        /// <summary>
        /// Flattens response and content headers into one name/value pair per value, so a header
        /// with two values is counted twice, each time with its name.
        /// </summary>
        public static long GetHeadLength(HttpResponseMessage response)
        {
            var flatHeaders = new List<KeyValuePair<string, string>>();
            IEnumerable<KeyValuePair<string, HeaderStringValues>> useHeaders =
                response.Content != null
                    ? response.Headers.NonValidated.Concat(response.Content.Headers.NonValidated)
                    : response.Headers.NonValidated;
            foreach (var h in useHeaders)
            {
                foreach (var value in h.Value)
                {
                    flatHeaders.Add(new KeyValuePair<string, string>(h.Key, value));
                }
            }
            return GetHeadLength((int)response.StatusCode, response.ReasonPhrase, flatHeaders);
        }
        /// <summary>
        /// Approximates the HTTP/1.1 head size in characters, not encoded bytes. Example: status
        /// 200 with "OK" gives "HTTP/1.1 200 OK\r\n", which is 17, plus 2 for the blank line that
        /// ends the head, making 19; the header "Content-Type: text/html" adds 12 + 9 + 4 for ": "
        /// and "\r\n", which is 25.
        /// </summary>
        public static long GetHeadLength(int statusCode, string? reasonPhrase, IEnumerable<KeyValuePair<string, string>> headers)
        {
            // A missing reason phrase is filled with the framework default for the code, read from
            // a throwaway HttpResponseMessage; codes outside 100–999 leave it empty.
            if (reasonPhrase == null &&
                statusCode >= 100 &&
                statusCode <= 999)
            {
                using var rm = new HttpResponseMessage((System.Net.HttpStatusCode)statusCode);
                reasonPhrase = rm.ReasonPhrase;
            }
            long headLength = $"HTTP/1.1 {statusCode} {reasonPhrase}\r\n".Length + 2;
            foreach (var h in headers)
            {
                headLength += h.Key.Length + h.Value.Length + 4;
            }
            return headLength;
        }

        /// <summary>
        /// Counts 524, or a 503 whose header text names a connection or cancellation exception, as
        /// a network failure only when a fresh check finds no internet; while the internet is up,
        /// the same status is an ordinary server response and the result is false.
        /// </summary>
        public static async Task<bool> IsNetworkFailure(int status, string headers)
        {
            if (status == 524 ||
                (status == 503 &&
                 (headers.Contains("HttpRequestException") ||
                  headers.Contains("Exception: No such host is known") ||
                  headers.Contains("TaskCanceledException"))))
            {
                if (!await HttpUtils.HasInternetConnectivity(immediate: true))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a short display name from the last path segment, ignoring trailing slashes, and
        /// falls back to the host. Examples: "/docs/guide/" gives "guide", "/docs/index.html" gives
        /// "docs", and both "/" and "/index.html" give the host.
        /// </summary>
        public static string GetUrlShortLabel(Uri uri)
        {
            var path = uri.AbsolutePath.AsSpan().TrimEnd('/');
            if (path.IsEmpty)
            {
                return uri.Host;
            }
            var lastSlashIndex = path.LastIndexOf('/');
            var trailingSlice = lastSlashIndex >= 0 ? path[(lastSlashIndex + 1)..] : path;
            if (trailingSlice.IsEmpty)
            {
                return uri.Host;
            }
            if (trailingSlice.Equals("index.html".AsSpan(), StringComparison.Ordinal))
            {
                // An index of 0 means the path is "/index.html", with no parent folder to name.
                if (lastSlashIndex <= 0)
                {
                    return uri.Host;
                }
                var subpath = path[..lastSlashIndex];
                var secondSlashIndex = subpath.LastIndexOf('/');
                var subpathTrailing = secondSlashIndex >= 0 ? subpath[(secondSlashIndex + 1)..] : subpath;
                if (!subpathTrailing.IsEmpty)
                {
                    return subpathTrailing.ToString();
                }
                return uri.Host;
            }
            return trailingSlice.ToString();
        }

    }
}
