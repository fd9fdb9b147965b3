/*
 * Pulls crawl data out of HtmlAgilityPack documents and records failed requests as placeholder
 * resources. Every element search runs through SelectElements, a depth-first walk in document
 * order on an explicit stack, and name tests use exact lowercase strings. The link and asset
 * extractors use the same path for each href: prepend the base to bare relative hrefs, clean the
 * value with the client against terminusUri, route non-http targets to error entries, and drop
 * repeats by absolute URI. Failed requests go from IndexFailureState to GetFailureState, which
 * picks a name and status code, and then to CreateDummyResource, which writes the record.
 */
using Welbetor.ViewModels;

namespace Welbetor.Crawler;

using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using Welbetor.Models;
using System.IO;
using Welbetor.Utils;

internal class ResourceUtils
{
    /// <summary>
    /// Lowercases every element name and attribute name so that matchers comparing against strings
    /// such as "head" or "meta" still match mixed-case markup. Text holding entities is decoded and
    /// then re-encoded: "a &amp;amp; b" decodes to "a &amp; b", which differs from the original, so
    /// it is rewritten as "a &amp;amp; b".
    /// </summary>
    public static void NormalizeDocumentTags(HtmlDocument document)
    {
        Stack<HtmlNode> pending = new Stack<HtmlNode>();
        pending.Push(document.DocumentNode);

        while (pending.TryPop(out var node))
        {
            if (node.NodeType == HtmlNodeType.Element)
            {
                node.Name = node.Name.ToLower();

                foreach (var attribute in node.Attributes)
                {
                    attribute.Name = attribute.Name.ToLower();
                }
            }
            else if (node is HtmlTextNode textNode)
            {
                string originalText = textNode.Text;
                string decodedText = System.Web.HttpUtility.HtmlDecode(originalText);

                // Text that decoding leaves unchanged keeps its original form and is not
                // re-encoded.
                if (originalText != decodedText)
                {
                    textNode.Text = System.Web.HttpUtility.HtmlAttributeEncode(decodedText);
                }
            }

            PushChildren(pending, node);
        }
    }

    public static string GetDocumentHtml(HtmlDocument document)
    {
        // A document with no nodes returns an empty string instead of being serialized.
        if (document.DocumentNode.HasChildNodes == false)
        {
            return string.Empty;
        }

        using var writer = new StringWriter();

        document.DocumentNode.WriteTo(writer, 0);

        return writer.ToString();
    }

    /// <summary>
    /// Only element nodes reach match, and matches come back in document order. Because the walk
    /// uses an explicit stack, deep nesting does not deepen the call stack.
    /// </summary>
    public static List<HtmlNode> SelectElements(HtmlDocument document, Func<HtmlNode, bool> match)
    {
        var matches = new List<HtmlNode>();
        var pending = new Stack<HtmlNode>();
        pending.Push(document.DocumentNode);

        while (pending.TryPop(out var node))
        {
            if (node.NodeType == HtmlNodeType.Element && match(node))
            {
                matches.Add(node);
            }

            PushChildren(pending, node);
        }

        return matches;
    }

