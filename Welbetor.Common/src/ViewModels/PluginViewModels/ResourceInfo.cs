using Welbetor.Models;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// One crawled resource as the Issues list checks see it: the columns of its
/// <c>Resources</c> row, its redirect hops, how the rest of the crawl links to it, and, for an
/// HTML page, the <see cref="PageSummary"/> its own checks left. The crawler records a URL it did
/// not fetch as a placeholder, whose <see cref="Name"/> is the reason in brackets, e.g.
/// "[forbidden by robots.txt]"; the flags below read those names.
/// </summary>
internal sealed class ResourceInfo
{
    /// <summary>
    /// The name the crawler gives a page without a title. It is bracketed like a placeholder's
    /// reason, but the page was fetched.
    /// </summary>
    private const string UntitledName = "[untitled]";

    /// <summary>
    /// The row id; 0 for a URL the crawl never stored, such as one only search data knows.
    /// </summary>
    public uint Id { get; init; }

    /// <summary>
    /// The address as linked and requested.
    /// </summary>
    public string Href { get; init; } = string.Empty;

    /// <summary>
    /// The address the response finally came from: the end of the redirects, or
    /// <see cref="Href"/> when there were none.
    /// </summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// The title the crawler recorded, or a placeholder's bracketed reason.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// The final HTTP status; a placeholder's status stands for its reason (e.g. 524 for a
    /// timeout, -403 for a URL the crawler was not allowed to fetch).
    /// </summary>
    public int Status { get; init; }

    /// <summary>
    /// Whether it was reached as a page (a link) or as an asset (something a page loads).
    /// </summary>
    public ResourceCollection Collection { get; init; }

    /// <summary>
    /// What the response was, from its content type; a placeholder has the type it was expected
    /// to have.
    /// </summary>
    public ResourceType Type { get; init; }

    /// <summary>
    /// Whether the resource is outside the project.
    /// </summary>
    public bool External { get; init; }

    /// <summary>
    /// Whether the request was redirected.
    /// </summary>
    public bool Redirect { get; init; }

    /// <summary>
    /// The response headers as stored, one "Name: value" a line; empty for a placeholder.
    /// </summary>
    public string Headers { get; init; } = string.Empty;

    /// <summary>
    /// The body size in bytes, decoded.
    /// </summary>
    public uint Size { get; init; }

    /// <summary>
    /// Bytes on the wire, or 0 when unknown.
    /// </summary>
    public uint Transferred { get; init; }

    /// <summary>
    /// The response time in milliseconds.
    /// </summary>
    public uint Time { get; init; }

    /// <summary>
    /// The redirect hops in order (the <c>ResourcesRedirects</c> steps); empty without
    /// redirects. A hop that repeats, or the final <see cref="Url"/> among them, is a loop.
    /// </summary>
    public IReadOnlyList<string> Hops { get; init; } = [];

    /// <summary>
    /// How many crawled pages link to the resource.
    /// </summary>
    public int Inlinks { get; init; }

    /// <summary>
    /// One page that links to it, for the detail line, or null when none does.
    /// </summary>
    public string? FirstReferrer { get; init; }

    /// <summary>
    /// The page checks' summary, set once the document has been checked; null for anything that
    /// is not a checked HTML page.
    /// </summary>
    public PageSummary? Page { get; set; }

    /// <summary>
    /// Whether this is a placeholder for a URL that was not fetched: its name is a bracketed
    /// reason.
    /// </summary>
    public bool IsPlaceholder => Name.Length > 1 && Name[0] == '[' && Name[^1] == ']' && Name != UntitledName;

    /// <summary>
    /// An href that could not be made into a URL.
    /// </summary>
    public bool IsMalformed => Name == "[invalid url]";

    /// <summary>
    /// A request that got no usable response: a timeout, an unreachable host, a certificate or
    /// cleartext refusal, or an unclassified failure.
    /// </summary>
    public bool IsRequestFailure => IsPlaceholder && !IsMalformed &&
        (Status is >= 520 and < 530 || IssuesListCatalog.RequestFailures.ContainsKey(Name));

    /// <summary>
    /// A URL the crawler left alone because robots.txt disallows it.
    /// </summary>
    public bool IsRobotsBlocked => Name == "[forbidden by robots.txt]";

    /// <summary>
    /// A page the crawler recorded only as noindex: its robots meta said so, and its content was
    /// not kept.
    /// </summary>
    public bool IsNoindexPlaceholder => Name == "[forbidden by meta=noindex]";

    /// <summary>
    /// A 4xx or 5xx status, including request failures and malformed URLs.
    /// </summary>
    public bool IsError => Status >= 400;

    /// <summary>
    /// A 2xx status.
    /// </summary>
    public bool IsOk => Status is >= 200 and < 300;

    /// <summary>
    /// A page served as HTML, not a placeholder and not an asset.
    /// </summary>
    public bool IsHtmlPage => Type == ResourceType.Page && Collection == ResourceCollection.Page && !IsPlaceholder;
}
