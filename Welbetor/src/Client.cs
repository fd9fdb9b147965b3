/*
 * Wraps HTTP access for a crawler that fetches pages per project. Each Client takes an HttpClient
 * from its own pool when constructed and sets the timeout and User-Agent on it. All pooled clients
 * share one static handler chain. HEAD and GET requests carry headers taken from the project
 * settings, and the known network, scheme and redirect exceptions come back as synthetic
 * HttpResponseMessage objects tagged with an X-WelbeTor header instead of being thrown. Helpers
 * parse a response into HTML, XML, a header string or bytes. Every successful send stamps a static
 * timestamp shared by all instances, and Dispose returns the HttpClient to the pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using HtmlAgilityPack;
using Welbetor.Models;
using Welbetor.Utils;
using Knapcode.SocketToMe.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Welbetor
{
    public class Client : IDisposable
    {
        /// <summary>
        /// Built once when the type initialises, so the version string is fixed for the life of the
        /// process.
        /// </summary>
        public static readonly string UserAgent = String.Format("Mozilla/5.0 (Win64; x64) welbetor/{0} (+https://crawler.example/ua/)", Settings.ApplicationVersion);

        /// <summary>
        /// Shared by every Client instance and stays null until the first request that completes
        /// without throwing.
        /// </summary>
        private static DateTime? lastSuccessfulConnection = default(DateTime?);
        private static object lastSuccessfulConnectionLock = new object();

        /// <summary>
        /// The pool is an instance field, so each Client has its own pool. The factory runs only
        /// when the pool needs a new object, by which time the static RedirectionHandler below has
        /// been initialised.
        /// </summary>
        private readonly Pool<HttpClient> httpClientPool = new Pool<HttpClient>(() =>
        {
            return new HttpClient(RedirectionHandler);
        });

        /// <summary>
        /// One handler instance sits under every HttpClient any pool creates, so connection state
        /// in the inner handler is shared across clients.
        /// </summary>
        private static readonly HttpMessageHandler RedirectionHandler = new RedirectingHandler() { InnerHandler = GetDefaultHandler() };

        private static void updateLastSuccessfulConnection()
        {
            lock (lastSuccessfulConnectionLock)
            {
                lastSuccessfulConnection = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Reads the shared timestamp without taking the lock used by the writer above.
        /// </summary>
        public static DateTime? getLastSuccessfulConnection() => lastSuccessfulConnection;

        public static HttpMessageHandler GetDefaultHandler()
        {
            // The null-conditional chain falls through to the local handler whenever no service
            // provider is set, no IHttpHandler is registered, or the registered one returns null.
            HttpMessageHandler? handler = ServiceHelper.Default?.GetService<IHttpHandler>()?.GetMessageHandler();

            // The fallback handler decompresses gzip and deflate bodies itself, so callers read
            // plain content.
            return handler ?? new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        }

        public Client()
        {
            // Project must be set before GetPooledHttpClient runs, because that method reads the
            // project settings for the timeout. A null project falls back to default
            // ProjectCrawlSettings.
            this.Project = null;
            this.HttpClient = GetPooledHttpClient();
        }

        public Client(Project project)
        {
            // Assigned first for the same reason as the parameterless constructor: the pooled
            // client's timeout comes from this project's settings.
            this.Project = project;
            this.HttpClient = GetPooledHttpClient();
        }

        public HttpClient HttpClient { get; set; }

        public Project Project { get; set; }

        public static Uri SanitizeUri(Uri inUri)
        {
            UriBuilder uribuilder = new UriBuilder(inUri);
            // Collapses runs of slashes in the path while UriBuilder keeps host, port and query.
            // For example, a path of "//x///y" becomes "/x/y".
            uribuilder.Path = Regex.Replace(inUri.AbsolutePath, "/+", "/");
            return uribuilder.Uri;
        }

        /// <summary>
        /// Fallback address handed out by GetHostIp when a name resolves to nothing.
        /// </summary>
        public static IPAddress GetDefaultIp() => IPAddress.Parse("192.0.2.0");

        public static async Task<IPAddress> GetHostIp(string hostname)
        {
            IPAddress[] ipAddresses;
            try
            {
                // A resolution failure surfaces as SocketException and is turned into an empty
                // list. Other exceptions, such as those for an invalid hostname argument, still
                // propagate.
                ipAddresses = await Dns.GetHostAddressesAsync(hostname);
            }
            catch (SocketException)
            {
                ipAddresses = Array.Empty<IPAddress>();
            }
            // Returns the first resolved address, in whatever order DNS gave them. The default IP
            // is reached only when the list is empty.
            foreach (var ipAddress in ipAddresses)
            {
                return ipAddress;
            }
            return GetDefaultIp();
        }

        public HttpClient GetPooledHttpClient()
        {
            var settings = this.Project != null ? this.Project.SettingsObject : new ProjectCrawlSettings();

            var client = httpClientPool.GetObject();

            // NetworkTimout is taken as whole seconds, so a setting of 30 gives a 30-second
            // request timeout.
            client.Timeout = new TimeSpan(0, 0, Convert.ToInt32(settings.NetworkTimout));

            client.DefaultRequestHeaders.Add("User-Agent", UserAgent);

            return client;
        }

        public void PutPooledHttpClient(HttpClient client) => httpClientPool.PutObject(client);

        public void Dispose()
        {
            // The HttpClient is handed back to the pool, not disposed. Clearing the fields
            // afterwards makes later GetHead or GetResult calls on this instance throw "Client
            // HttpClient is null".
            if (this.HttpClient != null) PutPooledHttpClient(this.HttpClient);
            this.Project = null;
            this.HttpClient = null;
            GC.SuppressFinalize(this);
        }

        public Uri? CleanUri(string targetHref, Uri? contextUri)
        {
            Uri? projectUrl = Project?.Url;
            // Drops any fragment, so "page.html#top" becomes "page.html". Fragments never reach
            // the server anyway.
            targetHref = targetHref.Split('#')[0];

            if (targetHref.StartsWith("//") && projectUrl != null)
            {
                targetHref = projectUrl.Scheme + ":" + targetHref;
            }

            if (contextUri != null && !targetHref.StartsWith("http"))
            {
                try
                {
                    return SanitizeUri(new Uri(contextUri, targetHref));
                }
                catch (UriFormatException)
                {
                    return null;
                }
            }
            else
            {
                Uri? uriResult;

                // Without a context, only an href that parses as absolute is accepted. Anything
                // relative yields null.
                if (Uri.TryCreate(targetHref, UriKind.Absolute, out uriResult))
                {
                    return SanitizeUri(uriResult);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Every error response has an empty StringContent body, so the content readers below
        /// always have something to read.
        /// </summary>
        public HttpResponseMessage GetNetworkErrorResponse(ArgumentException exception)
        {
            var document = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.ServiceUnavailable,
                Content = new StringContent(String.Empty)
            };

            var innerException = exception.InnerException;

            if (innerException != null)
            {
                string message = innerException.Message.ToString();
                // Strips a fixed placeholder sentence and all tabs and line breaks, so the header
                // value stays on one line.
                message = Regex.Replace(message.Replace("The text associated with this error code could not be found.", String.Empty), @"\t|\n|\r", String.Empty);
                message = message.Trim();

                document.Headers.Add("X-WelbeTor", "Exception: " + message);
            }
            else
            {

                // Takes the first line of ToString up to its first colon, which is the exception
                // type name. For example, "System.ArgumentException: bad value" gives
                // "System.ArgumentException".
                document.Headers.Add("X-WelbeTor", exception.ToString().Split('\n').First().Split(':').First());
            }

            return document;
        }

        public HttpResponseMessage GetNetworkErrorResponse(WebException exception)
        {
            var document = new HttpResponseMessage
            {
                StatusCode = (HttpStatusCode)524,
                Content = new StringContent(String.Empty),
                Headers = { { "X-WelbeTor", exception.ToString().Split('\n').First().Split(':').First() } }
            };

            return document;
        }

        /// <summary>
        /// Same layout as the ArgumentException overload: the inner exception's message when there
        /// is one, otherwise the type name.
        /// </summary>
        public HttpResponseMessage GetNetworkErrorResponse(HttpRequestException exception)
        {
            var document = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.ServiceUnavailable,
                Content = new StringContent(String.Empty)
            };

            var innerException = exception.InnerException;

            if (innerException != null)
            {
                string message = innerException.Message.ToString();
                message = Regex.Replace(message.Replace("The text associated with this error code could not be found.", String.Empty), @"\t|\n|\r", String.Empty);
                message = message.Trim();

                document.Headers.Add("X-WelbeTor", "Exception: " + message);
            }
            else
            {

                document.Headers.Add("X-WelbeTor", exception.ToString().Split('\n').First().Split(':').First());
            }

            return document;
        }

        /// <summary>
        /// Timeouts from HttpClient.Timeout arrive as TaskCanceledException and end up here as 503.
        /// </summary>
        public HttpResponseMessage GetNetworkErrorResponse(TaskCanceledException exception)
        {
            var document = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.ServiceUnavailable,
                Content = new StringContent(String.Empty),
                Headers = { { "X-WelbeTor", exception.ToString().Split('\n').First().Split(':').First() } }
            };

            return document;
        }

        public HttpResponseMessage GetSchemeErrorResponse(NotSupportedException exception)
        {
            var document = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.BadRequest,
                Content = new StringContent(String.Empty),
                Headers = { { "X-WelbeTor", exception.ToString().Split('\n').First().Split(':').First() } }
            };

            return document;
        }

        public HttpResponseMessage GetRedirectErrorResponse(InvalidOperationException exception)
        {
            var document = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.BadRequest,
                Content = new StringContent(String.Empty),
                Headers = { { "X-WelbeTor", exception.Message.ToString().Split('\n').First().Split(':').First() } }
            };

            return document;
        }

        public HttpResponseMessage GetNetworkErrorResponse(SocketException exception)
        {
            var document = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.ServiceUnavailable,
                Content = new StringContent(String.Empty),
                Headers = { { "X-WelbeTor", exception.ToString().Split('\n').First().Split(':').First() } }
            };

            return document;
        }

        public HttpResponseMessage GetNetworkErrorResponse(InvalidDataException exception)
        {
            var document = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.ServiceUnavailable,
                Content = new StringContent(String.Empty),
                Headers = { { "X-WelbeTor", exception.ToString().Split('\n').First().Split(':').First() } }
            };

            return document;
        }

        public HttpResponseMessage GetParserErrorDocument()
        {
            // Marks a document that could not be parsed, using status 302 and a fixed header
            // value.
            var document = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.Found,
                Content = new StringContent(String.Empty),
                Headers = { { "X-WelbeTor", "Unparsable HTML" } }
            };

            return document;
        }

        /// <summary>
        /// Maps HttpRequestException, cancellation or timeout, SocketException,
        /// NotSupportedException, ArgumentException and InvalidOperationException to error
        /// responses, as GetResult does. Any other exception propagates to the caller.
        /// </summary>
        public async Task<HttpResponseMessage> GetHead(string url, Uri context)
        {
            if (HttpClient == null)
            {
                throw (new Exception("Client HttpClient is null"));
            }

            // An href that cannot be resolved throws here, outside the try, so the caller gets an
            // exception rather than an error response.
            Uri? cleanContextUri = CleanUri(url, context);

            if (cleanContextUri == null)
            {
                throw (new Exception("Uri is null"));
            }

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Head, cleanContextUri.AbsoluteUri))
                {
                    AddHeadersPreRequest(request, cleanContextUri);
                    var response = await HttpClient.SendAsync(request);
                    // Clearing any Authorization default right after the send keeps it from
                    // reaching the next request on this pooled client, which may target another
                    // host. The project Authorization header is set on the request itself, so it
                    // does not remain on the client if SendAsync throws.
                    RemoveHeadersPostRequest();
                    updateLastSuccessfulConnection();
                    return response;
                }
            }
            catch (HttpRequestException ex)
            {
                return GetNetworkErrorResponse(ex);
            }
            catch (TaskCanceledException ex)
            {
                return GetNetworkErrorResponse(ex);
            }
            catch (SocketException ex)
            {
                return GetNetworkErrorResponse(ex);
            }
            catch (NotSupportedException ex)
            {
                return GetSchemeErrorResponse(ex);
            }
            catch (ArgumentException ex)
            {
                return GetNetworkErrorResponse(ex);
            }
            catch (InvalidOperationException ex)
            {
                return GetRedirectErrorResponse(ex);
            }
        }

        public async Task<HttpResponseMessage> GetResult(string url, Uri context)
        {
            if (HttpClient == null)
            {
                throw (new Exception("Client HttpClient is null"));
            }

            // Unlike GetHead, the null check is folded into one line, but it still throws outside
            // the try and so reaches the caller.
            Uri cleanContextUri = CleanUri(url, context) ?? throw (new Exception("Uri is null"));

            HttpResponseMessage response;

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, cleanContextUri.AbsoluteUri))
                {
                    AddHeadersPreRequest(request, cleanContextUri);
                    response = await HttpClient.SendAsync(request);
                    RemoveHeadersPostRequest();
                    updateLastSuccessfulConnection();
                    return response;
                }
            }
            catch (HttpRequestException ex)
            {
                return GetNetworkErrorResponse(ex);
            }
            catch (TaskCanceledException ex)
            {
                return GetNetworkErrorResponse(ex);
            }
            catch (SocketException ex)
            {
                return GetNetworkErrorResponse(ex);
            }
            catch (InvalidDataException ex)
            {
                return GetNetworkErrorResponse(ex);
            }
            catch (ArgumentException ex)
            {
                return GetNetworkErrorResponse(ex);
            }
            catch (NotSupportedException ex)
            {
                return GetSchemeErrorResponse(ex);
            }
            catch (WebException ex)
            {
                return GetNetworkErrorResponse(ex);
            }
            catch (InvalidOperationException ex)
            {
                return GetRedirectErrorResponse(ex);
            }
            catch (Exception)
            {
                throw (new Exception("Unhandled exception"));
            }
        }

        public async Task<HtmlDocument?> GetContentDocument(string url, Uri context)
        {
            // Error responses still produce a document, parsed from their empty body. Unlike the
            // overload below, a failure inside Load propagates here.
            var result = await GetResult(url, context);

            var stream = await result.Content.ReadAsStreamAsync();

            var doc = new HtmlDocument();

            doc.Load(stream);

            stream.Dispose();

            return doc;
        }

        public async Task<HtmlDocument> GetContentDocument(HttpResponseMessage result)
        {
            var doc = new HtmlDocument();

            if (result == null || result.Content == null)
            {
                return doc;
            }

            var stream = await result.Content.ReadAsStreamAsync();

            try
            {
                doc.Load(stream);
            }
            catch (Exception)
            {
                // On a parse failure the response, not the document, is marked, and whatever the
                // document holds is still returned. Headers.Add appends, so a response already
                // tagged gains a second value.
                result.Headers.Add("X-WelbeTor", "Unparsable HTML");
            }

            stream.Dispose();

            return doc;
        }

        public async Task<XmlDocument> GetContentXml(HttpResponseMessage result)
        {
            var doc = new XmlDocument();

            if (result == null || result.Content == null)
            {
                return doc;
            }

            var stream = await result.Content.ReadAsStreamAsync();

            try
            {
                doc.Load(stream);
            }
            catch (Exception)
            {
                // Same marking scheme as the HTML reader, with "Unparsable XML" as the value.
                result.Headers.Add("X-WelbeTor", "Unparsable XML");
            }

            stream.Dispose();

            return doc;
        }

        public string GetContentHeaders(HttpResponseMessage result)
        {
            if (result == null || result.Headers == null)
            {
                return String.Empty;
            }

            // Content headers such as Content-Type live on HttpContent, not on the response, so
            // both sets are merged when a body exists.
            IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers = (result.Content != null) ? result.Headers.Concat(result.Content.Headers) : result.Headers;

            var headerStrings = headers?.Select(kvp =>
            {
                // A header with several values is joined with spaces, for example "Cache-Control:
                // no-cache no-store". The lines are then joined with "\n".
                return string.Format("{0}: {1}", kvp.Key, string.Join(" ", kvp.Value));
            });

            return string.Join("\n", headerStrings);
        }

        public async Task<byte[]> GetContentBytes(string url, Uri context)
        {
            byte[] bytes = null;

            try
            {
                // GetResult already turns send failures into responses, so any
                // HttpRequestException reaching the outer catch comes from reading the body. A
                // null or unresolvable href still throws through.
                var result = await GetResult(url, context);

                // Only 2xx responses yield bytes. Every other status, including the synthetic 503,
                // 524 and 400 error responses, ends with an empty array.
                if (result.IsSuccessStatusCode)
                {
                    try
                    {
                        bytes = await result.Content.ReadAsByteArrayAsync();
                        result.Dispose();
                        return bytes;
                    }
                    catch (NullReferenceException)
                    {
                        // Reached when Content is null. bytes is still null at that point, so an
                        // empty array is returned.
                        return bytes ?? (new byte[] { });
                    }
                }
            }
            catch (HttpRequestException)
            {

            }

            return Array.Empty<byte>();
        }

        private List<ProjectCrawlSettingsHeader> GetRequestHeaders(Uri destination)
        {
            List<ProjectCrawlSettingsHeader> requestHeaders = new List<ProjectCrawlSettingsHeader>();

            if (Project == null)
            {
                return requestHeaders;
            }

            ProjectCrawlSettings settings = Project.SettingsObject;

            // The first configured User-Agent goes first in the list and is sent to every host,
            // not only the project's.
            var uaResult = settings.CrawlHeaders.Where((header) => header.Name == "User-Agent").FirstOrDefault();

            if (uaResult != null)
            {
                requestHeaders.Add(uaResult);
            }

            foreach (ProjectCrawlSettingsHeader header in settings.CrawlHeaders)
            {
                if (header.Name == "User-Agent")
                {
                    continue;
                }

                // Authority includes the port, so "a.test:8080" does not match "a.test". Every
                // configured X-Auth-Token is added, and any header that is not User-Agent or
                // X-Auth-Token is skipped here.
                if (header.Name == "X-Auth-Token" && destination.Authority == Project.Url.Authority)
                {
                    requestHeaders.Add(header);
                }
            }

            return requestHeaders;
        }

        private void AddHeadersPreRequest(HttpRequestMessage request, Uri uri)
        {
            foreach (ProjectCrawlSettingsHeader header in GetRequestHeaders(uri))
            {
                request.Headers.Add(header.Name, header.Value);
            }

            if (Project != null && uri.Authority == Project.Url.Authority && HttpClient != null)
            {
                var authorizationResult = Project.SettingsObject.CrawlHeaders.Where((header) => header.Name == "Authorization").FirstOrDefault();

                if (authorizationResult != null)
                {
                    // The setting is expected as "Scheme:credentials". "Basic:dXNlcg==" gives the
                    // scheme Basic and that token. A value with another colon, such as
                    // "Basic:user:pass", splits into three parts and is ignored.
                    var get = authorizationResult.Value.Split(":");
                    if (get.Length == 2)
                    {
                        var scheme = get[0];

                        // The comparison is case-sensitive. Only these two scheme names are sent,
                        // and only to the project's own authority.
                        if (scheme == "Basic" || scheme == "Bearer")
                        {
                            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(get[0], get[1]);
                        }
                    }
                }
            }
        }

        private void RemoveHeadersPostRequest()
        {
            // Only the client-wide default is cleared. Headers added to the request message itself
            // go away with that message.
            if (HttpClient?.DefaultRequestHeaders.Authorization != null)
            {
                HttpClient.DefaultRequestHeaders.Authorization = null;
            }
        }
    }
}