    /// <summary>
    /// Name and value must both match exactly, with case. One matching attribute is enough, so
    /// rel="stylesheet preload" does not match "stylesheet".
    /// </summary>
    public static bool HasAttributeValue(HtmlNode node, string name, string value)
    {
        foreach (var attribute in node.Attributes)
        {
            if (attribute.Name == name && attribute.Value == value)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Children are pushed last to first so the first child is popped next. For children A, B and
    /// C, the pushes are C, B, A and A is visited first.
    /// </summary>
    private static void PushChildren(Stack<HtmlNode> pending, HtmlNode node)
    {
        var children = node.ChildNodes;

        for (int index = children.Count - 1; index >= 0; index--)
        {
            pending.Push(children[index]);
        }
    }

    /// <summary>
    /// True only when the node's parent is an element named "head", so a title or base element
    /// anywhere else is ignored.
    /// </summary>
    private static bool IsHeadChild(HtmlNode node, string name)
    {
        if (node.Name != name)
        {
            return false;
        }

        var parent = node.ParentNode;
        return parent is not null && parent.NodeType == HtmlNodeType.Element && parent.Name == "head";
    }

    /// <summary>
    /// Bracketed placeholders that are stored as resource names when a request fails or a page has
    /// no title.
    /// </summary>
    private static class ErrorMessages
    {
        public const string IndeterminateFailure = "[indeterminate request failure]";
        public const string TimeoutFailure = "[timeout request failure]";
        public const string SslCertificateFailure = "[ssl certificate failure]";
        public const string OriginUnreachableFailure = "[origin unreachable failure]";
        public const string CleartextProhibited = "[cleartext http request prohibited]";
        public const string Untitled = "[untitled]";
    }

    /// <summary>
    /// Records a resource without a real response. It uses the client's default IP and passes empty
    /// or zero values for the remaining content arguments.
    /// </summary>
    public static async Task CreateDummyResource(Resources resources, uint projectId, uint crawlId, string name, string href, Uri url, ResourceCollection collection, ResourceType contentType, int statusCode, bool external, bool redirect, bool norobots, string headers, uint size, uint time, List<string> redirects)
    {
        await resources.CreateOrIgnoreOrUpdate(projectId, crawlId, name, href, url, collection, contentType, statusCode, external, redirect, norobots, Client.GetDefaultIp(), headers, string.Empty, size, 0, time, new List<string>(), new List<string>(), redirects);
    }

    public static async Task IndexFailureState(Resources resources, Project project, string headerSignal, ResourceCollection collection, ResourceType type, Uri url, bool external, uint timeMillis)
    {
        // Converts the timeout setting from seconds to whole milliseconds, rounding down: 7.5
        // gives 7500 and 2.0005 gives 2000.
        var timeoutMillis = (uint)Math.Floor(project.SettingsObject.NetworkTimeout * 1000);
        var (name, statusCode) = GetFailureState(headerSignal, timeMillis, timeoutMillis);
        await CreateDummyResource(resources, project.Id, project.Crawl, name, url.AbsoluteUri, url, collection, type, statusCode, external, false, false, string.Empty, 0, timeMillis, new List<string>());
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. Elapsed time at or past the timeout
    /// beats any message: 7500 ms against a 7500 ms limit returns 524 even if the signal mentions a
    /// certificate. Name-resolution and cleartext failures share 523 but carry different names.
    /// Anything else falls to 520.
    /// </summary>
    public static (string Name, int StatusCode) GetFailureState(string headerSignal, uint timeMillis, uint timeoutMillis)
    {
        if (timeMillis >= timeoutMillis || headerSignal.Contains("net::ERR_TIMED_OUT", StringComparison.Ordinal) || headerSignal.Contains("net::ERR_CONNECTION_TIMED_OUT", StringComparison.Ordinal))
        {
            return (ErrorMessages.TimeoutFailure, 524);
        }

        if (headerSignal.Contains("certificate", StringComparison.OrdinalIgnoreCase) || headerSignal.Contains("net::ERR_CERT_", StringComparison.Ordinal) || headerSignal.Contains("net::ERR_SSL_", StringComparison.Ordinal))
        {
            return (ErrorMessages.SslCertificateFailure, 526);
        }

        if (headerSignal.Contains("address could not be resolved", StringComparison.OrdinalIgnoreCase) || headerSignal.Contains("net::ERR_NAME_", StringComparison.Ordinal) || headerSignal.Contains("net::ERR_ADDRESS_UNREACHABLE", StringComparison.Ordinal))
        {
            return (ErrorMessages.OriginUnreachableFailure, 523);
        }

        if (headerSignal.Contains("cleartext", StringComparison.OrdinalIgnoreCase))
        {
            return (ErrorMessages.CleartextProhibited, 523);
        }

        return (ErrorMessages.IndeterminateFailure, 520);
    }

    /// <summary>
    /// Splits on the middle dot and keeps only the third segment, trimmed: "a · b · c · d" gives
    /// "c". With fewer than three segments, the whole entry is returned trimmed.
    /// </summary>
    public static string ExtractCoreMessage(string logEntry)
    {
        var segments = logEntry.Split('·');
        if (segments.Length >= 3)
        {
            return segments[2].Trim();
        }

        return logEntry.Trim();
    }

    /// <summary>
    /// Slices without allocating and returns everything after the second separator, so "a · b · c ·
    /// d" gives "c · d". With fewer than two separators, the whole entry is returned trimmed.
    /// </summary>
    public static ReadOnlySpan<char> ExtractCoreMessageSpan(ReadOnlySpan<char> logEntry)
    {
        int firstSeparator = logEntry.IndexOf('·');
        if (firstSeparator < 0)
        {
            return logEntry.Trim();
        }

        // The index is relative to the slice after the first separator, so it has to be shifted
        // back.
        int secondSeparator = logEntry[(firstSeparator + 1)..].IndexOf('·');
        if (secondSeparator < 0)
        {
            return logEntry.Trim();
        }

        // For "x·y·z", the first separator is at 1, the relative second is at 1, and the absolute
        // index is 1+1+1=3, so the result is "z".
        int absoluteSecondSeparator = firstSeparator + 1 + secondSeparator;
        return logEntry[(absoluteSecondSeparator + 1)..].Trim();
    }

    /// <summary>
    /// Presizes the list to the total count so it never regrows. Order and duplicates are kept.
    /// </summary>
    public static List<string> CombineHrefs(params List<string>[] lists)
    {
        int totalCapacity = 0;
        foreach (var list in lists)
        {
            totalCapacity += list.Count;
        }

        var combined = new List<string>(totalCapacity);

        foreach (var list in lists)
        {
            combined.AddRange(list);
        }

        return combined;
    }

    /// <summary>
    /// Collects anchors, RSS link elements and og:url meta tags and gives each resolved target a
    /// status. The checks run in order, and the first one that records or skips a link ends its
    /// handling.
    /// </summary>
    public static List<ExtractedPageLink> GetExtractedLinksFromDocument(HtmlDocument document, string linkBasePrepend, Client client, Uri terminusUri, Uri currentPageUri, Project project)
    {
        var links = new List<ExtractedPageLink>();
        var seenAbsoluteUris = new HashSet<string>(64);

        foreach (var element in SelectElements(document, (node) => node.Name switch
        {
            "a" => true,
            "link" => HasAttributeValue(node, "type", "application/rss+xml"),
            "meta" => HasAttributeValue(node, "property", "og:url"),
            _ => false
        }))
        {
            var attributes = element.Attributes;
            string scheme;
            switch (element.Name.ToLower())
            {
                case "link":
                    scheme = attributes["href"]?.Value ?? string.Empty;
                    break;
                case "meta":
                    scheme = attributes["content"]?.Value ?? string.Empty;
                    break;
                default:
                    scheme = attributes["href"]?.Value ?? string.Empty;
                    break;
            }

            var href = HtmlEntity.DeEntitize(scheme) ?? string.Empty;
            // The raw href is compared with the current page before any resolution, and an exact
            // match is skipped.
            if (href == currentPageUri.AbsoluteUri)
            {
                continue;
            }

            string rel = HtmlEntity.DeEntitize(attributes["rel"]?.Value ?? string.Empty) ?? string.Empty;

            // An element with no usable attribute yields an empty href and produces no entry.
            if(href != string.Empty)
            {
                // Relative url that is missing the base
                if (href.TrimStart('.', '/', '#').Length == href.Length && !Uri.TryCreate(href, UriKind.Absolute, out _))
                {
                    href = linkBasePrepend + href;
                }

                Uri? uri = client.CleanUri(href, terminusUri);
                // A null from CleanUri means the link is dropped without any entry.
                if (uri is null)
                {
                    continue;
                }

                bool isExternal = project.UriIsExternal(uri);

                if (isExternal)
                {
                    // An external localhost target whose host is not among the project's valid
                    // hosts is ignored, whatever the external handling setting says.
                    if (HttpUtils.UriIsLocalhost(uri) && !project.GetValidHosts().Contains(uri.Host))
                    {
                        links.Add(new ExtractedPageLink()
                        {
                            Uri = uri,
                            Href = href,
                            IsExternal = isExternal,
                            Status = ExtractedLinkStatus.Ignore
                        });
                        continue;
                    }

                    // The Ignore and NoRobots settings record the link and stop. Any other setting
                    // lets external links pass through the same checks as internal ones.
                    switch (project.SettingsObject.ExternalPageHandling)
                    {
                        case ProjectExternalPageHandling.Ignore:
                            links.Add(new ExtractedPageLink()
                            {
                                Uri = uri,
                                Href = href,
                                IsExternal = isExternal,
                                Status = ExtractedLinkStatus.Ignore
                            });
                            continue;
                        case ProjectExternalPageHandling.NoRobots:
                            links.Add(new ExtractedPageLink()
                            {
                                Uri = uri,
                                Href = href,
                                IsExternal = isExternal,
                                Status = ExtractedLinkStatus.ExternalNoRobots
                            });
                            continue;
                    }
                }

                if (!HttpUtils.UriIsHttp(uri))
                {
                    // If not http, it's probably mailto or the like
                    if (!HttpUtils.HrefIsNoise(href))
                    {
                        var u = HttpUtils.GenerateErrorUri(href);
                        if (u is not null)
                        {
                            links.Add(new ExtractedPageLink()
                            {
                                Uri = u,
                                Href = href,
                                IsExternal = true,
                                Status = ExtractedLinkStatus.MalformedNonHttp
                            });
                        }
                    }

                    continue;
                }

                // Only Valid links enter the seen set. Repeated nofollow or ignored links are
                // therefore recorded each time, and a followable link that comes after a nofollow
                // one to the same URI still becomes Valid.
                if (seenAbsoluteUris.Contains(uri.AbsoluteUri))
                {
                    continue;
                }

                // A substring test, so rel="nofollow noopener" matches. The FollowRelNoFollow
                // setting turns this check off.
                if (rel.Contains("nofollow", StringComparison.CurrentCultureIgnoreCase) && !project.SettingsObject.FollowRelNoFollow)
                {
                    links.Add(new ExtractedPageLink() { Uri = uri, Href = uri.AbsoluteUri, IsExternal = isExternal, Status = ExtractedLinkStatus.NoFollow });
                    continue;
                }

                // A second self-check on the resolved form, which catches hrefs that only become
                // the current page after cleaning.
                if (uri.AbsoluteUri == currentPageUri.AbsoluteUri)
                {
                    continue;
                }

                seenAbsoluteUris.Add(uri.AbsoluteUri);
                links.Add(new ExtractedPageLink() { Uri = uri, Href = uri.AbsoluteUri, IsExternal = isExternal, Status = ExtractedLinkStatus.Valid });
            }
        }

        return links;
    }

    /// <summary>
    /// The comparison ignores case. "link" maps to CSS and "meta" to Image because the asset
    /// extractor selects only stylesheet links and og:image meta tags.
    /// </summary>
    public static ResourceType GetAssetFallbackResourceType(string mediaName)
    {
        var span = mediaName.AsSpan();

        if (span.Equals("link".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return ResourceType.CSS;
        }

        if (span.Equals("script".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return ResourceType.Script;
        }

        if (span.Equals("meta".AsSpan(), StringComparison.OrdinalIgnoreCase) || span.Equals("img".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return ResourceType.Image;
        }

        if (span.Equals("iframe".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return ResourceType.Frame;
        }

        if (span.Equals("audio".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return ResourceType.Audio;
        }

        if (span.Equals("video".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return ResourceType.Video;
        }

        return ResourceType.Unknown;
    }

    /// <summary>
    /// Uses the first robots meta tag in document order. If there is none, or it has no content
    /// attribute, the result is empty.
    /// </summary>
    public static string GetRobotsFromDocument(HtmlDocument document)
    {
        var robots = string.Empty;

        var meta = SelectElements(document, (node) =>
        {
            if (node.Name == "meta")
            {
                return HasAttributeValue(node, "name", "robots");
            }

            return false;
        });

        if (meta.Count > 0)
        {
            robots = meta[0].GetAttributeValue("content", string.Empty);
        }

        return robots;
    }

    /// <summary>
    /// Uses the first title directly under head. A missing title or one that is only whitespace
    /// keeps "[untitled]", and otherwise the trimmed text is decoded.
    /// </summary>
    public static string GetTitleFromDocument(HtmlDocument document)
    {
        var title = ErrorMessages.Untitled;

        var titleNode = SelectElements(document, (node) =>
        {
            return IsHeadChild(node, "title");
        });

        if (titleNode.Count > 0)
        {
            title = string.IsNullOrEmpty(titleNode[0].InnerText.Trim()) ? title : HtmlEntity.DeEntitize(titleNode[0].InnerText.Trim());
        }

        return title;
    }

    /// <summary>
    /// Returns the first head-level base href exactly as written, without resolving it, or empty
    /// when there is none.
    /// </summary>
    public static string GetLinkBaseFromDocument(HtmlDocument document)
    {
        var baseNodes = ResourceUtils.SelectElements(document, (node) =>
        {
            return IsHeadChild(node, "base");
        });

        var linkBase = string.Empty;
        if (baseNodes.Count > 0)
        {
            linkBase = baseNodes[0].GetAttributeValue("href", string.Empty);
        }

        return linkBase;
    }

    /// <summary>
    /// Selects stylesheet links, scripts, og:image meta tags, iframes, images, audio and video.
    /// Each element's URL is read from href, content or src depending on its type.
    /// </summary>
    public static List<ExtractedMediaAsset> GetExtractedAssetsFromDocument(HtmlDocument document, string linkBasePrepend, Client client, Uri terminusUri)
    {
        var assets = new List<ExtractedMediaAsset>();
        var seenAbsoluteUris = new HashSet<string>(32);
        var list = ResourceUtils.SelectElements(document, (node) =>
        {
            return node.Name switch
            {
                "link" => HasAttributeValue(node, "rel", "stylesheet"),
                "script" => true,
                "meta" => HasAttributeValue(node, "property", "og:image"),
                "iframe" => true,
                "img" => true,
                "audio" => true,
                "video" => true,
                _ => false
            };
        });

        if (list.Count > 0)
        {
            foreach (var asset in list)
            {
                var attributes = asset.Attributes;
                string src = string.Empty;

                switch (asset.Name.ToLower())
                {
                    case "link":
                        src = "href";
                        break;
                    case "meta":
                        src = "content";
                        break;
                    default:
                        src = "src";
                        break;
                }

                var href = HtmlEntity.DeEntitize(attributes[src]?.Value ?? string.Empty) ?? string.Empty;

                // Elements without the attribute, such as inline scripts without src, are skipped.
                if(href != string.Empty)
                {
                    if (href.TrimStart('.', '/', '#').Length == href.Length && !Uri.TryCreate(href, UriKind.Absolute, out _))
                    {
                        href = linkBasePrepend + href;
                    }

                    Uri? uri = client.CleanUri(href, terminusUri);
                    // The repeat check runs before the http test, but only http assets are added
                    // to the seen set. A repeated non-http href therefore produces an error entry
                    // each time.
                    if (uri is null || seenAbsoluteUris.Contains(uri.AbsoluteUri))
                    {
                        continue;
                    }

                    if (HttpUtils.UriIsHttp(uri) == false)
                    {
                        if (!HttpUtils.HrefIsNoise(href))
                        {
                            var u = HttpUtils.GenerateErrorUri(href);
                            if (u is not null)
                            {
                                assets.Add(new ExtractedMediaAsset()
                                {
                                    Uri = u,
                                    Href = href,
                                    FallbackType = GetAssetFallbackResourceType(asset.Name),
                                    IsError = true
                                });
                            }
                        }
                    }
                    else
                    {
                        assets.Add(new ExtractedMediaAsset()
                        {
                            Uri = uri,
                            Href = uri.AbsoluteUri,
                            FallbackType = GetAssetFallbackResourceType(asset.Name),
                            IsError = false
                        });
                        seenAbsoluteUris.Add(uri.AbsoluteUri);
                    }
                }
            }
        }

        return assets;
    }
}
