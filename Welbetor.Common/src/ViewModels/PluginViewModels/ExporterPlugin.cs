/*
 * Exports a project's crawled resources either as table rows for CSV, XLSX or JSON, or as WARC 1.1
 * text for the "text" and "html" targets. RunAsync copies arguments onto the properties, and
 * Process picks the fields, pages through matching resources and builds either rows or WARC
 * response records. Markdown cells are left empty during paging, queued by row index, and filled
 * afterwards in one batch. For WARC output, a warcinfo record built from the project's first valid
 * URI is placed ahead of the resource records. GetEstimate sizes a result sample to predict hit
 * count and output size without exporting.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Web;
using Welbetor.Auxiliary;
using Welbetor.Models;
using Welbetor.Utils;

namespace Welbetor.ViewModels.PluginViewModels;

public class ExporterPlugin : PluginBase
{
    public override string Name => "exporter";
    public override string Title => "Exporter";
    public override string Category => "Utility";
    public override string PluginUrl => "/reports/exporter/";
    public override string Version => "2.0.0";
    public override string Author => "WelbeTor";
    public override string Synopsis => "Export website data to spreadsheet, or AI (LLM) targets.";
    public override string Description =>
        """
        Gather your crawl data into a spreadsheet, or prepare it to interface with an LLM. The future is bright when your data is export friendly.

        Web ARChive (WARC) output is a LLM-friendly reconstruction of the WelbeTor crawl. Available either as raw HTML or as a markdown export, the data can provide a text-only focus or a 360° view better fit for technical analysis.
        
        WelbeTor uses HTTP HEAD requests, opting to save network and disk space where possible. This means binary files (images, video, audio) are unavailable for export to WARC, though HTTP headers and file sizes are generally captured.
        """;

    /// <summary>
    /// Bytes assumed for each WARC record's headers, added once per hit in GetEstimate.
    /// </summary>
    private const long WarcBasicEntryEstimate = 700;
    /// <summary>
    /// Reason phrases for the HTTP status line of WARC records. Codes not listed get an empty
    /// phrase.
    /// </summary>
    private static readonly Dictionary<int, string> StatusCodes = new () {
        { 200, "OK" }, { 201, "Created" }, { 301, "Moved Permanently" }, { 302, "Found" },
        { 304, "Not Modified" }, { 400, "Bad Request" }, { 401, "Unauthorized" },
        { 403, "Forbidden" }, { 404, "Not Found" }, { 405, "Method Not Allowed" },
        { 408, "Request Timeout" }, { 410, "Gone" }, { 429, "Too Many Requests" },
        { 500, "Internal Server Error" }, { 502, "Bad Gateway" }, { 503, "Service Unavailable" },
        { 504, "Gateway Timeout" }
    };

    public string Target { get; set; } = "csv";
    public string Query { get; set; } = "";
    public string Collection { get; set; } = "page";
    public List<string> Fields { get; set; } = [];
    public bool External { get; set; } = false;
    public bool NoRobots { get; set; } = false;

    public event Action<string>? OnProgress;

    public override async Task<PluginResult> RunAsync(JsonObject arguments)
    {
        SetIfPresent<uint>(arguments, "project", v => ProjectId = v);
        SetIfPresent<string>(arguments, "target", v => Target = v);
        SetIfPresent<string>(arguments, "query", v => Query = v);
        SetIfPresent<string>(arguments, "collection", v => Collection = v);
        SetIfPresent<bool>(arguments, "external", v => External = v);
        SetIfPresent<bool>(arguments, "norobots", v => NoRobots = v);
        SetListIfPresent<string>(arguments, "fields", Fields, node => node.GetValue<string>());

        return await Process();
    }

    public async Task<PluginResult> Process()
    {
        OnProgress?.Invoke("Exporting…");

        List<string> exportFields;
        // WARC targets ignore Fields and always fetch this fixed set, since building a record
        // needs the headers, status and content.
        if (Target == "text" || Target == "html")
        {
            exportFields = ["created", "modified", "status", "time", "size", "headers", "content"];
        }
        else
        {
            // With no fields requested, tabular exports default to status and time.
            exportFields = Fields.Count > 0 ? Fields : ["status", "time"];
        }

        var result = new PluginResult();
        // The ID and URL columns always come first. For fields ["status", "markdown"], the
        // headings are ID, URL, STATUS, MARKDOWN.
        result.Headings = ((List<string>)["id", "url", .. exportFields]).Select(k => k.ToUpper()).ToList();
        result.NumericHeadings = ["ID", "STATUS", "TIME", "SIZE"];
        foreach (string field in exportFields.Where(Welbetor.Auxiliary.Fields.IsNumeric))
            result.NumericHeadings.Add(field.ToUpper());

        // Auxiliary data for the whole project is loaded once, and only when some requested field
        // needs it. Otherwise lookups hit an empty dictionary.
        Dictionary<uint, ResourceAuxiliary> auxiliaryById = exportFields.Any(Welbetor.Auxiliary.Fields.IsAuxiliary)
            ? await new ResourcesAuxiliary().FilterByProject(ProjectId)
            : [];

        result.BooleanHeadings = ["NOROBOTS"];
        result.NullableStringHeadings = ["ORIGIN"];

        List<string> warcParts = [];

        int markdownColumn = exportFields.IndexOf("markdown");
        // Markdown is derived from content, so content is fetched even when not exported.
        // exportFields stays unchanged, so no content column is added.
        List<string> fieldsForQuery = [.. exportFields];
        if (markdownColumn >= 0 && !fieldsForQuery.Contains("content"))
        {
            fieldsForQuery.Add("content");
        }

        // Each queue entry stores the row index the row will get. It is recorded before Rows.Add,
        // while Rows.Count still equals that index.
        List<(int rowIndex, bool isPage, string content)>? markdownQueue = markdownColumn >= 0 ? [] : null;

        await PaginateAll(Query, Collection, External, NoRobots, fieldsForQuery, (SearchResult searchResult, Models.Resource resource) =>
        {
            // Every other target value falls through to the WARC branch, so no rows are produced
            // and Total ends up 0.
            if (Target == "csv" || Target == "xlsx" || Target == "json")
            {
                List<string> row = ["" + searchResult.Id, searchResult.Url];
                foreach (string field in exportFields)
                {
                    if (Welbetor.Auxiliary.Fields.IsAuxiliary(field))
                    {
                        auxiliaryById.TryGetValue(searchResult.Id, out var auxiliary);
                        row.Add(Welbetor.Auxiliary.Fields.GetValue(auxiliary, field));
                    }
                    else
                    {
                        // Markdown gets an empty placeholder here. The real value is written after
                        // paging, from the queue.
                        row.Add(field == "markdown" ? string.Empty : GetFieldValue(searchResult, resource, field));
                    }
                }

                if (markdownQueue != null)
                {
                    markdownQueue.Add((result.Rows.Count, searchResult.Type == ResourceType.Page, searchResult.Content));
                }

                result.Rows.Add(row);
            }
            else // text or html
            {
                string headers = searchResult.Headers;
                string content = searchResult.Content;

                // Resources without stored headers produce no WARC record.
                if (!string.IsNullOrEmpty(headers))
                {
                    string? contentTypeOverride = null;

                    // Only the "text" target converts HTML content to markdown and relabels the
                    // payload type. The "html" target keeps the raw markup.
                    if (Target == "text" && content.Contains("<html"))
                    {
                        content = Markdown.FromHtml(content);
                        contentTypeOverride = "text/markdown";
                    }

                    string warcEntry = BuildWarcResource(searchResult.Id, searchResult.Url, resource.Created, searchResult.Status, headers, content, contentTypeOverride);
                    warcParts.Add(warcEntry);
                }
            }
        });

        if (markdownQueue != null && markdownQueue.Count > 0)
        {
            // Derivation runs in one batch, and its results are read back by queue position. The
            // +2 skips the ID and URL columns, so markdownColumn 1 writes to cell 3.
            string[] derived = await Markdown.DeriveMarkdown([.. markdownQueue.Select(q => (q.isPage, q.content))]);
            for (int i = 0; i < markdownQueue.Count; i++)
            {
                result.Rows[markdownQueue[i].rowIndex][2 + markdownColumn] = derived[i] ?? string.Empty;
            }
        }

        if (Target == "text" || Target == "html")
        {
            // The manifest is built only when at least one record exists. Its root URL falls back
            // to a placeholder when the project has no valid URI.
            if (warcParts.Count > 0)
            {
                var projects = new Models.Projects();
                var project = await projects.GetById(ProjectId);
                var validUris = project.GetValidUris();
                string rootUrl = validUris.Count > 0 ? validUris[0].ToString() : "https://unknown";

                string manifest = BuildWarcManifest(ProjectId, project.Created, rootUrl);
                // Records are separated by a blank line, and the text also ends with one.
                string warcContent = manifest + "\n\n" + string.Join("\n\n", warcParts) + "\n\n";

                result.Extra["warc"] = warcContent;
                result.Extra["format"] = Target;
            }
        }

        result.Total = (uint)result.Rows.Count;

        return result;
    }

    private static string GetFieldValue(SearchResult searchResult, Models.Resource resource, string field)
    {
        // Status codes below 100, such as an unfetched 0, export as empty. Origin is filled only
        // for redirects, and unknown field names give an empty cell.
        return field switch
        {
            "status" => searchResult.Status >= 100 ? "" + searchResult.Status : "",
            "time" => "" + searchResult.Time,
            "type" => resource.ResourceTypeLabel,
            "name" => searchResult.Name,
            "size" => "" + resource.Size,
            "links" => string.Join(", ", searchResult.Links),
            "assets" => string.Join(", ", searchResult.Assets),
            "norobots" => searchResult.NoRobots ? "1" : "0",
            "modified" => resource.Modified.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            "created" => resource.Created.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            "origin" => resource.Redirect ? resource.Href : "",
            "content" => searchResult.Content,
            "headers" => searchResult.Headers,
            _ => ""
        };
    }

    private static string BuildWarcManifest(uint projectId, DateTimeOffset created, string url)
    {
        // The record ID comes from the project ID and creation time, so repeated exports give the
        // same ID. WARC-Date is the export time. Content-Length counts UTF-8 bytes of the info
        // block, not characters.
        string host = new Uri(url).Host;
        string infoFields =
            "software: WelbeTor (https://crawler-tool.example)\n" +
            $"hostname: {host}\n" +
            $"description: crawl of {url}\n" +
            "format: WARC file version 1.1\n" +
            "conformsTo:\n" +
            " http://iipc.github.io/warc-specifications/specifications/warc-format/warc-1.1/";

        string recordId = GenerateUuid5($"manifest-{projectId}-{created:o}");
        return
            "WARC/1.1\n" +
            "WARC-Type: warcinfo\n" +
            $"WARC-Date: {DateTime.UtcNow:o}\n" +
            $"WARC-Record-ID: <urn:uuid:{recordId}>\n" +
            "Content-Type: application/warc-fields\n" +
            $"Content-Length: {System.Text.Encoding.UTF8.GetByteCount(infoFields)}\n" +
            $"\n{infoFields}";
    }

    private static string? SanitizeHeadersForWarc(string? headers)
    {
        // Splits on CR and LF and drops blank lines, which also turns CRLF headers into LF-only
        // lines. Lines starting with "WARC" in any case, after leading whitespace, are removed so
        // they cannot be read as WARC record headers.
        if (string.IsNullOrEmpty(headers)) return headers;

        // Remove WARC-prefixed lines that are protocol conflicts
        var lines = headers.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                          .Where(l => !l.TrimStart().StartsWith("WARC", StringComparison.OrdinalIgnoreCase));

        return string.Join("\n", lines);
    }

    private static string BuildWarcResource(uint id, string url, DateTimeOffset created, int status, string? headers, string content, string? contentTypeOverride)
    {
        // The block is an HTTP/1.0 status line, the cleaned headers, a blank line and the content.
        // An unlisted code such as 418 gives "HTTP/1.0 418 " with an empty reason phrase.
        string reason = StatusCodes.TryGetValue(status, out string? r) ? r : "";
        string statusLine = $"HTTP/1.0 {status} {reason}";
        if (!string.IsNullOrEmpty(headers))
        {
            statusLine += "\n" + SanitizeHeadersForWarc(headers);
        }

        // Always include the mandatory blank line after status and headers
        statusLine += "\n\n" + content;

        string contentType = "application/octet-stream";
        // Takes the first Content-Type header and keeps only letters, slashes, dashes and dots, so
        // "text/html; charset=utf-8" yields "text/html". Process only calls this with non-empty
        // headers, and a conversion override wins over the header value.
        var match = System.Text.RegularExpressions.Regex.Match(headers!, @"Content-Type:\s*([a-z/\-\.]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (match.Success) contentType = match.Groups[1].Value;
        if (contentTypeOverride != null) contentType = contentTypeOverride;

        string recordId = GenerateUuid5($"resource-{id}-{created:o}");

        // Empty content is marked truncated with length 0, and no block is written after the
        // header. Otherwise the length is the UTF-8 byte count of the whole HTTP block, which must
        // match exactly what is appended below.
        string lengthLine = string.IsNullOrEmpty(content)
            ? "WARC-Truncated-Payload: true\nContent-Length: 0"
            : $"Content-Length: {System.Text.Encoding.UTF8.GetByteCount(statusLine)}";

        string header =
            "WARC/1.1\n" +
            "WARC-Type: response\n" +
            $"WARC-Target-URI: {url}\n" +
            $"WARC-Date: {created:o}\n" +
            $"WARC-Record-ID: <urn:uuid:{recordId}>\n" +
            $"Content-Type: application/http;msgtype=response\n" +
            $"WARC-Identified-Payload-Type: {contentType}\n" +
            $"{lengthLine}";

        if (!string.IsNullOrEmpty(content))
        {
            header += $"\n\n{statusLine}";
        }
        else
        {
            // The header still ends with its blank line; no block follows, as its length says.
            header += "\n\n";
        }

        return header;
    }

    private static string GenerateUuid5(string key)
    {
        // Hashes the key with SHA-1 and keeps the first 16 of its 20 bytes. The version nibble is
        // set to 5 and the variant bits to binary 10, then the hex is laid out 8-4-4-4-12. The
        // same key always gives the same ID.
        byte[] hash = SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        string b = Convert.ToHexStringLower(hash[..16]);
        return $"{b.Substring(0, 8)}-{b.Substring(8, 4)}-{b.Substring(12, 4)}-{b.Substring(16, 4)}-{b.Substring(20)}";
    }

    public static string HumanizeBytes(long bytes)
    {
        // Uses 1024-based units. KB uses integer division, so 1536 gives "1 KB", while 1572864
        // gives "1.5 MB".
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024:0} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):0.0} MB";
        return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.0} GB";
    }

    public async Task<string> GetEstimate(string query, string type, bool external, bool norobots)
    {
        try
        {
            // results.Count is taken as the total number of hits, while results.Items is the
            // sample whose sizes are measured.
            var results = await QueryResources(query, type, external, norobots, ["size", "type"], 0, 500);
            uint total = results.Count;
            if (total == 0) return "0 hits";

            long contentSize = 0;
            int contentCount = 0;

            var ids = new List<uint>(results.Items.Count);
            foreach (var item in results.Items)
                ids.Add(item.Id);

            var resources = new Resources();
            var resourceMap = await resources.FilterByIds(ids);

            foreach (var item in results.Items)
            {
                if (!resourceMap.TryGetValue(item.Id, out var resource)) continue;

                // HTML and text count at full size and office or PDF files at a tenth. Any other
                // type adds nothing and is left out of contentCount.
                switch (resource.ResourceTypeLabel)
                {
                    case "html":
                    case "text":
                        contentSize += resource.Size;
                        contentCount++;
                        break;
                    case "pdf" or "doc" or "sheet" or "deck":
                        contentSize += resource.Size / 10; // assume files will have up to 90% compression
                        contentCount++;
                        break;
                }
            }

            string hitsLabel = $"{total:N0} hit{(total == 1 ? "" : "s")}";

            switch (Target)
            {
                case "html":
                case "text":
                    if (total > 0)
                    {
                        long avgContentSize = contentCount > 0
                            ? contentSize / contentCount
                            : 0;

                        // The content share of the sample is scaled to the total, priced at the
                        // average content size, and each hit gets the per-record allowance.
                        // Example: 1000 hits and 250 of 500 sampled items averaging 20000 bytes
                        // give 500 × 20000 + 1000 × 700 = 10,700,000 bytes, shown as "10.2 MB".
                        long estimatedTotalBytes = contentCount > 0 && results.Items.Count > 0
                            ? (int)Math.Round((double)contentCount / results.Items.Count * total) * avgContentSize + total * WarcBasicEntryEstimate
                            : total * WarcBasicEntryEstimate;
                        
                        if (Target == "text" && contentCount > 0 && results.Items.Count > 0)
                        {
                            // The markdown figure is a sixth of that total. In the example,
                            // 10,700,000 becomes 1,783,333 bytes, shown as "1.7 MB".
                            estimatedTotalBytes = estimatedTotalBytes / 6; // markdown compression
                        }

                        return $"{hitsLabel}, est. {HumanizeBytes(estimatedTotalBytes)}";
                    }
                    break;
            }

            // Tabular targets report only the hit count with group separators, such as "1,234
            // hits".
            return hitsLabel;
        }
        catch
        {
            // Any failure while querying or sizing yields an empty string instead of an exception.
            return "";
        }
    }
}
