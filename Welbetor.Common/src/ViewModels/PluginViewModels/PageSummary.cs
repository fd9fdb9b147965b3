namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// What the site-wide checks need of one HTML document once its bytes are gone. Made by
/// <c>IssuesListChecks.CheckPage</c> and kept as <see cref="ResourceInfo.Page"/>. Addresses in it
/// are absolute and have no fragment.
/// </summary>
internal sealed class PageSummary
{
    /// <summary>
    /// The first title, whitespace collapsed; empty when there is none.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// The first meta description, trimmed, or null when there is none.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// <see cref="PageFacts.ContentHash"/>: zero when the page has no visible text.
    /// </summary>
    public ulong ContentHash { get; init; }

    /// <summary>
    /// Whether a robots meta or an X-Robots-Tag header says noindex (or none).
    /// </summary>
    public bool Noindex { get; init; }

    /// <summary>
    /// The one canonical URL the page declares, or null when it declares none, or several.
    /// </summary>
    public string? Canonical { get; set; }

    /// <summary>
    /// The primary language of the lang attribute (see
    /// <see cref="IssuesListVocabulary.PrimaryLanguage"/>), or null when it is missing, invalid
    /// or private use.
    /// </summary>
    public string? Lang { get; set; }

    /// <summary>
    /// <see cref="TextProfile.Sketch"/> of the main text (or of all text, when the main landmark
    /// has little), kept only for pages with hreflang alternates and at least 50 words.
    /// </summary>
    public ulong[]? TextSketch { get; set; }

    /// <summary>
    /// The hreflang alternates from link elements and Link headers: the code as declared and the
    /// resolved URL.
    /// </summary>
    public List<KeyValuePair<string, string>> Hreflangs { get; } = [];

    /// <summary>
    /// The ids and anchor names a fragment link to this document can land on.
    /// </summary>
    public HashSet<string> Targets { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The page's links that carry a fragment: the target document's URL and the decoded
    /// fragment.
    /// </summary>
    public List<KeyValuePair<string, string>> FragmentLinks { get; } = [];

    /// <summary>
    /// The resolved URLs of the scripts the page loads, repeats included.
    /// </summary>
    public List<string> Scripts { get; } = [];
}
