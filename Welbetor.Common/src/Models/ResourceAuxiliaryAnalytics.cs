namespace Welbetor.Models;

/// <summary>
/// One Analytics-indexer contribution to ResourcesAuxiliary. The caller supplies the
/// URL.
/// </summary>
public class ResourceAuxiliaryAnalytics
{
    /// <summary>
    /// Views and Visits are non-nullable and default to zero, so an unset value counts as zero
    /// rather than unknown.
    /// </summary>
    public ResourceAuxiliaryAnalytics(string url)
    {
        Url = url;
    }


    /// <summary>Mutable. Matching key against the auxiliary row's Url column.</summary>
    public string Url { get; set; }
    /// <summary>Mutable. The crawled resource id, when known.</summary>
    public uint? Resource { get; set; }
    /// <summary>Mutable. Page-view count from the Analytics report.</summary>
    public long Views { get; set; }
    /// <summary>Mutable. Visit / session count from the Analytics report.</summary>
    public long Visits { get; set; }
    /// <summary>Mutable. Distinct user count from the Analytics report.</summary>
    public long? Users { get; set; }
    /// <summary>Mutable. Bounce-rate value from the Analytics report.</summary>
    public double? Bounce { get; set; }
    /// <summary>Mutable. Average session duration from the Analytics report.</summary>
    public double? Duration { get; set; }
}
