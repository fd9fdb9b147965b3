/*
 * Holds one plugin entry from the JSON plugin feed. Its lower-case property names have to match
 * the feed's keys, because the generated PluginItemContext uses the default case-sensitive naming,
 * and the class adds small helpers for the failure placeholder and the category badge.
 */
namespace Welbetor.ViewModels
{
    public class PluginItem
    {
        public string author { get; set; } = "";
        public string category { get; set; } = "";
        public string image { get; set; } = "";
        public string published { get; set; } = "";
        public string synopsis { get; set; } = "";
        public string title { get; set; } = "";
        public string url { get; set; } = "";
        private const string unknownCategoryText = "▣▣▣";
        public PluginItem()
        {
        }

        public bool featured { get; set; }

        /// <summary>
        /// Recognises the placeholder that News.RetrievePlugins inserts after a failed fetch, by
        /// matching the text of News.connectionFailureMessage.
        /// </summary>
        public bool isNetworkError()
        {
            return this.title == "Connection failure";
        }

        public string GetCategoryButtonText()
        {
            // "Utilities" and "Utility" both map to "UTIL". Any other category, including an empty
            // one or a difference in letter case, falls to unknownCategoryText.
            return category switch
            {
                "Utilities" or "Utility" => "UTIL",
                "Visualization" => "VIZ",
                "SEO" => "SEO",
                _ => unknownCategoryText,
            };
        }

        public bool HasCategoryBadge()
        {
            // True only for the categories that map to a short label in GetCategoryButtonText.
            return GetCategoryButtonText() != unknownCategoryText;
        }
    }

    [System.Text.Json.Serialization.JsonSerializable(typeof(List<PluginItem>))]
    public partial class PluginItemContext : System.Text.Json.Serialization.JsonSerializerContext;
}
