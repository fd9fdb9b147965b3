using System.Xml;

namespace Welbetor.Crawler;

/// <summary>
/// Read-only view of a parsed sitemap.xml body: its classification plus the <c>&lt;loc&gt;</c> values,
/// capped at <see cref="SitemapParser.MaxLocs"/>.
/// </summary>
public sealed class SitemapDocument
{
    public SitemapKind Kind { get; init; }

    public List<string> Locs { get; init; } = new List<string>();
}

public static class SitemapParser
{
    /// <summary>
    /// Hard cap on <c>&lt;loc&gt;</c> entries retained per document — anything past this is silently ignored.
    /// </summary>
    public const int MaxLocs = 50_000;

    /// <summary>
    /// Hard cap on the bytes decoded from a body after gunzipping — defence against a gzip bomb that inflates to
    /// arbitrary size; a sitemap.xml contractually stays under 50 MB uncompressed.
    /// </summary>
    public const int MaxBytes = 50 * 1024 * 1024;

    /// <summary>
    /// Decodes raw sitemap bytes to text, gunzipping when the payload carries the gzip magic header (<c>1F 8B</c>).
    /// Decompressed output is capped at <see cref="MaxBytes"/> as a gzip-bomb guard; an invalid gzip stream decodes to
    /// an empty body. The bytes are decoded as UTF-8, honouring a byte order mark.
    /// </summary>
    public static string ReadBody(byte[] body)
    {
        // Anything shorter than two bytes or without the gzip magic header is decoded as plain
        // text.
        if (body.Length < 2 || body[0] != 0x1F || body[1] != 0x8B)
        {
            return Decode(body);
        }

        using var decompressed = new MemoryStream();
        try
        {
            using var gzip = new System.IO.Compression.GZipStream(new MemoryStream(body), System.IO.Compression.CompressionMode.Decompress);
            var buffer = new byte[81920];
            int read;
            // The cap is checked before each read and the write is clipped, so output stops at
            // exactly MaxBytes even when a chunk crosses the limit.
            while (decompressed.Length < MaxBytes && (read = gzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                decompressed.Write(buffer, 0, (int)Math.Min(read, MaxBytes - decompressed.Length));
            }
        }
        catch (System.IO.InvalidDataException)
        {
            // declared gzip but not actually a valid gzip stream — keep whatever was decompressed
        }

        return Decode(decompressed.ToArray());
    }

    private static string Decode(byte[] bytes)
    {
        using var reader = new StreamReader(new MemoryStream(bytes), System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Classifies the document by root element (<c>urlset</c> vs <c>sitemapindex</c>) and collects each <c>&lt;loc&gt;</c>
    /// found under the root's children (<c>urlset/url/loc</c> sits at depth 2, <c>sitemapindex/sitemap/loc</c> likewise) via
    /// a single depth-gated read loop. DTD processing is ignored and the resolver nulled so a hostile declaration can't
    /// expand an entity or fetch external content. Malformed XML stops the read and keeps whatever
    /// was collected before the failure.
    /// </summary>
    public static SitemapDocument Parse(string xml)
    {
        var kind = SitemapKind.Unknown;
        var locs = new List<string>();

        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = true
        };

        try
        {
            using var stringReader = new StringReader(xml);
            using var reader = XmlReader.Create(stringReader, settings);

            // Content that does not start with an element returns an empty Unknown document.
            if (reader.MoveToContent() != XmlNodeType.Element)
            {
                return new SitemapDocument();
            }

            kind = reader.LocalName switch
            {
                "urlset" => SitemapKind.UrlSet,
                "sitemapindex" => SitemapKind.Index,
                _ => SitemapKind.Unknown
            };
            if (kind == SitemapKind.Unknown)
            {
                return new SitemapDocument();
            }

            var sitemapNamespace = reader.NamespaceURI;
            // Stops once MaxLocs entries are collected; empty loc values do not count toward the
            // cap.
            while (!reader.EOF && locs.Count < MaxLocs)
            {
                // depth 2 is a child of the root's children; namespace URI must match the root element's namespace
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == 2 && reader.LocalName == "loc" && reader.NamespaceURI == sitemapNamespace)
                {
                    // ReadElementContentAsString already advances the reader, so Read is called
                    // only in the else branch; calling it here as well would skip a node.
                    var loc = reader.ReadElementContentAsString().Trim();
                    if (loc != string.Empty)
                    {
                        locs.Add(loc);
                    }
                }
                else
                {
                    reader.Read();
                }
            }
        }
        catch (XmlException)
        {
            // malformed XML: return whatever classified/collected before the failure
        }

        return new SitemapDocument { Kind = kind, Locs = locs };
    }
}
