/*
 * Turns one search query row into a display item: the constructor reads ten columns by position
 * from an SQLite reader, and computed properties derive labels, CSS class names, filtered links
 * and time text from them. Number, content, headers, snippet, links and assets have setters and
 * are filled after construction.
 */
using Welbetor.Models;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Welbetor.ViewModels
{
    public class SearchResult
    {
        /// <summary>
        /// The query must select id, name, url, href, type, status, no-robots flag, time, links
        /// health and assets health in this order; any nonzero flag counts as true.
        /// </summary>
        public SearchResult(SqliteDataReader reader)
        {
            Id = (uint)reader.GetInt32(0);
            // Trims, then collapses each whitespace run to one space, so "  A\n\n  B " becomes "A
            // B".
            Name = whitespaceRegex.Replace(reader.GetString(1).Trim(), " ");
            Url = reader.GetString(2).Trim();
            Href = reader.GetString(3).Trim();
            Type = (ResourceType)reader.GetInt32(4);
            Status = reader.GetInt32(5);
            NoRobots = reader.GetInt32(6)!=0;
            Time = (uint)reader.GetInt32(7);
            LinksHealth = (ResourceHealth)reader.GetInt32(8);
            AssetsHealth = (ResourceHealth)reader.GetInt32(9);
        }
        public uint Number { get; set; }
        public ResourceType Type { get; }
        public uint Id { get; }
        public string Name { get; }
        public string Url { get; }
        public string Href { get; }
        public int Status { get; }
        public bool NoRobots { get; }
        public uint Time { get; }
        public ResourceHealth LinksHealth { get; }
        public ResourceHealth AssetsHealth { get; }
        public string Content { get; set; } = string.Empty;
        public string Headers { get; set; } = string.Empty;
        public string Snippet { get; set; } = string.Empty;
        public bool HasSnippet => !string.IsNullOrEmpty(Snippet);
        public string StatusCode => NoRobots? "XXX" : Status.ToString();
        /// <summary>
        /// Over 64 characters keeps the first 63 plus an ellipsis, so the result never exceeds 64.
        /// </summary>
        public string TruncatedHref => Href.Length > 64 ? Href[..63] + "…" : Href;
        /// <summary>
        /// Gives Url for absolute http or https, Href when Url uses the error scheme, otherwise
        /// empty.
        /// </summary>
        public string FormattedUrl
        {
            get
            {
                if (Uri.TryCreate(Url, UriKind.Absolute, out var uri))
                {
                    if (uri?.Scheme == Uri.UriSchemeHttp || uri?.Scheme == Uri.UriSchemeHttps)
                        return Url;
                    if (uri?.Scheme == "error")
                        return Href;
                }
                return "";
            }
        }
        public string FormattedHref => Uri.TryCreate(Href, UriKind.Absolute, out var uri) && (uri?.Scheme == Uri.UriSchemeHttp || uri?.Scheme == Uri.UriSchemeHttps)? Href : "";
        /// <summary>
        /// True only when Href is an absolute http or https link differing from Url, and Url does
        /// not start with error in any case.
        /// </summary>
        public bool HasRedirectSource => FormattedHref.Length > 0 && Href != Url && !Url.StartsWith("error", StringComparison.OrdinalIgnoreCase);
        public string FormattedLinksHealth => LinksHealth.ToString();
        public string FormattedLinksHealthCssClass => LinksHealth.ToString().ToLower();
        public string FormattedAssetsHealth => AssetsHealth.ToString();
        public string FormattedAssetsHealthCssClass => AssetsHealth.ToString().ToLower();
        public string[] Links { get; set; } = [];
        public string[] Assets { get; set; } = [];
        public string RowNumber => $"{Number}.";
        public string StatusCssClass => Utils.Ui.GetStatusCssClass(Status, NoRobots);
        public string ResourceType => Models.Resource.GetResourceTypeLabel(Type);
        /// <summary>
        /// Example: Time 1234 times the factor is 123400000000, divided back to 1234, truncated,
        /// then divided by 1000 to 1.234, displayed as "1.2s" and marked slow.
        /// </summary>
        public float TimeInSeconds { get
            {
                var factor = 100000000;
                return (float)Math.Truncate((double)(factor * Time) / factor) / 1000;
            }
        }
        public string TimeInSecondsDisplay => (TimeInSeconds).ToString("0.0") + "s";
        public string TimeInSecondsCssClass => Time >= 1000 ? "slow" : String.Empty;
        public override string ToString() => "{ search result " + Href + " }";
        private static readonly Regex whitespaceRegex = new(@"\s+", RegexOptions.Compiled);
        /// <summary>
        /// Builds a new Resources instance on each call to load the record by Id.
        /// </summary>
        public async Task<Models.Resource> GetResource() => await new Resources().GetById(Id);
    }
}
