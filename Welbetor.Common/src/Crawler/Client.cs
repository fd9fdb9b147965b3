using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using HtmlAgilityPack;
using Welbetor.Models;
using Welbetor.Utils;
using Knapcode.SocketToMe.Http;
using RenderGet.Core;

namespace Welbetor.Crawler;

/// <summary>
/// Shares one handler chain across every instance; each request builds a short-lived HttpClient
/// over it, and failures come back as responses tagged with an X-WelbeTor header instead of
/// exceptions.
/// </summary>
public class Client : IDisposable
{
    // the last time any request on any client completed
    private static DateTime? lastSuccessfulConnection;
    private static readonly Lock lastSuccessfulConnectionLock = new();

    private static void UpdateLastSuccessfulConnection()
    {
        using (lastSuccessfulConnectionLock.EnterScope())
        {
            lastSuccessfulConnection = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Read without taking the lock; the lock only serializes writers.
    /// </summary>
    public static DateTime? GetLastSuccessfulConnection() => lastSuccessfulConnection;

    public static readonly string UserAgent = "Mozilla/5.0 (Win64; x64) welbetor/"
        + Settings.ApplicationVersion + " (+https://crawler-info.example/ua/)";

    // one resolution per host covers the crawl. the cache is wiped wholesale on overflow, which
    // beats any LRU cleverness for a set that rarely exceeds a few hundred hosts
    private const int dnsCacheMax = 10000;
    private static readonly ConcurrentDictionary<string, IPAddress> dnsCache = new();

    // static so every client shares one connection pool; a crawl otherwise churns a TCP + TLS
    // handshake per asset, and a fresh HttpClient never reuses the pool of the one it replaced.

    // GetDefaultHandler is the innermost handler; RedirectionHandler fronts it with redirect
    // following and decompression, and WithCrawlerProxy attaches the project's proxy to it.
    public static HttpMessageHandler GetDefaultHandler()
    {
        // the embedder's shared handler goes first
        if (ServiceHelper.Default?.GetService<IHttpHandler>() is { } injected
            && injected.GetMessageHandler() is { } embedded)
        {
            return embedded;
        }

        return new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
    }

    // crawlerProxyAttached: set as a side effect of WithCrawlerProxy; true once the handler chain
    // can actually honor the project's proxy
    private static bool crawlerProxyAttached;

    // the signal for a proxy's 407 login refusal, for callers that inspect refusals without
    // going through this client's typed response paths
    public const string ProxyLoginRefusedSignal =
        "Proxy refused the login (407). Check the name and password in Options.";

    private static HttpMessageHandler? _redirectionHandler;

    private static HttpMessageHandler RedirectionHandler
    {
        get
        {
            // Built lazily once and then reused. Proxy attachment happens only here, so a WebProxy
            // swapped out later is never picked up by this chain. Two threads hitting this first
            // at the same moment may each build a chain.
            return _redirectionHandler ??= new DecompressingHandler()
            {
                InnerHandler = new RedirectingHandler(WithCrawlerProxy(GetDefaultHandler()))
            };
        }
    }

    // the project's crawler proxy is attached to the handler chain rather than left to the OS.
    // best-effort cast: handlers that aren't HttpClientHandler/SocketsHttpHandler are returned
    // unchanged
    private static HttpMessageHandler WithCrawlerProxy(HttpMessageHandler handler)
    {
        // Reset first, so a handler type outside both branches below leaves the flag false and
        // GetProxyRefusal can refuse.
        crawlerProxyAttached = false;
        try
        {
            if (handler is HttpClientHandler clientHandler)
            {
                clientHandler.Proxy = CrawlerProxy.WebProxy;
                clientHandler.UseProxy = true;
                crawlerProxyAttached = true;
            }
            else if (handler is SocketsHttpHandler socketsHandler)
            {
                socketsHandler.Proxy = CrawlerProxy.WebProxy;
                socketsHandler.UseProxy = true;
                crawlerProxyAttached = true;
            }
        }
        catch (PlatformNotSupportedException)
        {
            // platforms without proxy support leave the handler as it is
        }

        return handler;
    }

    // a refusal from the project's proxy settings, returned as a 503 before any request goes
    // out; every request path already handles that response
    private static async Task<HttpResponseMessage?> GetProxyRefusal()
    {
        // Runs before every request, so a proxy setting that now refuses stops the crawl even
        // though the handler chain was built earlier.
        CrawlerProxy proxy = await CrawlerProxy.Get().ConfigureAwait(false);
        string? refusal = proxy.Refusal;
        // proxy on but unreachable to this platform: refuse instead of silently going direct.
        if (refusal == null && proxy.Enabled && !crawlerProxyAttached)
        {
            refusal = "Proxy is on, and this platform's network handler can't use one. "
                    + "Manage the proxy in Options.";
        }

        // Returning null means go ahead; any other value is a 503 carrying the refusal text as its
        // signal.
        return refusal == null ? null : BuildErrorResponse(HttpStatusCode.ServiceUnavailable, refusal);
    }

    // constructors

    public Client()
    {
        Project = null;
    }

    public Client(Project project)
    {
        Project = project;
    }

    // create http client

    public HttpClient CreateHttpClient()
    {
        // With no project, the default settings object supplies NetworkTimeout.
        Welbetor.Utils.ProjectCrawlSettings settings = Project != null
            ? Project.SettingsObject
            : new Welbetor.Utils.ProjectCrawlSettings(Project);
        // NetworkTimeout is taken as whole seconds; 30 gives a 30 second timeout.
        var clientTimeout = new TimeSpan(0, 0, Convert.ToInt32(settings.NetworkTimeout));
        // disposeHandler false keeps the shared chain alive when this client is disposed after a
        // single request.
        HttpClient client = new(RedirectionHandler, disposeHandler: false)
        {
            Timeout = clientTimeout
        };

        // default user agent

        client.DefaultRequestHeaders.Add("User-Agent", UserAgent);

        // rest

        return client;
    }

    public Project? Project { get; set; }

    // clean uri

    public static Uri SanitizeUri(Uri inUri)
    {
        // only rewrite when there are consecutive slashes
        if (!inUri.AbsolutePath.Contains("//"))
        {
            return inUri;
        }

        // Only the path is collapsed, so "/a//b///c" becomes "/a/b/c"; query and fragment stay as
        // they were.
        UriBuilder builder = new(inUri)
        {
            Path = Regex.Replace(inUri.AbsolutePath, "/+", "/")
        };
        return builder.Uri;
    }

    // get hostname ip address

    // always the documentation address; stands in when a proxy is in use or a host doesn't resolve
    public static IPAddress GetDefaultIp()
    {
        return IPAddress.Parse("192.0.2.0");
    }

    public static async Task<IPAddress> GetHostIp(string hostname)
    {
        // proxied: skip OS DNS entirely, the proxy resolves the destination host
        if ((await CrawlerProxy.Get().ConfigureAwait(false)).IsUsable)
        {
            return GetDefaultIp();
        }

        if (dnsCache.TryGetValue(hostname, out IPAddress? cached))
        {
            return cached;
        }

        // wipe the cache wholesale once it grows past its limit
        if (dnsCache.Count > dnsCacheMax)
        {
            dnsCache.Clear();
        }

        IPAddress[] hostIpAddress;
        try
        {
            hostIpAddress = await Dns.GetHostAddressesAsync(hostname);
        }
        catch (SocketException)
        {
            // An unresolvable host falls through to the fallback address, which is cached, so a
            // failing host isn't looked up again.
            hostIpAddress = [];
        }

        // Only the first address is used and cached; TryAdd keeps whichever value arrived first
        // when calls race.
        foreach (IPAddress ip in hostIpAddress)
        {
            dnsCache.TryAdd(hostname, ip);
            return ip;
        }

        IPAddress fallback = GetDefaultIp();
        dnsCache.TryAdd(hostname, fallback);
        return fallback;
    }

    // clean

    public void Dispose()
    {
        Project = null;
        GC.SuppressFinalize(this);
    }

    // clean uri

    public Uri? CleanUri(string targetHref, Uri? contextUri)
    {
        // discard fragment

        int fragmentPosition = targetHref.IndexOf('#');
        // "page#top" becomes "page"; a bare "#x" becomes "", which resolves to the context page.
        targetHref = fragmentPosition >= 0 ? targetHref[..fragmentPosition] : targetHref;

        // use https on anything in // format

        if (targetHref.StartsWith("//"))
        {
            // Protocol-relative links always get https, whatever the scheme of the context page.
            targetHref = "https:" + targetHref;
        }

        // process uri

        if (contextUri != null && !targetHref.StartsWith("http"))
        {
            try
            {
                Uri tentative = new(contextUri, targetHref);
                tentative = RewriteUri(tentative);

                return SanitizeUri(tentative);
            }
            catch (UriFormatException)
            {
                return null;
            }
        }
        else if (Uri.TryCreate(targetHref, UriKind.Absolute, out Uri? absoluteURI))
        {
            Uri tentative = absoluteURI;
            tentative = RewriteUri(tentative);

            return SanitizeUri(tentative);
        }

        // return

        return null;
    }

    private Uri RewriteUri(Uri uri)
    {
        // No query, no settings, or no configured arguments means the URI comes back untouched.
        if (string.IsNullOrEmpty(uri.Query)
            || Project?.SettingsObject is null
            || Project.SettingsObject.RewriteUrlArguments == string.Empty)
        {
            return uri;
        }

        // trim whitespace around commas so "UID, TT, TTID" parses cleanly; skip empty and punctuated entries
        string[] rewriteArgs = [.. Project.SettingsObject.RewriteUrlArguments
            .Split(',')
            .Select(arg => arg.Trim())
            .Where(arg => !string.IsNullOrEmpty(arg))
            .Where(arg => !arg.Any(c => ":;\"'`<>(){}[]\\".Contains(c)))
            .Distinct()];

        if (rewriteArgs.Length == 0)
        {
            return uri;
        }

        NameValueCollection parsedQuery = System.Web.HttpUtility.ParseQueryString(uri.Query);
        bool changed = false;

        // snapshot the keys present, since matches are removed while iterating
        string[] presentKeys = [.. parsedQuery.AllKeys.Where(k => k != null)];

        foreach (string arg in rewriteArgs)
        {
            // "utm_*" drops every key beginning with "utm_", ignoring case; a lone "*" has an
            // empty prefix and drops every named key.
            if (arg.EndsWith('*'))
            {
                string prefix = arg.TrimEnd('*');
                foreach (string key in presentKeys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                {
                    parsedQuery.Remove(key);
                    changed = true;
                }
            }
            else if (parsedQuery[arg] != null)
            {
                parsedQuery.Remove(arg);
                changed = true;
            }
        }

        // An unchanged URI keeps its exact original query text instead of a re-encoded copy.
        if (!changed)
        {
            return uri;
        }

        UriBuilder builder = new(uri)
        {
            Query = parsedQuery.ToString()
        };
        return builder.Uri;
    }

    // convert exceptions to error responses

    private static HttpResponseMessage BuildErrorResponse(HttpStatusCode statusCode, string signal)
    {
        HttpResponseMessage response = new()
        {
            StatusCode = statusCode,
            Content = new StringContent(string.Empty)
        };

        // Callers read this header for the failure reason; the status code alone doesn't say what
        // failed.
        response.Headers.Add("X-WelbeTor", signal);
        return response;
    }

    private static string GetExceptionSignal(string exceptionText)
    {
        // Keeps the text before the first colon on the first line, which for Exception.ToString is
        // the exception type name, for example "System.Net.Sockets.SocketException".
        string target = exceptionText.Split('\n').First();
        return target.Split(':').First();
    }

    private static string GetInnerExceptionSignal(Exception exception)
    {
        Exception? innerException = exception.InnerException;
        if (innerException == null)
        {
            return GetExceptionSignal(exception.ToString());
        }
        else
        {
            string innerExceptionMessage = innerException.Message;
            // Strips the Windows placeholder text for error codes that have no message, then
            // removes tabs and line breaks so the value is valid as a single header value.
            innerExceptionMessage = innerExceptionMessage.Replace("The text associated "
                + "with this error code could not be found.", string.Empty);
            innerExceptionMessage = Regex.Replace(innerExceptionMessage, @"\t|\n|\r", string.Empty);
            innerExceptionMessage = innerExceptionMessage.Trim();
            return "Exception: " + innerExceptionMessage;
        }
    }

    public HttpResponseMessage GetNetworkErrorResponse(ArgumentException exception)
    {
        return BuildErrorResponse(HttpStatusCode.ServiceUnavailable, GetInnerExceptionSignal(exception));
    }

    public HttpResponseMessage GetNetworkErrorResponse(WebException exception)
    {
        // 524 isn't a member of HttpStatusCode; the cast keeps timeouts apart from 503 network
        // failures.
        return BuildErrorResponse((HttpStatusCode)524,
            GetExceptionSignal(exception.ToString()));
    }

    public HttpResponseMessage GetNetworkErrorResponse(TimeoutException exception)
    {
        return BuildErrorResponse((HttpStatusCode)524,
            GetExceptionSignal(exception.ToString()));
    }

    public HttpResponseMessage GetNetworkErrorResponse(HttpRequestException exception)
    {
        // 407 from a configured proxy (login refused) gets its own signal, so the crawler's
        // dedicated message and proxy-settings link can key on one fixed string
        if (exception.HttpRequestError == HttpRequestError.ProxyTunnelError
            && exception.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
        {
            return BuildErrorResponse(HttpStatusCode.ServiceUnavailable, ProxyLoginRefusedSignal);
        }

        return BuildErrorResponse(HttpStatusCode.ServiceUnavailable, GetInnerExceptionSignal(exception));
    }

    public HttpResponseMessage GetNetworkErrorResponse(TaskCanceledException exception)
    {
        return BuildErrorResponse(HttpStatusCode.ServiceUnavailable, GetExceptionSignal(exception.ToString()));
    }

    public HttpResponseMessage GetSchemeErrorResponse(NotSupportedException exception)
    {
        return BuildErrorResponse(HttpStatusCode.BadRequest, GetExceptionSignal(exception.ToString()));
    }

    public HttpResponseMessage GetRedirectErrorResponse(InvalidOperationException exception)
    {
        // redirect chain problems (invalid URI construction, redirect-to-redirect) aren't network
        // failures, so they come back as a 400 carrying the message's leading text as the signal.
        return BuildErrorResponse(HttpStatusCode.BadRequest, GetExceptionSignal(exception.Message));
    }

    public HttpResponseMessage GetNetworkErrorResponse(SocketException exception)
    {
        return BuildErrorResponse(HttpStatusCode.ServiceUnavailable, GetExceptionSignal(exception.ToString()));
    }

    public HttpResponseMessage GetNetworkErrorResponse(InvalidDataException exception)
    {
        // typically the DecompressingHandler encountered a Content-Encoding it couldn't decode
        return BuildErrorResponse(HttpStatusCode.ServiceUnavailable, GetExceptionSignal(exception.ToString()));
    }

    public HttpResponseMessage GetParserErrorDocument()
    {
        // 302 is used only to tag the parse failure; no Location header is set.
        return BuildErrorResponse(HttpStatusCode.Found, "Unparsable HTML");
    }

    // get head

    public async Task<HttpResponseMessage> GetHead(string url, Uri? context)
    {
        return await GetHead(url, context, CancellationToken.None);
    }

    public async Task<HttpResponseMessage> GetHead(string url, Uri? context, CancellationToken ctoken)
    {
        // Bad links throw here rather than becoming an error response, so callers must catch this
        // themselves.
        Uri uri = CleanUri(url, context) ?? throw new Exception("Uri is null");
        HttpClient client = CreateHttpClient();

        using (client)
        {
            if (await GetProxyRefusal().ConfigureAwait(false) is { } refusal)
            {
                // The refusal goes out before any connection is made.
                return refusal;
            }

            HttpResponseMessage result;
            try
            {
                HttpRequestMessage request = new(HttpMethod.Head, uri.AbsoluteUri);
                using (request)
                {
                    AddHeadersPreRequest(request, uri, client);
                    result = await client.SendAsync(request, ctoken).ConfigureAwait(false);
                    // The caller disposes the returned response; only the request and the client
                    // are disposed here.
                    RemoveHeadersPostRequest(client);
                    UpdateLastSuccessfulConnection();
                }
            }
            catch (HttpRequestException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (TaskCanceledException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (SocketException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (NotSupportedException exception)
            {
                result = GetSchemeErrorResponse(exception);
            }
            catch (ArgumentException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (InvalidOperationException exception)
            {
                result = GetRedirectErrorResponse(exception);
            }

            return result;
        }
    }

    // get document

    public async Task<HttpResponseMessage> GetResult(string url, Uri? context)
    {
        return await GetResult(url, context, CancellationToken.None);
    }

    public async Task<HttpResponseMessage> GetResult(string url, Uri? context, CancellationToken ctoken)
    {
        // The content is buffered fully before returning, so disposing the client doesn't cut the
        // body short.
        return await GetResult(url, context, ctoken, HttpCompletionOption.ResponseContentRead);
    }

    // ResponseHeadersRead lets callers that only want the leading bytes (e.g. MIME sniffing)
    // skip buffering the rest of the body. the connection stays open while the caller drains
    // headers; dispose the response to release it back to the pool

    public async Task<HttpResponseMessage> GetResult(string url, Uri? context,
        CancellationToken ctoken, HttpCompletionOption completionOption)
    {
        Uri uri = CleanUri(url, context) ?? throw new Exception("Uri is null");
        HttpClient client = CreateHttpClient();

        using (client)
        {
            if (await GetProxyRefusal().ConfigureAwait(false) is { } refusal)
            {
                return refusal;
            }

            HttpResponseMessage result;
            try
            {
                HttpRequestMessage request = new(HttpMethod.Get, uri.AbsoluteUri);
                using (request)
                {
                    AddHeadersPreRequest(request, uri, client);
                    result = await client.SendAsync(request, completionOption, ctoken).ConfigureAwait(false);
                    RemoveHeadersPostRequest(client);
                    UpdateLastSuccessfulConnection();
                }
            }
            catch (HttpRequestException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (TaskCanceledException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (SocketException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (InvalidDataException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (ArgumentException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (NotSupportedException exception)
            {
                result = GetSchemeErrorResponse(exception);
            }
            catch (WebException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (InvalidOperationException exception)
            {
                result = GetRedirectErrorResponse(exception);
            }
            catch (TimeoutException exception)
            {
                result = GetNetworkErrorResponse(exception);
            }
            catch (Exception exception)
            {
                throw new Exception("Unhandled exception", exception);
            }

            return result;
        }
    }

    // get content document (stream for memory)

    public async Task<HtmlDocument> GetContentDocument(string url, Uri? context)
    {
        // get stream

        HttpResponseMessage result = await GetResult(url, context);
        // Error responses carry an empty StringContent, so this yields an empty document and does
        // not throw.
        Stream contentStream = await result.Content.ReadAsStreamAsync();

        // load

        HtmlDocument doc = new();
        doc.Load(contentStream);
        contentStream.Dispose();

        return doc;
    }

    public async Task<HtmlDocument> GetContentDocument(HttpResponseMessage result)
    {
        HtmlDocument doc = new();

        if (result == null || result.Content == null)
        {
            return doc;
        }

        // get stream

        Stream contentStream = await result.Content.ReadAsStreamAsync();

        // load

        try
        {
            doc.Load(contentStream);
        }
        catch (Exception)
        {
            // Load failures are recorded on the response header instead of being thrown, leaving
            // an empty or partly built document.
            result.Headers.Add("X-WelbeTor", "Unparsable HTML");
        }

        contentStream.Dispose();

        return doc;
    }

    public async Task<XmlDocument> GetContentXml(HttpResponseMessage result)
    {
        XmlDocument doc = new();

        if (result == null || result.Content == null)
        {
            return doc;
        }

        // get stream

        Stream contentStream = await result.Content.ReadAsStreamAsync();

        // load

        try
        {
            doc.Load(contentStream);
        }
        catch (Exception)
        {
            result.Headers.Add("X-WelbeTor", "Unparsable XML");
        }

        contentStream.Dispose();

        return doc;
    }

    public string GetContentHeaders(HttpResponseMessage result)
    {
        if (result == null || result.Headers == null)
        {
            return string.Empty;
        }

        // build header strings

        IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers =
            result.Content != null
                ? result.Headers.Concat(result.Content.Headers)
                : result.Headers;

        // build message

        StringBuilder headerContent = new();
        foreach (KeyValuePair<string, IEnumerable<string>> kvp in headers)
        {
            if (headerContent.Length > 0)
            {
                headerContent.Append('\n');
            }

            // A header with several values comes out on one line joined by spaces, for example
            // "Accept: a b".
            headerContent.Append(kvp.Key).Append(": ").AppendJoin(' ', kvp.Value);
        }

        return headerContent.ToString();
    }

    public async Task<byte[]> GetContentBytes(string url, Uri? context)
    {
        byte[]? bytes = null;

        try
        {
            HttpResponseMessage result = await GetResult(url, context);
            // Error responses, including tagged ones, give an empty array and not null.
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
                    // likely null content, bytes should still not be null
                    return bytes ??= Array.Empty<byte>();
                }
            }
        }
        catch (HttpRequestException)
        {
            // handled by placeholder return at end of method
        }

        return Array.Empty<byte>();
    }

    // headers

    // return the crawl-header entries to attach to an outbound request. user-agent always rides, but auth-style
    // headers (X-Auth-Token etc.) only ride for hosts the project allows crawl auth to, otherwise shared resources
    // from another domain could leak project credentials.
    //
    // strict behavior: with no Project, X-Auth-Token stays home.

    private List<ProjectCrawlSettingsHeader> GetRequestHeaders(Uri destination)
    {
        List<ProjectCrawlSettingsHeader> headers = [];

        // With no project no crawl headers are sent at all; CreateHttpClient's default User-Agent
        // still applies.
        if (Project == null)
        {
            return headers;
        }

        ProjectCrawlSettings settings = Project.SettingsObject;

        // user agent

        ProjectCrawlSettingsHeader? userAgentHeader = settings.CrawlHeaders
            .Where(header => header.Name == "User-Agent")
            .FirstOrDefault();

        if (userAgentHeader != null)
        {
            // Added per request alongside the default User-Agent from CreateHttpClient, so both
            // values may be sent.
            headers.Add(userAgentHeader);
        }

        // auth-style headers only ride for explicitly trusted destinations. authorization is the same kind of
        // credential as x-auth-token; keep it on the same trust boundary so a credentialed crawl can't leak to a
        // random subresource host.

        foreach (ProjectCrawlSettingsHeader header in settings.CrawlHeaders)
        {
            // In effect only X-Auth-Token passes; the User-Agent test never changes the result.
            if (header.Name != "User-Agent" && header.Name == "X-Auth-Token"
                && Project.AllowsCrawlAuth(destination))
            {
                headers.Add(header);
            }
        }

        return headers;
    }

    private void AddHeadersPreRequest(HttpRequestMessage request, Uri uri, HttpClient? client)
    {
        foreach (ProjectCrawlSettingsHeader header in GetRequestHeaders(uri))
        {
            // strip CR/LF so a header value can't break the request
            request.Headers.Add(header.Name, StripCrlf(header.Value));
        }

        if (Project == null || client == null)
        {
            return;
        }

        // the project's hostnames are exempt from the non-public address block; request options
        // travel the redirect chain with the rest of the request
        request.Options.Set(RedirectingHandler.PrivateHostsAllowed, Project.GetValidHosts());

        if (Project.AllowsCrawlAuth(uri))
        {
            ProjectCrawlSettingsHeader? authHeader = Project.SettingsObject.CrawlHeaders
                .Where(header => header.Name == "Authorization")
                .FirstOrDefault();

            if (authHeader != null)
            {
                // AuthScope may return null, in which case no Authorization header is sent.
                if (AuthScope.AuthorizationHeader(StripCrlf(authHeader.Value)) is { } scheme)
                {
                    // Assumes a "Scheme value" string; with no space, split is -1 and the slice
                    // throws.
                    int split = scheme.IndexOf(' ');
                    request.Headers.Authorization = new(scheme[..split], scheme[(split + 1)..]);
                }
            }
        }
    }

    private static string StripCrlf(string s) => s.Replace("\r", "").Replace("\n", "");

    private void RemoveHeadersPostRequest(HttpClient? client)
    {
        // per-request headers live on HttpRequestMessage.Headers, so there's
        // no leftover state to clean up here.
    }
}
