namespace Welbetor.Models;

/// <summary>
/// Minimal row identity (Id and Url) plus an indexability flag, for callers that only need to pick
/// targets.
/// </summary>
public record ResourceAuxiliaryTarget(uint Id, string Url, bool Indexable);

/// <summary>
/// Snapshot of ResourcesAuxiliary state for a single project.
/// </summary>
public record AuxiliarySynopsis(
    int SearchPages,
    int SearchOrphans,
    DateTimeOffset? SearchUpdated,
    int AnalyticsPages,
    int AnalyticsOrphans,
    DateTimeOffset? AnalyticsUpdated,
    int InspectEligible,
    int Inspected,
    int Indexed,
    DateTimeOffset? InspectedLast);
