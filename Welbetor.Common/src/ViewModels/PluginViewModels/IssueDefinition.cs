namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// One entry of the Issues list catalog: what a finding is called, where it is filed, how much it
/// matters, and what a site owner reads about it. Every instance is a static field of
/// <see cref="IssuesListCatalog"/>, so two definitions are the same issue exactly when they are
/// the same field.
/// </summary>
/// <param name="Key">Stable id such as <c>crawl.http.not_found</c>; the first segment follows the
/// category, and the part before the last dot is the issue's family.</param>
/// <param name="Category">The report section the issue is filed under.</param>
/// <param name="Level">How serious the issue is.</param>
/// <param name="Title">Short name shown in the ISSUE column.</param>
/// <param name="Description">What was found, in one or two sentences.</param>
/// <param name="Fix">What to do about it.</param>
public sealed record IssueDefinition(string Key, IssueCategory Category, IssueLevel Level, string Title,
    string Description, string Fix)
{
    /// <summary>
    /// The level's name, e.g. "High". Requests name levels this way and compare them ignoring
    /// case, so "high" selects it too.
    /// </summary>
    public string LevelLabel => Level.ToString();
}
