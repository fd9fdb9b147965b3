namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// An element that needs an accessible name: a button, form control, frame, image input or SVG
/// image.
/// </summary>
/// <param name="Label">How a report points at the element, e.g. <c>select#country</c>, a frame's
/// src, or "svg".</param>
/// <param name="Named">Whether anything gives it an accessible name.</param>
/// <param name="Exempt">Whether it is out of the accessibility tree (aria-hidden, or a
/// presentational role), so a missing name does not matter.</param>
internal readonly record struct NamedFact(string Label, bool Named, bool Exempt);

/// <summary>
/// An address the page loads as part of itself, as written in the markup (not yet resolved
/// against the base URL).
/// </summary>
/// <param name="Kind">What loads it: a script, stylesheet, image, frame, media or embed.</param>
/// <param name="Url">The src, href or data value.</param>
internal readonly record struct SubresourceFact(SubresourceKind Kind, string Url);

/// <summary>
/// An element with a role or with aria-* attributes, for the ARIA vocabulary checks.
/// </summary>
/// <param name="Tag">The element name, lowercase.</param>
/// <param name="Role">The role attribute, trimmed, or null when there is none.</param>
/// <param name="InputType">For an input, its type lowercased ("text" when missing); null for
/// every other element.</param>
/// <param name="Attributes">The aria-* attributes in document order, names lowercased, values
/// entity-decoded.</param>
internal readonly record struct AriaElementFact(string Tag, string? Role, string? InputType,
    List<KeyValuePair<string, string>> Attributes);

/// <summary>
/// A link: an <c>a</c> element, or an element with role=link.
/// </summary>
/// <param name="IsLink">True for an <c>a</c> element, false for another element with
/// role=link.</param>
/// <param name="Href">The href as written, or null when there is none.</param>
/// <param name="Name">The accessible name: aria-labelledby, aria-label, the text inside, or the
/// title, whitespace collapsed; empty when there is none.</param>
/// <param name="Rel">The rel attribute as written, or null.</param>
/// <param name="HasOnClick">Whether the element has an onclick attribute.</param>
/// <param name="Hidden">Whether the link or an ancestor is aria-hidden.</param>
internal readonly record struct AnchorFact(bool IsLink, string? Href, string Name, string? Rel, bool HasOnClick,
    bool Hidden);

/// <summary>
/// A <c>link rel="canonical"</c> element.
/// </summary>
/// <param name="Href">The href as written; empty when it has none.</param>
/// <param name="InHead">Whether it is in the head, or anywhere before the body starts.</param>
internal readonly record struct CanonicalFact(string Href, bool InHead);

/// <summary>
/// A heading: <c>h1</c> to <c>h6</c>, or an element with role=heading. A default instance, as
/// <c>FirstOrDefault</c> gives when there is no match, has level 0 and a null name.
/// </summary>
/// <param name="Level">The aria-level when it parses, otherwise the tag's rank; 2 for
/// role=heading without aria-level.</param>
/// <param name="Name">The accessible name, as for <see cref="AnchorFact.Name"/>; empty when the
/// heading has no text.</param>
/// <param name="Hidden">Whether the heading or an ancestor is aria-hidden.</param>
internal readonly record struct HeadingFact(int Level, string Name, bool Hidden);

/// <summary>
/// An <c>img</c> element.
/// </summary>
/// <param name="Src">The src as written; empty when it has none.</param>
/// <param name="Alt">The alt as written: null when the attribute is missing, empty for a
/// decorative image.</param>
/// <param name="Exempt">Whether a missing alt does not matter: the image is hidden,
/// presentational, or named by aria-label, aria-labelledby or title.</param>
internal readonly record struct ImageFact(string Src, string? Alt, bool Exempt);
