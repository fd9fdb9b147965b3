namespace Welbetor.ViewModels;

/// <summary>
/// Whether the Inspect More button can run the search service's URL inspection over more of a
/// project's pages, and if not, why.
/// </summary>
public static class InspectMore
{
    /// <summary>
    /// What the linked-services panel knows: whether the project is one the services load for, a
    /// crawl is underway, the search service is busy, another project's inspection runs, the
    /// service has refused this property more inspections, and the project's indexable pages
    /// (eligible) and those not inspected lately (due), null while not yet counted.
    /// </summary>
    public sealed record State(bool LinkingSupported, bool RefreshDisabled, bool Busy, bool OtherProject, bool Blocked, int? Eligible, int? Due);

    /// <summary>Why Inspect More cannot run, the button's title; null when it can.</summary>
    public static string? Unavailable(State state)
    {
        if (!state.LinkingSupported)
            return "Site/Directory projects only";
        if (state.RefreshDisabled)
            return "Waits for the crawl to finish";
        if (state.Busy)
            return "Waits for the search service";
        if (state.OtherProject)
            return "Another project's inspection is underway";
        if (state.Blocked)
            return "The search service refused more inspections of this property for now";
        if (state.Eligible == 0)
            return "No indexable pages to inspect";
        if (state.Due == 0)
            return "Every page was inspected lately";
        return null;
    }
}
