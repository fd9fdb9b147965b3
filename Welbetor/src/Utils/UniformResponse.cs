/*
 * Turns a page fetch into a single response shape, taken either from a headless renderer reached
 * through a delegate or from a plain HTTP client. Both factories begin with the constructor's
 * defaults: the request URI as terminus, empty headers and content, status 0 and the client's
 * default IP. They then overwrite these with the fetch's timing, final URI, redirect hops,
 * headers, status and the resolved IP of the terminus host. The other members only read these
 * stored values, to look up headers, parse the content as HTML or compare the terminus with a
 * parent URI.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using HtmlAgilityPack;
using Welbetor.Models;
using RenderGet.Core;
using Welbetor.Crawler;
using Knapcode.SocketToMe.Http;

namespace Welbetor.Utils;

public class UniformResponse
{   

    public UniformResponse(Uri requestUri)
    {
        RequestUri = requestUri;
        TerminusUri = requestUri;
        Headers = [];
        Content = string.Empty;
        StatusCode = 0;
        TerminusIp = Client.GetDefaultIp();
    }

    public Uri RequestUri { get; private set; }
    public Uri TerminusUri { get; private set; }
    public List<KeyValuePair<string, string>> Headers { get; private set; }
    public string Content { get; private set; }
    public int StatusCode { get; private set; }
    /// <summary>
    /// Time is in seconds; TimeMillis converts it to milliseconds.
    /// </summary>
    public double Time { get; private set; }
    public IPAddress TerminusIp { get; private set; }
    public bool HttpFailure { get; private set; }
    /// <summary>
    /// The addresses passed through before landing on TerminusUri, in order; empty without a
    /// redirect.
    /// </summary>
    public List<string> Redirects { get; private set; } = [];

    public bool IsRedirect
    {
        get
        {
            // Uri's == compares values and ignores fragments, so the property is true only when
            // the final address differs from the requested one.
            return RequestUri != TerminusUri;
        }
    }

    public bool IsHttpFailure {
        get {
            return HttpFailure;
        }
    }

    public string HeadersCombined {
        get {
            var headersList = Headers.Select(header => $"{header.Key}: {header.Value}").ToList();
            // A header with several values gives one "Name: value" line per value.
            return string.Join("\n", headersList);
        }
    }

    public uint TimeMillis {
        get {
            // Converts to milliseconds and truncates: 1.2345 s gives 1234.
            return (uint)(Time * 1000.0);
        }
    }

    public static async Task<UniformResponse?> GetJsEnabledResponse(Uri requestUri, Project project) {
        
        UniformResponse renderResponse = new UniformResponse(requestUri);
        string outputMode = "stdout";
        ProjectCrawlSettings? settingsObject = project.SettingsObject;
        double renderTimeout = 30.0;
        // Only a fetch of the project URL itself clears the renderer profile, passed below as
        // clearProfile.
        bool rootRequest = requestUri.AbsoluteUri == project.Url.AbsoluteUri; // for specifying /something/else as first URL. 
        string authorizationHeader = string.Empty;
        string xAuthTokenHeader = string.Empty;
        string userAgentHeader = string.Empty;

        // The User-Agent from the settings is sent to every host, unlike the two credential
        // headers below.
        ProjectCrawlSettingsHeader? uaHeader = (settingsObject != null) ? settingsObject.CrawlHeaders.Where(header => header.Name == "User-Agent").FirstOrDefault() : null;
        if (uaHeader != null && uaHeader.Value != string.Empty) {
            userAgentHeader = uaHeader.Value ?? string.Empty;
        }
        // Authorization and X-Auth-Token are sent only when the request has the same authority
        // (host and any explicit port) as the project URL.
        if (project.Url.Authority == requestUri.Authority) {
            ProjectCrawlSettingsHeader? authorizationHeaderObject = (settingsObject != null) ? settingsObject.CrawlHeaders.Where(header => header.Name == "Authorization").FirstOrDefault() : null;
            if (authorizationHeaderObject != null && authorizationHeaderObject.Value != string.Empty) {
                authorizationHeader = authorizationHeaderObject.Value ?? string.Empty;
            }

            ProjectCrawlSettingsHeader? xAuthTokenHeaderObject = (settingsObject != null) ? settingsObject.CrawlHeaders.Where(header => header.Name == "X-Auth-Token").FirstOrDefault() : null;
            if (xAuthTokenHeaderObject != null && xAuthTokenHeaderObject.Value != string.Empty) {
                xAuthTokenHeader = xAuthTokenHeaderObject.Value ?? string.Empty;
            }
        }

        RenderGetOptions options = new RenderGetOptions {
            uri = requestUri, 
            outfile = outputMode, 
            timeoutRequest = renderTimeout, 
            timeoutPostJsRenderedReady = settingsObject?.JavascriptTimeoutPostRendered ?? 0,
            minimized = true, 
            clearProfile = rootRequest,
            userAgent = userAgentHeader,
            authorization = authorizationHeader,
            xAuthToken = xAuthTokenHeader
        };

        // Without a registered delegate, the constructor defaults come back unchanged (status 0,
        // empty content), not null.
        if (RGD.RenderGetDelegate != null) {
            
            var renderGetResult = RGD.RenderGetDelegate.DynamicInvoke(options) as ResultJson;

            if (renderGetResult == null) {
                // A null result, or one that isn't a ResultJson, stops the fetch with an
                // exception.
                throw new Exception("null result");
            }
            renderResponse.Time = renderGetResult.__meta__.generatedTime;
            renderResponse.RequestUri = renderGetResult.__meta__.requestUrl;
            // Falls back to the request URL when the renderer reports no terminus.
            renderResponse.TerminusUri = renderGetResult.__meta__.requestTerminus ?? renderGetResult.__meta__.requestUrl;
            // The renderer's chain ends at the terminus, which is no hop.
            renderResponse.Redirects = [.. renderGetResult.__meta__.requestRedirects.SkipLast(1).Select(hop => hop.AbsoluteUri)];
            // Has to come after TerminusUri is set, because the IP lookup resolves that address.
            renderResponse.TerminusIp = await renderResponse.GetTerminusIp();
            renderResponse.Content = renderGetResult.response.content;
            renderResponse.StatusCode = renderGetResult.response.code;
            renderResponse.Headers = new List<KeyValuePair<string, string>>();
            foreach (ResultResponseHeader header in renderGetResult.response.headers) {
                renderResponse.Headers.Add(new KeyValuePair<string, string>(header.key, header.value));
            }
        }
        
        return renderResponse;
    }

    public static async Task<UniformResponse> GetServerResponse(Uri requestUri, Client client) {
        
        UniformResponse response = new UniformResponse(requestUri);
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Time covers only the GetResult call; reading the body afterwards isn't counted.
        HttpResponseMessage rootResponse = await client.GetResult(requestUri.AbsoluteUri, null);
        stopwatch.Stop();
        response.Time = stopwatch.Elapsed.TotalSeconds;
        response.RequestUri = requestUri;
        response.TerminusUri = requestUri;
        response.StatusCode = (int)rootResponse.StatusCode;
        response.Headers = new List<KeyValuePair<string, string>>();

        // get content
        try {
            response.Content = await rootResponse.Content.ReadAsStringAsync();
            // Re-decodes as Latin-1 when the page declares iso-8859-1 in its body and the
            // Content-Type header names no charset.
            if (response.Content.Contains("charset=iso-8859-1")) {
                if (rootResponse.Content.Headers.ContentType?.CharSet == null) {
                    var Latin1Content = await rootResponse.Content.ReadAsByteArrayAsync();
                    response.Content = Encoding.Latin1.GetString(Latin1Content);
                }
            }
        } catch (InvalidOperationException) { // no mime or charset found
            // A fallback for when the string read fails: the raw bytes are decoded as UTF-8, and
            // if that also fails the content becomes empty and a marker header records the error.
            try {
                var ToUTF8_V1 = await rootResponse.Content.ReadAsByteArrayAsync();
                response.Content = Encoding.UTF8.GetString(ToUTF8_V1);
            } catch (Exception) {
                response.Headers.Add(new KeyValuePair<string, string>("X-WelbeTor", "Decode error"));
                response.Content = string.Empty;
            }
        }

        // append response headers
        IEnumerable<KeyValuePair<string, IEnumerable<string>>> addition = (rootResponse.Content != null) ? rootResponse.Headers.Concat(rootResponse.Content.Headers) : rootResponse.Headers;
        foreach (var header in addition)
        {
            foreach (var value in header.Value)
            {
                response.Headers.Add(new KeyValuePair<string, string>(header.Key, value));
            }
        }

        // look for failure conditions
        if (rootResponse.RequestMessage == null || rootResponse.Content == null)
        {
            response.HttpFailure = true;
        }

        // add terminus ip
        if (rootResponse.RequestMessage != null)
        {
            if (rootResponse.RequestMessage.RequestUri != null)
            {
                response.TerminusUri = rootResponse.RequestMessage.RequestUri;
            }
            // RedirectingHandler stores the hops in the request options; without that entry
            // Redirects stays empty.
            if (rootResponse.RequestMessage.Options.TryGetValue(RedirectingHandler.RedirectHops, out List<Uri>? hops))
            {
                response.Redirects = [.. hops.Select(hop => hop.AbsoluteUri)];
            }
            // Runs after TerminusUri is updated, so the IP belongs to the final host.
            response.TerminusIp = await response.GetTerminusIp();
        }

        return response;
    }

    public bool ContainedWithin(Uri parentUri)
    {
        if (TerminusUri == null)
        {
            return false;
        }
        return TerminusUri.AbsoluteUri.StartsWith(parentUri.AbsoluteUri);
    }

    public string? GetHeader(string key) {

        // Matching ignores case and takes the first header; a missing key yields a default pair
        // whose Value is null, so null is returned.
        var header = Headers.Where(x => x.Key.ToLower() == key.ToLower()).FirstOrDefault();
        if (header.Value != null) {
            return header.Value;
        }
        return null;
    }

    public HtmlDocument GetHtmlDocument() {
        HtmlDocument doc = new HtmlDocument();
        // Empty content gives an empty document without parsing.
        if (Content == null || Content == string.Empty) {
            return doc;
        }
        try {
            doc.LoadHtml(Content);
        } catch (Exception) {
            // On a parse failure a marker header is added and the document is still returned.
            Headers.Add(new KeyValuePair<string, string>("X-WelbeTor", "Unparsable HTML"));
        }
        return doc;
    }

    private async Task<IPAddress> GetTerminusIp()
    {
        if (TerminusUri != null)
        {
            // Resolves the address from the terminus authority through the shared client.
            return await Client.GetHostIp(TerminusUri.Authority);
        }
        return Client.GetDefaultIp(); // do not use null
    }
}
