/*
 * Fetches an RSS feed over a pooled HttpClient, keeps its first three items as NewsItem objects,
 * and serves them from memory for four minutes. When a request fails, the list is replaced by one
 * message item and the timestamp is left as it was. That message is then served until the earlier
 * timestamp's four minutes run out.
 */
namespace Welbetor.ViewModels
{
    /// <summary>
    /// News fetcher and internal data.
    /// </summary>
    public class News
    {
        private List<NewsItem> Items { get; set; } = [];
        private DateTimeOffset itemsRetrieved = DateTimeOffset.Now;
        /// <summary>
        /// Hours, minutes, seconds: four minutes.
        /// </summary>
        private static TimeSpan itemsTTL = new (0, 4, 0);

        /// <summary>
        /// Constructor that handles creating internal data elements.
        /// </summary>
        public News() { }

        /// <summary>
        /// Retrieve the latest news component of the software.
        /// </summary>
        /// <returns>List of NewsItems.</returns>
        public async Task<List<NewsItem>> RetrieveNews()
        {
            // For example, items fetched at 10:00 are served at 10:03; at 10:05 a new fetch is
            // made. An empty list always triggers a fetch.
            bool isExpired = (itemsRetrieved + itemsTTL) < DateTimeOffset.Now;
            if (Items.Count > 0 && isExpired == false)
            {
                return this.Items;
            }

            string? feed = null;
            using (Client client = new ())
            {
                HttpClient httpClient = client.GetPooledHttpClient();
                try
                {
                    feed = await httpClient.GetStringAsync("https://news.example/inapp/feed/");
                }
                catch
                {
                    // The failure item carries the message as its description, with empty title
                    // and link.
                    Items.Clear();
                    Items.Add(new NewsItem("", "Connection failure–news is offline, or you are.", ""));
                }
                // The client goes back to the pool whether the request succeeded or threw.
                client.PutPooledHttpClient(httpClient);
            }

            if (feed != null)
            {
                Items.Clear();

                // The timestamp moves only after a successful download.
                itemsRetrieved = DateTimeOffset.Now;
                System.Xml.XmlDocument document = new ();
                // LoadXml throws on feed text that is not well-formed XML, and nothing here
                // catches that.
                document.LoadXml(feed);

                System.Xml.XmlNodeList? nodes = document.SelectNodes("rss/channel/item");
                int cnt = 0;
                if (nodes != null)
                {
                    foreach (System.Xml.XmlNode node in nodes)
                    {
                        string title = node.SelectSingleNode("title")?.InnerText ?? "";
                        string link = node.SelectSingleNode("link")?.InnerText ?? "";
                        string description = node.SelectSingleNode("description")?.InnerText ?? "";

                        Items.Add(new NewsItem(title, description, link));

                        // Stops after the third item; a feed with fewer items yields them all.
                        if (++cnt >= 3)
                        {
                            break;
                        }
                    }
                }
            }

            return this.Items;
        }
    }

    /// <summary>
    /// News item (from rss parser) v2.
    /// </summary>
    public class NewsItem
    {
        public string Title { get; private set; }
        public string Description { get; private set; }
        public string Url { get; private set; }

        /// <summary>
        /// News item (from rss parser) v2.
        /// </summary>
        /// <param name="title">Title of the item.</param>
        /// <param name="description">Short description.</param>
        /// <param name="url">Destination URI.</param>
        public NewsItem(string title, string description, string url)
        {
            Title = title;
            Description = description;
            Url = url;
        }
    }
}
