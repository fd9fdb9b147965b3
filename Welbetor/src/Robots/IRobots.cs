/*
 * Contract for a robots rules reader: the Load and LoadContent overloads take rules from a URI,
 * stream, reader or text against a base address, and the queries answer whether a URL is allowed,
 * the crawl delay and the sitemap URLs, optionally for one user agent.
 */
namespace Robots;

using System;
using System.Collections.Generic;
using System.IO;

public interface IRobots
{
    Uri BaseUri { get; set; }
    void Load(Uri robotsUri);
    void Load(Stream stream, string baseUrl);
    void Load(Stream stream, Uri baseUri);
    void LoadContent(string fileContent, string baseUrl);
    void LoadContent(string fileContent, Uri baseUri);
    void Load(TextReader reader, Uri baseUri);
    bool Allowed(string url);
    bool Allowed(string url, string userAgent);
    bool Allowed(Uri uri);
    bool Allowed(Uri uri, string userAgent);
    int GetCrawlDelay();
    int GetCrawlDelay(string userAgent);
    IList<string> GetSitemapUrls();
}
