namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// What one pass of <see cref="IssuesListScanner"/> found in one HTML document. The scanner fills
/// it in document order and hands it to <c>IssuesListChecks.CheckPage</c>; nothing keeps it after
/// that, so it may be as detailed as the checks need. Values are as written in the markup:
/// addresses are not resolved and text is not trimmed unless a member says so.
/// </summary>
internal sealed class PageFacts
{
    /// <summary>
    /// FNV-1a 64-bit hash of the visible text, whitespace runs folded to one space, and of the
    /// image, frame and media addresses. Zero when the page has no visible text.
    /// </summary>
    public ulong ContentHash { get; set; }

    /// <summary>
    /// Non-whitespace characters of visible text.
    /// </summary>
    public int TextLength { get; set; }

    /// <summary>
    /// Whether the visible text contains "lorem ipsum", in any case.
    /// </summary>
    public bool HasLorem { get; set; }

    /// <summary>
    /// Whether the document has an <c>html</c> start tag.
    /// </summary>
    public bool HasHtmlElement { get; set; }

    /// <summary>
    /// The lang attribute of the first <c>html</c> element: null when it has none, empty when it
    /// is empty.
    /// </summary>
    public string? Lang { get; set; }

    /// <summary>
    /// The href of the first <c>base</c> element, or null.
    /// </summary>
    public string? BaseHref { get; set; }

    /// <summary>
    /// Script elements, inline or not.
    /// </summary>
    public int ScriptCount { get; set; }

    /// <summary>
    /// Images, SVGs, frames, video, audio and their sources, embeds, objects, pictures and
    /// canvases.
    /// </summary>
    public int MediaCount { get; set; }

    /// <summary>
    /// Main landmarks: <c>main</c> elements and role=main, not counting hidden ones.
    /// </summary>
    public int MainCount { get; set; }

    /// <summary>
    /// Every title outside SVG, whitespace collapsed, in document order.
    /// </summary>
    public List<string> Titles { get; } = [];

    /// <summary>
    /// The content of every meta description, untrimmed; empty when the attribute is missing.
    /// </summary>
    public List<string> Descriptions { get; } = [];

    /// <summary>
    /// The content of every meta viewport.
    /// </summary>
    public List<string> Viewports { get; } = [];

    /// <summary>
    /// Robots metas (robots, googlebot*, bingbot): the name lowercased and trimmed, and the
    /// content.
    /// </summary>
    public List<KeyValuePair<string, string>> RobotsMetas { get; } = [];

    /// <summary>
    /// The content of every meta http-equiv="refresh", e.g. "0; url=/new".
    /// </summary>
    public List<string> Refreshes { get; } = [];

    /// <summary>
    /// Every link rel="canonical".
    /// </summary>
    public List<CanonicalFact> Canonicals { get; } = [];

    /// <summary>
    /// Every link rel="alternate" with an hreflang: the code, trimmed, and the href.
    /// </summary>
    public List<KeyValuePair<string, string>> Hreflangs { get; } = [];

    /// <summary>
    /// Scripts, stylesheets, images, frames, media and embeds the page loads.
    /// </summary>
    public List<SubresourceFact> Subresources { get; } = [];

    /// <summary>
    /// Every <c>img</c>.
    /// </summary>
    public List<ImageFact> Images { get; } = [];

    /// <summary>
    /// Every <c>input type="image"</c>, labelled by its src.
    /// </summary>
    public List<NamedFact> ImageInputs { get; } = [];

    /// <summary>
    /// Buttons: <c>button</c>, <c>input type="button"</c> and role=button.
    /// </summary>
    public List<NamedFact> Buttons { get; } = [];

    /// <summary>
    /// Form controls that take user input: selects, textareas and text-like inputs, with their
    /// labels resolved at the end of the scan.
    /// </summary>
    public List<NamedFact> Controls { get; } = [];

    /// <summary>
    /// Every <c>iframe</c> and <c>frame</c>, labelled by its src.
    /// </summary>
    public List<NamedFact> Iframes { get; } = [];

    /// <summary>
    /// Every <c>svg role="img"</c>.
    /// </summary>
    public List<NamedFact> SvgImages { get; } = [];

    /// <summary>
    /// Links, in the order they close.
    /// </summary>
    public List<AnchorFact> Anchors { get; } = [];

    /// <summary>
    /// The name attributes of <c>a</c> elements, which old-style fragment links point at.
    /// </summary>
    public HashSet<string> AnchorNames { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Headings, in the order they close.
    /// </summary>
    public List<HeadingFact> Headings { get; } = [];

    /// <summary>
    /// How often each id value occurs; 2 or more is a duplicate.
    /// </summary>
    public Dictionary<string, int> Ids { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Every id that markup points at: the attribute that points (an aria-* id attribute,
    /// "for" of a label, or "href" of an in-page fragment link) and the id.
    /// </summary>
    public List<KeyValuePair<string, string>> IdReferences { get; } = [];

    /// <summary>
    /// The raw text of every script type="application/ld+json".
    /// </summary>
    public List<string> JsonLd { get; } = [];

    /// <summary>
    /// Elements with a role or aria-* attributes.
    /// </summary>
    public List<AriaElementFact> AriaElements { get; } = [];

    /// <summary>
    /// Focusable elements inside aria-hidden content, as report labels.
    /// </summary>
    public List<string> HiddenFocusables { get; } = [];

    /// <summary>
    /// Focusable elements inside a link, button or other interactive element, as report labels.
    /// </summary>
    public List<string> NestedInteractives { get; } = [];

    /// <summary>
    /// The whole document's visible text. While the scan runs it holds only the text outside the
    /// main landmark; at the end it absorbs <see cref="MainText"/>.
    /// </summary>
    public TextProfile Text { get; } = new();

    /// <summary>
    /// The visible text inside the main landmark.
    /// </summary>
    public TextProfile MainText { get; } = new();
}
