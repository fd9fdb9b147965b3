namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// One reported issue on one resource.
/// </summary>
/// <param name="Issue">The catalog entry.</param>
/// <param name="Resource">The resource the finding is attached to.</param>
/// <param name="Count">The finding's weight, as the check gave it: how many elements, inlinks,
/// impressions or pages it stands for.</param>
/// <param name="Detail">The finding's detail sentence; for a finding with examples, the lead that
/// counts them (e.g. "3 images without alt text").</param>
/// <param name="Examples">The items a finding with examples was built from, all of them and in
/// the order given, or null for a plain finding. <c>IssuesListChecks.Listing(Detail, Examples)</c>
/// turns the lead and the items into one detail line.</param>
internal sealed record IssueFinding(IssueDefinition Issue, ResourceInfo Resource, int Count, string Detail,
    IReadOnlyList<string>? Examples = null);

/// <summary>
/// Collects the findings of one Issues list run. It is made with the issues that were asked for;
/// anything else handed to it is dropped, and <see cref="Wants"/> lets a check skip work whose
/// only result would be dropped. Findings are kept in the order they arrive. Not thread-safe: one
/// run feeds one sink.
/// </summary>
internal sealed class IssueSink
{
    private readonly HashSet<IssueDefinition>? wanted;
    private readonly List<IssueFinding> findings = [];

    /// <summary>
    /// A sink for the given issues, or for every issue when <paramref name="wanted"/> is null.
    /// </summary>
    public IssueSink(IEnumerable<IssueDefinition>? wanted = null)
    {
        this.wanted = wanted is null ? null : [.. wanted];
    }

    /// <summary>
    /// The findings so far, in the order they were added.
    /// </summary>
    public IReadOnlyList<IssueFinding> Findings => findings;

    /// <summary>
    /// Whether findings of <paramref name="issue"/> are kept.
    /// </summary>
    public bool Wants(IssueDefinition issue) => wanted is null || wanted.Contains(issue);

    /// <summary>
    /// Reports one finding with its weight, e.g. the resource's inlinks or 1.
    /// </summary>
    public void Add(IssueDefinition issue, ResourceInfo resource, int count, string detail)
    {
        if (!Wants(issue))
            return;

        findings.Add(new IssueFinding(issue, resource, count, detail));
    }

    /// <summary>
    /// Reports one finding for a list of offending items, weighted by how many there are; an
    /// empty list reports nothing. <paramref name="lead"/> gets the count and words it, e.g.
    /// <c>count => Plural(count, "image") + " without alt text"</c>. The items are copied, so the
    /// caller may reuse its list.
    /// </summary>
    public void AddExamples(IssueDefinition issue, ResourceInfo resource, IReadOnlyCollection<string> examples,
        Func<int, string> lead)
    {
        if (examples.Count == 0 || !Wants(issue))
            return;

        findings.Add(new IssueFinding(issue, resource, examples.Count, lead(examples.Count), [.. examples]));
    }
}
