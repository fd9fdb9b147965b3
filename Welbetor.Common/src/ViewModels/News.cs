/*
 * Fetches two remote feeds, an RSS news feed and a JSON plugin list, and keeps each in an
 * in-memory list that is reused for four hours after a successful fetch. RetrieveNews and
 * RetrievePlugins each pass their own list, timestamp accessors, semaphore, URL, parse callback
 * and failure callback to RetrieveFeedCached, which decides whether to fetch, runs the HTTP
 * request and calls back to fill the list. News XML items become NewsItem objects carrying dates
 * and targeting categories. GetActivePromotions then filters them through NewsItem.IsEligible
 * against the caller's licence and the running platform. On a failed request, each list is
 * replaced by a single placeholder entry.
 */
using Welbetor.Crawler;
using Welbetor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Mime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Welbetor.ViewModels
{
    public class News
    {
        /// <summary>
        /// The plugin failure placeholder uses this as its title, and PluginItem.isNetworkError
        /// compares against the same text written as a literal, so the two must stay equal.
        /// </summary>
        public const string connectionFailureMessage = "Connection failure";
        
        /// <summary>
        /// Four hours: an item list fetched at 10:00 is served from memory until 14:00, and the
        /// first call after that fetches again.
        /// </summary>
        private static readonly TimeSpan itemsTTL = new(4, 0, 0);
        private const string pluginsFeedUrl = "https://app-feeds.example/inapp/plugins/";
        
        /// <summary>
        /// RetrieveFeedCached returns these same list instances, so callers hold the live list that
        /// a later refresh clears and refills.
        /// </summary>
        List<NewsItem> newsItems { get; set; } = new List<NewsItem>();
        List<PluginItem> pluginItems { get; set; } = new List<PluginItem>();

        /// <summary>
        /// Starting at Now does not skip the first fetch, because the cache check also needs a
        /// non-empty list.
        /// </summary>
        private DateTimeOffset newsItemsRetrieved = DateTimeOffset.Now;
        private DateTimeOffset pluginItemsRetrieved = DateTimeOffset.Now;

        /// <summary>
        /// One gate per feed, so a news fetch and a plugin fetch can run at the same time, while
        /// two fetches of the same feed cannot.
        /// </summary>
        private readonly SemaphoreSlim newsLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim pluginsLock = new SemaphoreSlim(1, 1);

        public News()
        {

        }

        public async Task<List<NewsItem>> RetrieveNews()
        {
            return await RetrieveFeedCached<NewsItem>(
                cache: newsItems,
                getRetrieved: () => newsItemsRetrieved,
                setRetrieved: v => newsItemsRetrieved = v,
                gate: newsLock,
                feedUrl: Settings.AtRemoteServices("https://app-feeds.example/inapp/feed/"),
                onFeedRetrieved: feed =>
                {
                    // Clearing first means the list holds only the items of the latest feed, not
                    // old and new together.
                    newsItems.Clear();
                    XmlDocument xmlDoc = new();
                    xmlDoc.LoadXml(feed);

                    // Only item elements directly under rss/channel are read; each one is turned
                    // into a NewsItem by ParseItem.
                    XmlNodeList? itemNodes = xmlDoc.SelectNodes("rss/channel/item");
                    if (itemNodes != null)
                        foreach (XmlNode itemNode in itemNodes)
                            newsItems.Add(ParseItem(itemNode));
                },
                onFailure: () =>
                {
                    newsItems.Clear();
                    // The placeholder sets only Description, so its Type keeps the enum default
                    // and its Title stays empty.
                    newsItems.Add(new NewsItem()
                    {
                        Description = "Connection failure–news is offline, or you are."
                    });
                });
        }

        public async Task<List<PluginItem>> RetrievePlugins()
        {
            return await RetrieveFeedCached<PluginItem>(
                cache: pluginItems,
                getRetrieved: () => pluginItemsRetrieved,
                setRetrieved: v => pluginItemsRetrieved = v,
                gate: pluginsLock,
                feedUrl: Settings.AtRemoteServices(pluginsFeedUrl),
                onFeedRetrieved: feed =>
                {
                    // Uses the source-generated PluginItemContext rather than reflection-based
                    // serialization.
                    List<PluginItem>? deserializedItems = JsonSerializer.Deserialize(
                        feed, PluginItemContext.Default.ListPluginItem);
                    // A JSON literal null deserializes to null, which leaves the previous items in
                    // place; the timestamp is still advanced afterwards.
                    if (deserializedItems != null)
                    {
                        pluginItems.Clear();
                        pluginItems.AddRange(deserializedItems);
                    }
                },
                onFailure: () =>
                {
                    pluginItems.Clear();
                    pluginItems.Add(new PluginItem()
                    {
                        title = connectionFailureMessage,
                        url = "#",
                        synopsis = "app-feeds.example is offline, or you are. Try connecting to view plugins.",
                        image = "",
                    });
                });
        }

        /// <summary>
        /// Shared check-fetch-parse-store flow for the news and plugin feeds.
        /// Serialised so concurrent callers cannot both fetch or both mutate the cache;
        /// the retrieved timestamp only advances on success, so after a failed fetch
        /// the next call tries again.
        /// </summary>
        private async Task<List<T>> RetrieveFeedCached<T>(
            List<T> cache,
            Func<DateTimeOffset> getRetrieved,
            Action<DateTimeOffset> setRetrieved,
            SemaphoreSlim gate,
            string feedUrl,
            Action<string> onFeedRetrieved,
            Action onFailure)
        {
            // Fast path without taking the gate. After a failure, the placeholder makes Count 1,
            // but the timestamp is MinValue, so MinValue plus four hours is far in the past and
            // this check sends the call on to a fetch.
            if (cache.Count > 0 && getRetrieved() + itemsTTL >= DateTimeOffset.Now)
                return cache;

            // Callers wait here one at a time; the re-check below lets a waiter reuse a list that
            // the previous holder just refreshed.
            await gate.WaitAsync();

            try
            {
                // Re-check under the lock: another caller may have refreshed while we waited.
                if (cache.Count > 0 && getRetrieved() + itemsTTL >= DateTimeOffset.Now)
                    return cache;

                string? feed = null;

                // A new Client is created and disposed for each fetch.
                using (Client client = new Client())
                {
                    try
                    {
                        HttpResponseMessage? result = await client.GetResult(feedUrl, null);
                        // A null result and any non-success status code are both handled as a
                        // failure.
                        if (result != null && result.IsSuccessStatusCode)
                        {
                            feed = await result.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            onFailure();
                            // MinValue makes the next call fetch again even though onFailure left
                            // one entry in the list.
                            setRetrieved(DateTimeOffset.MinValue);
                        }
                    }
                    catch
                    {
                        onFailure();
                        setRetrieved(DateTimeOffset.MinValue);
                    }
                }

                // Parsing runs outside the inner catch, so an exception from LoadXml or
                // JsonSerializer reaches the caller without the timestamp being advanced; the
                // finally block below still releases the gate.
                if (feed != null)
                {
                    onFeedRetrieved(feed);
                    setRetrieved(DateTimeOffset.Now);
                }

                return cache;
            }
            finally
            {
                // Releasing in finally covers the early return inside the lock as well as
                // exceptions thrown by the parse callbacks.
                gate.Release();
            }
        }

        public List<NewsItem> GetNewsItems(NewsItemType type)
        {
            // Returns a new list, so the caller's copy is not changed when a later refresh clears
            // newsItems.
            return newsItems.Where(item => item.Type == type).ToList();
        }

        /// <summary>
        /// News promotions that target this licence/platform and are inside their
        /// validity window.
        /// </summary>
        public List<NewsItem> GetActivePromotions(UserLicenseLevel level, UserLicenseOrigin origin)
        {
            // Takes only Promotion items, and within them only those that pass IsEligible for the
            // given level and origin.
            return newsItems
                .Where(item => item.Type == NewsItemType.Promotion && item.IsEligible(level, origin))
                .ToList();
        }

        private static bool IsPromoNode(XmlNode node)
        {
            // The leading .// matches a type category at any depth under the item, whereas
            // CollectCategories reads only direct children.
            XmlNode? type = node.SelectSingleNode(".//category[@domain='type']");
            return type != null && type.InnerText.Trim()
                .Equals("promo", StringComparison.OrdinalIgnoreCase);
        }

        private static NewsItem ParseItem(XmlNode node)
        {
            string? title = node.SelectSingleNode("title")?.InnerText.Trim() ?? "";
            string? description = node.SelectSingleNode("description")?.InnerText.Trim() ?? "";
            string? link = node.SelectSingleNode("link")?.InnerText.Trim() ?? "";
            // Prefers a content child over an enclosure child and reads its url attribute; when
            // neither exists, or the attribute is missing, the result is an empty string.
            string? imageUrl = (node.SelectSingleNode("content") ?? node.SelectSingleNode("enclosure"))?.Attributes?["url"]?.Value ?? "";
            DateTimeOffset? pubDate = ParseFeedDate(node.SelectSingleNode("pubDate")?.InnerText);
            DateTimeOffset? active = ParseFeedDate(node.SelectSingleNode("active")?.InnerText);
            DateTimeOffset? expires = ParseFeedDate(node.SelectSingleNode("expires")?.InnerText);

            // An item is a Promotion only when its type category reads "promo", compared without
            // regard to case; every other item is a Story.
            return new NewsItem
            {
                Type = IsPromoNode(node) ? NewsItemType.Promotion : NewsItemType.Story,
                Title = title,
                Description = description,
                Url = link,
                ImageUrl = imageUrl,
                PubDate = pubDate,
                Active = active,
                Expires = expires,
                Os = CollectCategories(node, "os"),
                Licenses = CollectCategories(node, "license"),
            };
        }

        /// <summary>
        /// Parses a feed date with the invariant culture, assuming UTC when no
        /// offset is given; null when missing or unparseable.
        /// </summary>
        private static DateTimeOffset? ParseFeedDate(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            // AssumeUniversal makes a value with no offset be read as UTC instead of local time.
            return DateTimeOffset.TryParse(raw.Trim(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out DateTimeOffset parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Lower-cased &lt;category domain="..."&gt; values for one domain
        /// ("os", "license"); an empty domain means the item targets everyone.
        /// </summary>
        private static List<string> CollectCategories(XmlNode node, string domain)
        {
            List<string> values = new();
            // Each domain value is inserted straight into the XPath; the only callers here pass
            // "os" and "license".
            XmlNodeList? nodes = node.SelectNodes($"category[@domain='{domain}']");
            if (nodes != null)
                foreach (XmlNode categoryNode in nodes)
                {
                    // Values are lower-cased so they can be compared with the lower-case tokens
                    // produced by NewsItem, and values that are empty after trimming are dropped.
                    string value = categoryNode.InnerText.Trim().ToLowerInvariant();
                    if (value.Length > 0)
                        values.Add(value);
                }
            return values;
        }

        /// <summary>
        /// Disposes both semaphores that guard the feed fetches.
        /// </summary>
        public void Dispose()
        {
            newsLock?.Dispose();
            pluginsLock?.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// A newsroom entry parsed from the RSS feed: an item category with
    /// domain="type" ("promo") marks offers, and category domain="os" and
    /// domain="license" target platform and licence tier.
    /// </summary>
    public class NewsItem
    {
        public NewsItemType Type { get; init; }
        public string Title { get; init; } = "";
        public string Description { get; init; } = "";
        public string Url { get; init; } = "";
        public string ImageUrl { get; init; } = "";
        public DateTimeOffset? PubDate { get; init; }
        public DateTimeOffset? Active { get; init; }
        public DateTimeOffset? Expires { get; init; }
        public IReadOnlyList<string> Os { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> Licenses { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Whether this entry applies now: inside its validity window, and—for
        /// offers with targeting categories—for this licence on this platform.
        /// </summary>
        public bool IsEligible(UserLicenseLevel level, UserLicenseOrigin origin)
        {
            // All comparisons use UTC, and the parsed dates carry their own offsets, so the result
            // is the same whatever the local time zone.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (PubDate.HasValue && now < PubDate.Value)
                return false;
            // Expires is exclusive: an item is no longer eligible from the exact expiry instant
            // onwards.
            if (Expires.HasValue && now >= Expires.Value)
                return false;
            IReadOnlyList<string> osTokens = CurrentOsTokens(origin);
            // An empty Os list places no restriction. For example, Os ["windows"] on a Microsoft
            // Store build yields tokens ["windows","winstore"], which intersect, so the check
            // passes.
            if (Os.Count > 0 && !Os.Intersect(osTokens).Any())
                return false;
            // With Licenses ["trial"] and level Standard the token is "licensed", which is not
            // contained, so the item is not eligible.
            return Licenses.Count == 0 || Licenses.Contains(LicenseToken(level));
        }

        /// <summary>
        /// Tokens for the current platform. Windows builds from the Microsoft Store
        /// and Flatpak builds on Linux carry their own markers.
        /// </summary>
        private static IReadOnlyList<string> CurrentOsTokens(UserLicenseOrigin origin)
        {
            // Mac Catalyst is checked before iOS because OperatingSystem.IsIOS also returns true
            // on Mac Catalyst.
            if (OperatingSystem.IsMacCatalyst())
                return ["macos", "maccatalyst"];
            if (OperatingSystem.IsIOS())
                return ["ios"];
            if (OperatingSystem.IsAndroid())
                return ["android"];
            if (OperatingSystem.IsWindows())
                return origin == UserLicenseOrigin.MicrosoftStore
                    ? ["windows", "winstore"]
                    : ["windows", "winwpf"];
            if (OperatingSystem.IsMacOS())
                return ["macos", "maccocoa"];
            if (OperatingSystem.IsLinux())
                return Settings.IsFlatpak ? ["linux", "linuxflatpak"] : ["linux", "linuxnative"];
            // On any other platform the list is empty, so an item that has any os category never
            // matches.
            return Array.Empty<string>();
        }

        /// <summary>
        /// Every level other than Trial and Standard maps to "community".
        /// </summary>
        private static string LicenseToken(UserLicenseLevel level) => level switch
        {
            UserLicenseLevel.Trial => "trial",
            UserLicenseLevel.Standard => "licensed",
            _ => "community",
        };
    }

}
