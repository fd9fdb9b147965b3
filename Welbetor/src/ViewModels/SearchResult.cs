/*
 * Holds one row of a resource search together with the formatted values a results view binds to.
 * The constructor reads the row by column position, in the order Search selects: Id, Name, Url,
 * Href, Type, Status, NoRobots, Time, LinksHealth, AssetsHealth. Number is left for SearchResults
 * to fill, and GetResource loads the full resource by Id.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Welbetor.Models;
using Welbetor.Utils;

namespace Welbetor.ViewModels
{
    public class SearchResult
    {
        public SearchResult(SqliteDataReader reader)
        {
            Id = (uint)reader.GetInt32(0);
            // Runs of whitespace in the name collapse to a single space.
            Name = Regex.Replace(reader.GetString(1).Trim(), @"\s+", " ");
            Url = reader.GetString(2).Trim();
            Href = reader.GetString(3).Trim();
            Type = (ResourceType)reader.GetInt32(4);
            Status = reader.GetInt32(5);
            NoRobots = (reader.GetInt32(6) != 0);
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

        #region View logic
        /// <summary>
        /// Shows XXX instead of the status for a NoRobots row.
        /// </summary>
        public string StatusCode => NoRobots ? "XXX" : Status.ToString();
        /// <summary>
        /// Hrefs longer than 64 characters are cut to 63 characters plus an ellipsis, 64 in all.
        /// </summary>
        public string TruncatedHref => Href.Length > 64 ? string.Concat(Href.AsSpan(0, 63), "…") : Href;
        /// <summary>
        /// Only an absolute http or https href is offered as a link; anything else falls back to a
        /// fixed address.
        /// </summary>
        public string NavigableHref => Uri.TryCreate(Href, UriKind.Absolute, out var parsedUri)
            && (parsedUri.Scheme == Uri.UriSchemeHttp || parsedUri.Scheme == Uri.UriSchemeHttps) 
                ? Href : "https://url.spec.whatwg.org/";
        public string FormattedLinksHealth => LinksHealth.ToString();
        public string FormattedLinksHealthCssClass => LinksHealth.ToString().ToLower();
        public string FormattedAssetsHealth => AssetsHealth.ToString();
        public string FormattedAssetsHealthCssClass => AssetsHealth.ToString().ToLower();
        public string RowNumber => $"{Number}.";
        public string StatusCssClass => Ui.GetStatusCssClass(Status, NoRobots);
        public string ResourceType => Resource.GetResourceTypeLabel(Type);
        /// <summary>
        /// Time counts thousandths of a second: 1234 gives 1.234 here and "1.2s" in the display,
        /// and values from 1000 up get the slow class.
        /// </summary>
        public float TimeInSeconds => (float)Math.Truncate(100000000L * Time / 100000000.0) / 1000f;
        public string TimeInSecondsDisplay => $"{Time / 1000f:0.0}s";
        public string TimeInSecondsCssClass => (Time >= 1000) ? "slow" : string.Empty;
        #endregion

        public override string ToString()
        {
            return $"{{ search result {Href} }}";
        }
        
        public async Task<Resource?> GetResource()
        {
            var resources = new Resources();
            return await resources.GetById(Id);
        }
    }
}
