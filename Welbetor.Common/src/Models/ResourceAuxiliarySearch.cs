namespace Welbetor.Models;

/// <summary>
/// One Search-indexer contribution to ResourcesAuxiliary. The caller supplies the
/// URL.
/// </summary>
public class ResourceAuxiliarySearch
{
    /// <summary>
    /// Only Url is required; every statistic and inspection field starts null, so a contribution
    /// carries just what the caller sets.
    /// </summary>
    public ResourceAuxiliarySearch(string url)
    {
        Url = url;
    }


    /// <summary>Mutable. Matching key against the auxiliary row's Url column.</summary>
    public string Url { get; set; }
    /// <summary>Mutable. The crawled resource id, when known.</summary>
    public uint? Resource { get; set; }
    /// <summary>Mutable. Number of clicks from the Search Console performance report.</summary>
    public long? Clicks { get; set; }
    /// <summary>Mutable. Number of impressions from the Search Console performance report.</summary>
    public long? Impressions { get; set; }
    /// <summary>Mutable. Click-through rate as reported by the Search Console performance report.</summary>
    public double? Ctr { get; set; }
    /// <summary>Mutable. Average ranking position from the Search Console performance report.</summary>
    public double? Position { get; set; }
    /// <summary>Mutable. Index status from URL inspection. Null when the URL has not yet been inspected.</summary>
    public bool? Indexed { get; set; }
    /// <summary>Mutable. Coverage status string from URL inspection. Null when the URL has not yet been inspected.</summary>
    public string? Coverage { get; set; }
    /// <summary>Mutable. Canonical URL from URL inspection. Null when the URL has not yet been inspected.</summary>
    public string? Canonical { get; set; }
    /// <summary>Mutable. Timestamp of the most recent crawl from URL inspection. Null when the URL has not yet been inspected.</summary>
    public DateTimeOffset? Crawled { get; set; }
}
