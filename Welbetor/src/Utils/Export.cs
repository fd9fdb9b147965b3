/*
 * Exports crawl search results and report tables to timestamped files in the temp folder, as CSV,
 * xlsx or WARC, and returns the file's path. The main search export runs a ViewModels.Search and
 * joins each result to its stored resource and auxiliary records by id. It then builds string rows
 * and passes them, with the upper-cased field keys as headers, to GenerateFromJson, which report
 * tables also call directly. The WARC formats skip the row step and are written by BuildWarc
 * through AppendWarcRecord. The older GenerateResults overload writes a fixed seven-column sheet
 * or CSV, and both spreadsheet writers share ConstructExcelCell and GenerateStylesheet, where
 * style index 1 marks header cells and 2 marks body cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Welbetor.Models;
using Welbetor.ViewModels;
using Column = DocumentFormat.OpenXml.Spreadsheet.Column;
using HorizontalAlignmentValues = DocumentFormat.OpenXml.Spreadsheet.HorizontalAlignmentValues;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;

namespace Welbetor.Utils;

public class Export
{
    /// <summary>
    /// Row cap for the older GenerateResults overload; the newer overload takes its cap from
    /// GetMaxResults instead.
    /// </summary>
    private readonly uint maxResults = 100000;

    /// <summary>
    /// The resource columns a search export offers, key and what it holds, in the order they are
    /// written; the linked services' fields follow for the families the project has data of.
    /// </summary>
    private static readonly List<KeyValuePair<string, string>> resourceFields =
    [
        new("name", "page/file name"),
        new("type", "resource type, html, pdf, image, etc."),
        new("status", "HTTP status code"),
        new("time", "response time, in milliseconds"),
        new("size", "body size, in bytes"),
        new("transferred", "bytes over the wire, 0 when unknown"),
        new("created", "ISO 8601 date/time, resource created"),
        new("modified", "ISO 8601 date/time, resource modified"),
        new("origin", "the URL as linked, when the request redirected"),
        new("norobots", "excluded by robots rules"),
        new("links", "outbound links (HTML only)"),
        new("assets", "assets the page loads (HTML only)"),
        new("headers", "HTTP headers"),
        new("content", "page/file contents"),
        new("markdown", "page contents as markdown (HTML only)"),
    ];

    public static List<KeyValuePair<string, string>> GetResourceFields(bool auxiliarySearch, bool auxiliaryAnalytics)
    {
        // Built-in fields come first, then the auxiliary fields that Auxiliary.Fields offers for
        // the two flags, each mapped to its key and synopsis.
        return [.. resourceFields, .. Auxiliary.Fields.Available(auxiliarySearch, auxiliaryAnalytics).Select(field => KeyValuePair.Create(field.Key, field.Synopsis))];
    }

    /// <summary>
    /// What the columns of the report tables hold, by heading, for the export dialog's field list.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TableFieldDescriptions = new Dictionary<string, string>
    {
        ["ID"] = "resource id",
        ["URL"] = "resource URL",
        ["STATUS"] = "HTTP status code",
        ["TIME"] = "response time, in milliseconds",
        ["SIZE"] = "body size, in bytes",
        ["TYPE"] = "resource or selector type",
        ["TERM"] = "word not in the dictionary",
        ["CNT"] = "times on this page",
        ["TOT"] = "times across the site",
        ["CONTEXT"] = "text around the word",
        ["TF"] = "term frequency",
        ["TF-IDF"] = "term frequency, inverse document frequency",
        ["RANK"] = "normalized score, 0-1",
        ["KEYWORDS"] = "keywords matched",
        ["SELECTOR"] = "selector that matched",
        ["VALUE"] = "value the selector found",
        ["CAPTURE"] = "text or html",
        ["LEVEL"] = "issue severity",
        ["ISSUE"] = "issue found",
        ["URLS"] = "pages with the issue",
        ["DESCRIPTION"] = "what the issue is",
        ["FIX"] = "how to fix it",
        ["KEY"] = "issue key",
        ["CATEGORY"] = "issue category",
    };

    /// <summary>
    /// The most rows an export of the given format takes; the search export has always stopped at
    /// 100000 rows.
    /// </summary>
    public static uint GetMaxResults(ExportFileType fileType)
    {
        // The file type is not consulted, so every format gets the same cap.
        return 100000;
    }

    /// <summary>
    /// Runs the search as the search page does, in its order, and writes it to a timestamped file
    /// in the temp folder, returning the file's path. CSV and xlsx get an id and a url column then
    /// the selected fields; the web-archive formats get one record a resource with stored headers:
    /// the HTTP response as crawled (WarcHtml), or its text, a page as Markdown (WarcText).
    /// </summary>
    public async Task<string> GenerateResults(Project project, string query, ResourceCollection collection, bool external,
        bool noRobots, ResourceSortField sortField, ResourceSortDirection sortDirection, ExportFileType fileType,
        IReadOnlyCollection<string> selectedFields)
    {
        bool warc = fileType is ExportFileType.WarcHtml or ExportFileType.WarcText;
        // Fields keep the order of GetResourceFields, not the order of the selection, so the
        // columns are stable. For example, selecting markdown then status gives columns status,
        // markdown. WARC exports use no columns.
        List<string> fields = warc ? [] : GetResourceFields(true, true).Select(field => field.Key).Where(selectedFields.Contains).ToList();
        // Lists the heavy item members the search must fill: headers, content, links and assets
        // when they are selected, plus content when markdown is selected, since Markdown is
        // derived from it. Selecting status and markdown gives ["content"].
        List<string> included = warc
            ? ["headers", "content"]
            : [.. fields.Where(field => field is "headers" or "content" or "links" or "assets"), .. fields.Contains("markdown") ? ["content"] : Array.Empty<string>()];

        // The search view model is disposed when this method returns.
        using var search = new ViewModels.Search();
        search.SetSearchLimits(GetMaxResults(fileType), 0);
        search.SetProject(project);
        var results = await search.GetResults(query, collection, external, noRobots, sortField, sortDirection, included);

        // Sizes, transfer counts, dates and redirect targets are not on the search item, so they
        // come from the stored resource records, looked up by the result ids.
        var ids = results.Items.Select(item => item.Id).ToList();
        var resourcesById = await new Resources().FilterByIds(ids);

        // WARC exports return here, before any auxiliary or Markdown lookups.
        if (warc)
        {
            // The name has one-second resolution, so two exports started in the same second get
            // the same path.
            var warcPath = Path.Combine(Path.GetTempPath(), $"welbetor.{DateTime.Now:yyyyMMddHHmmss}.warc");
            // UTF-8 without a byte order mark keeps each record's Content-Length, counted in UTF-8
            // bytes, equal to the bytes on disk.
            await File.WriteAllTextAsync(warcPath, BuildWarc(project, results.Items, resourcesById, fileType == ExportFileType.WarcText), new UTF8Encoding(false));
            return warcPath;
        }

        // Auxiliary records are fetched only when some selected field is auxiliary. Otherwise an
        // empty map makes every lookup yield null.
        var auxiliaryById = fields.Any(Auxiliary.Fields.IsAuxiliary)
            ? await new ResourcesAuxiliary().FilterByResources(ids)
            : new Dictionary<uint, ResourceAuxiliary>();
        // Markdown is derived in one batch for all results. Each entry is read by the result's
        // position i, so the array is built only when the markdown column will index it.
        string[] markdowns = fields.Contains("markdown")
            ? await Markdown.DeriveMarkdown([.. results.Items.Select(item => (item.Type == ResourceType.Page, item.Content))])
            : [];

        var rows = new List<List<string>>();
        for (int i = 0; i < results.Items.Count; i++)
        {
            var item = results.Items[i];
            // A missing resource or auxiliary record leaves the variable null, and the size,
            // transferred, created, modified and origin cells become empty.
            resourcesById.TryGetValue(item.Id, out var resource);
            auxiliaryById.TryGetValue(item.Id, out var auxiliary);
            // Every row starts with the id and URL, matching the ID and URL headers added below.
            List<string> row = [item.Id.ToString(), item.Url];
            foreach (var field in fields)
            {
                row.Add(field switch
                {
                    "name" => item.Name,
                    "type" => item.ResourceType,
                    "status" => item.Status >= 100 ? item.Status.ToString() : string.Empty,
                    "time" => item.Time.ToString(),
                    "size" => resource?.Size.ToString() ?? string.Empty,
                    "transferred" => resource?.Transferred.ToString() ?? string.Empty,
                    "created" => resource?.Created.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") ?? string.Empty,
                    "modified" => resource?.Modified.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") ?? string.Empty,
                    "origin" => resource is { Redirect: true } ? resource.Href : string.Empty,
                    "norobots" => item.NoRobots ? "1" : "0",
                    "links" => string.Join(", ", item.Links),
                    "assets" => string.Join(", ", item.Assets),
                    "headers" => item.Headers,
                    "content" => item.Content,
                    "markdown" => markdowns[i],
                    _ => Auxiliary.Fields.GetValue(auxiliary, field)
                });
            }
            rows.Add(row);
        }

        var headers = new List<string> { "ID", "URL" };
        // Headers are the field keys upper-cased, so "transferred" becomes "TRANSFERRED".
        headers.AddRange(fields.Select(field => field.ToUpperInvariant()));
        // Any type other than Excel goes out as CSV through the shared writer.
        return GenerateFromJson(new ExportedReport(fileType == ExportFileType.Excel ? "xlsx" : "csv", headers, rows));
    }

    /// <summary>
    /// A WARC 1.1 file: a warcinfo record naming the crawl, then a record a resource that has
    /// stored headers, each block followed by a blank line as the format asks.
    /// </summary>
    private static string BuildWarc(Project project, List<SearchResult> items, Dictionary<uint, Models.Resource> resourcesById, bool text)
    {
        // Records are built in memory and written as one string by the caller.
        var warc = new StringBuilder();
        string info = "software: WelbeTor\r\n"
            + $"hostname: {project.Url.Host}\r\n"
            + $"description: crawl of {project.GetDisplayUrl()}\r\n"
            + "format: WARC File Format 1.1\r\n";
        // The warcinfo record describes the whole file and has no target URI.
        AppendWarcRecord(warc, "warcinfo", null, DateTimeOffset.UtcNow, "application/warc-fields", info);

        foreach (var item in items)
        {
            // Resources with no stored headers get no record, so the WARC can hold fewer resources
            // than the search returned.
            if (string.IsNullOrEmpty(item.Headers))
                continue;

            resourcesById.TryGetValue(item.Id, out var resource);
            // The record date is the resource's creation time, or the current time when no
            // resource record exists.
            DateTimeOffset date = resource?.Created ?? DateTimeOffset.UtcNow;
            // Lines a server sent that look like WARC fields are left out, so they can't be read
            // as the record's own.
            var headerLines = item.Headers.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Where(line => !line.TrimStart().StartsWith("WARC", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (text)
            {
                bool page = item.Type == ResourceType.Page;
                // Pages become Markdown; other resources keep their stored content as is.
                string body = page ? Markdown.FromHtml(item.Content) : item.Content;
                // A non-page uses the value of its first stored Content-Type header, e.g.
                // "Content-Type: text/css; charset=utf-8" gives "text/css; charset=utf-8", and
                // text/plain when it has none.
                string contentType = page ? "text/markdown" : headerLines
                    .Where(line => line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    .Select(line => line["Content-Type:".Length..].Trim())
                    .FirstOrDefault() ?? "text/plain";
                // A conversion record carries a transformed body, not the HTTP exchange.
                AppendWarcRecord(warc, "conversion", item.Url, date, contentType, body);
            }
            else
            {
                // The reason phrase comes from the framework's table for the status code, e.g. 404
                // gives "Not Found". A code it doesn't know gives a null phrase, which becomes
                // empty.
                string reason = new System.Net.Http.HttpResponseMessage((System.Net.HttpStatusCode)item.Status).ReasonPhrase ?? string.Empty;
                // Rebuilds the response as a status line, the filtered header lines each ended
                // with CRLF, a blank line, then the body.
                string http = $"HTTP/1.1 {item.Status} {reason}\r\n" + string.Join(string.Empty, headerLines.Select(line => line + "\r\n")) + "\r\n" + item.Content;
                AppendWarcRecord(warc, "response", item.Url, date, "application/http;msgtype=response", http);
            }
        }

        return warc.ToString();
    }

    private static void AppendWarcRecord(StringBuilder warc, string type, string? targetUri, DateTimeOffset date, string contentType, string block)
    {
        // Each record is the version line, named fields, a blank line, the block, then two CRLFs.
        warc.Append("WARC/1.1\r\n");
        warc.Append($"WARC-Type: {type}\r\n");
        if (targetUri != null)
            warc.Append($"WARC-Target-URI: {targetUri}\r\n");
        // The date goes out in UTC to whole seconds, e.g. 2024-05-01T09:30:00Z.
        warc.Append($"WARC-Date: {date.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}\r\n");
        // Every call makes a new random record id, so no two records share one.
        warc.Append($"WARC-Record-ID: <urn:uuid:{Guid.NewGuid()}>\r\n");
        warc.Append($"Content-Type: {contentType}\r\n");
        // The length counts the block's UTF-8 bytes, not its characters, so a block holding "é"
        // counts 2 for it.
        warc.Append($"Content-Length: {Encoding.UTF8.GetByteCount(block)}\r\n");
        warc.Append("\r\n").Append(block).Append("\r\n\r\n");
    }

    public async Task<string> GenerateResults(Project project, string query, ResourceCollection collection,
        bool external, ExportFileType fileType)
    {
        // Any type other than Csv gets the xlsx extension.
        var ext = fileType == ExportFileType.Csv ? "csv" : "xlsx";
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        var filename = $"welbetor.{timestamp}.{ext}";
        var tempFilePath = Path.Combine(Path.GetTempPath(), filename);


        using (var search = new ViewModels.Search())
        {
            search.SetSearchLimits(maxResults, 0);
            search.SetProject(project);
            // This overload doesn't pass robots, sort or field options, so it uses the search's
            // own defaults for them.
            var results = await search.GetResults(query, collection, external);

            // Only Csv and Excel write a file. For any other type the path is still returned, but
            // nothing is written to it.
            switch (fileType)
            {
                case ExportFileType.Csv:
                    await GenerateCsvResults(results, tempFilePath);
                    break;
                case ExportFileType.Excel:
                    await GenerateExcelResults(results, tempFilePath);
                    break;
            }
        }

        return tempFilePath;
    }

    public string GenerateFromJson(ExportedReport exportedReport)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        // Any format other than "csv" is written as xlsx.
        var ext = exportedReport.format == "csv" ? "csv" : "xlsx";
        var filename = $"welbetor.{timestamp}.{ext}";
        var tempFilePath = Path.Combine(Path.GetTempPath(), filename);

        if (ext == "xlsx")
        {
            using var spreadsheetDocument = SpreadsheetDocument.Create(tempFilePath, SpreadsheetDocumentType.Workbook);

            if (spreadsheetDocument is null)
                throw new Exception("error creating spreadsheet");

            // The workbook part needs its Workbook, and styles need to exist, before sheets refer
            // to style indexes 1 and 2.
            var wbp = spreadsheetDocument.AddWorkbookPart();
            wbp.Workbook = new Workbook();
            var workbookStylesPart = wbp.AddNewPart<WorkbookStylesPart>();
            workbookStylesPart.Stylesheet = GenerateStylesheet();
            workbookStylesPart.Stylesheet.Save();

            var sheets = spreadsheetDocument.WorkbookPart.Workbook.AppendChild(new Sheets());
            var part = wbp.AddNewPart<WorksheetPart>();
            part.Worksheet = new Worksheet();

            // Widths are set only for URL (60) and TERMS (30) columns, placed by their 1-based
            // position among the headers.
            var columns = new Columns();

            // Table header
            uint colNum = 1;
            foreach (var header in exportedReport.headers)
            {
                if (header is "URL" or "TERMS")
                {
                    var width = header == "URL" ? 60 : 30;
                    columns.Append(new OpenXmlElement[]
                    {
                        new Column
                        {
                            BestFit = true,
                            Min = colNum,
                            Max = colNum,
                            CustomWidth = true,
                            Width = width
                        }
                    });
                }

                colNum += 1;
            }

            // The Columns element is added only when some header got a width. For example, headers
            // ID, URL, STATUS give one Column, for column 2. It goes in before SheetData, the
            // order the worksheet schema requires.
            if (columns.HasChildren)
                part.Worksheet.Append(new OpenXmlElement[] { columns });

            // Table sheet
            var sheet = new Sheet
            {
                Id = spreadsheetDocument.WorkbookPart.GetIdOfPart(part),
                SheetId = 1,
                Name = "Report Results"
            };

            sheets.Append(new OpenXmlElement[] { sheet });

            var sheetData = part.Worksheet.AppendChild(new SheetData());
            var cumulatedWidths = new SortedDictionary<uint, uint>();

            var allRows = exportedReport.rows;
            // The headers are inserted at index 0 of the report's own rows list, so after this
            // call exportedReport.rows starts with the header row.
            allRows.Insert(0, exportedReport.headers);

            uint rowNum = 0;
            foreach (var inRow in allRows)
            {
                var row = new Row();
                uint valNum = 0;
                foreach (var val in inRow)
                {
                    // A finite plain number in invariant form, such as "200" or "0.35", becomes a
                    // Number cell; all other text becomes a String cell.
                    var dataType = double.TryParse(val,
                        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                        CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed)
                        ? CellValues.Number
                        : CellValues.String;

                    // Row 0 is the header row and gets style 1 (bold on the solid fill); all later
                    // rows get style 2.
                    var styleIndex = rowNum == 0 ? (uint)1 : (uint)2;
                    row.Append(ConstructExcelCell(
                        val,
                        dataType,
                        styleIndex
                    ));

                    // Cumulate widths
                    var width = (uint)val.ToString().Length;
                    if (!cumulatedWidths.ContainsKey(valNum))
                        cumulatedWidths.Add(valNum, width);
                    else
                    {
                        var existingWidth = cumulatedWidths[valNum];
                        var newWidth = uint.Max(existingWidth, width);

                        cumulatedWidths[valNum] = newWidth;
                    }

                    valNum += 1;
                }

                sheetData.AppendChild(row);
                rowNum += 1;
            }

            spreadsheetDocument.Save();
        }
        else
        {
            // The CSV header line is joined without quoting, so header text is written as it is.
            var data = new List<string>
            {
                string.Join(",", exportedReport.headers)
            };

            foreach (var resultRow in exportedReport.rows)
            {
                var exportedRow = new List<string>();
                foreach (var resultField in resultRow)
                {
                    // A field holding a quote, a comma or a line break is wrapped in quotes, and
                    // its own quotes are doubled. For example, a"b,c becomes "a""b,c".
                    var safeField = resultField.IndexOfAny("\",\r\n".ToCharArray()) != -1
                        ? $"\"{resultField.Replace("\"", "\"\"")}\""
                        : resultField;

                    exportedRow.Add(safeField);
                }

                data.Add(string.Join(",", exportedRow));
            }

            // Opened with append off, so an existing file at the path is replaced. Encoding.UTF8
            // makes the writer put a byte order mark first.
            using var streamWriter = new StreamWriter(tempFilePath, false, Encoding.UTF8);
            // Rows are separated by "\n", with none after the last row.
            var dataContent = string.Join("\n", data);

            streamWriter.Write(dataContent);
        }

        return tempFilePath;
    }

    private async Task GenerateCsvResults(SearchResults results, string filePath)
    {
        var data = new List<string>
        {
            "Url,Title,Status,Type,Time,Links,Assets"
        };

        // Href and Name are always quoted with their quotes doubled. Status, type, time and health
        // values go out unquoted.
        foreach (var result in results.Items)
            data.Add(string.Format("\"{0}\",\"{1}\",{2},{3},{4},{5},{6}",
                result.Href.Replace("\"", "\"\""),
                result.Name.Replace("\"", "\"\""),
                result.Status > 0 ? result.Status.ToString() : string.Empty,
                result.ResourceType,
                result.TimeInSeconds,
                GetHealthCsvString(result.LinksHealth),
                GetHealthCsvString(result.AssetsHealth)));


        // UnicodeEncoding produces UTF-16 little-endian bytes; WriteAllTextAsync writes its byte
        // order mark ahead of them.
        var encoding = new UnicodeEncoding();
        var dataContent = string.Join("\n", data);

        // When a file already exists at the path, nothing is written and the existing file stays.
        if (!File.Exists(filePath))
            await File.WriteAllTextAsync(filePath, dataContent, encoding);
    }

    private async Task GenerateExcelResults(SearchResults results, string filePath)
    {
        using (var sd = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook))
        {
            if (sd is null)
                throw new Exception("error creating spreadsheet");

            sd.AddWorkbookPart();
            sd.WorkbookPart.Workbook = new Workbook();

            var workbookStylesPart = sd.WorkbookPart.AddNewPart<WorkbookStylesPart>();
            workbookStylesPart.Stylesheet = GenerateStylesheet();
            workbookStylesPart.Stylesheet.Save();

            // Checked after use, so a missing workbook part would already have failed on the lines
            // above.
            if (sd.WorkbookPart is null) throw new Exception("error creating spreadsheet");

            var sheets = sd.WorkbookPart.Workbook.AppendChild(new Sheets()) ?? new Sheets();
            var part = sd.WorkbookPart.AddNewPart<WorksheetPart>();
            part.Worksheet = new Worksheet();

            // The fixed column widths go in before SheetData, as the worksheet schema orders them.
            part.Worksheet.Append(new OpenXmlElement[]
            {
                GetExcelResultColumns()
            });

            var sheet = new Sheet
            {
                Id = sd.WorkbookPart.GetIdOfPart(part),
                SheetId = 1,
                Name = "Query Results"
            };

            sheets.Append(new OpenXmlElement[] { sheet });

            var sheetData = part.Worksheet.AppendChild(new SheetData());
            // The header row goes first, so each result row lines up under the seven headings.
            sheetData.AppendChild(GetExcelResultsHeader());

            foreach (var result in results.Items)
            {
                var row = new Row();
                row.Append(
                    ConstructExcelCell(result.Href, CellValues.String, 2),
                    ConstructExcelCell(result.Name, CellValues.String, 2),
                    ConstructExcelCell(result.Status > 0 ? result.Status.ToString() : string.Empty, CellValues.Number, 2),
                    ConstructExcelCell(result.ResourceType.ToString(), CellValues.String, 2),
                    ConstructExcelCell(result.TimeInSeconds.ToString(), CellValues.String, 2),
                    ConstructExcelCell(GetHealthCsvString(result.LinksHealth), CellValues.String, 2),
                    ConstructExcelCell(GetHealthCsvString(result.AssetsHealth), CellValues.String, 2)
                );
                sheetData.AppendChild(row);
            }

            sd.Save();
        }
        
        // All the writing above is synchronous; the yield only gives the method an await.
        await Task.Yield();
    }

    /// <summary>
    /// The text goes straight into the cell with no shared string table. The style index picks a
    /// CellFormats entry of GenerateStylesheet, where 0 is the default.
    /// </summary>
    private Cell ConstructExcelCell(string value, CellValues dataType, uint styleIndex = 0)
    {
        return new Cell
        {
            CellValue = new CellValue(value),
            DataType = new EnumValue<CellValues>(dataType),
            StyleIndex = styleIndex
        };
    }

    /// <summary>
    /// Widths match the header order: 80 for Url in column 1 and 50 for Title in column 2; the rest
    /// keep the default width.
    /// </summary>
    private Columns GetExcelResultColumns()
    {
        var columns = new Columns();

        columns.Append(new OpenXmlElement[]
        {
            new Column
            {
                Min = 1,
                Max = 1,
                Width = 80,
                CustomWidth = true
            }
        });

        columns.Append(new OpenXmlElement[]
        {
            new Column
            {
                Min = 2,
                Max = 2,
                Width = 50,
                CustomWidth = true
            }
        });

        return columns;
    }

    /// <summary>
    /// Style 1 makes each heading bold and white on the solid fill. "Code" heads the status column
    /// that the CSV calls Status.
    /// </summary>
    private Row GetExcelResultsHeader()
    {
        var cells = new Row();
        cells.Append(
            ConstructExcelCell("Url", CellValues.String, 1),
            ConstructExcelCell("Title", CellValues.String, 1),
            ConstructExcelCell("Code", CellValues.String, 1),
            ConstructExcelCell("Type", CellValues.String, 1),
            ConstructExcelCell("Time", CellValues.String, 1),
            ConstructExcelCell("Links", CellValues.String, 1),
            ConstructExcelCell("Assets", CellValues.String, 1)
        );

        return cells;
    }

    /// <summary>
    /// Ok maps to "1" and Error to "0"; any other health gives an empty field, so it can't be read
    /// as either.
    /// </summary>
    private string GetHealthCsvString(ResourceHealth health)
    {
        switch (health)
        {
            case ResourceHealth.Ok:
                return "1";
            case ResourceHealth.Error:
                return "0";
            default:
                return string.Empty;
        }
    }
    
    private Stylesheet GenerateStylesheet()
    {
        // Cell format 1 uses font 1, fill 2 and border 1 for headers. Format 2 uses font 0, fill 0
        // and border 1 for body cells. Fills 0 and 1 are the None and Gray125 pair that
        // spreadsheets expect in front of custom fills.
        var stylesheet = new Stylesheet(
            new Fonts(
                new Font(
                    new FontSize { Val = 10 }
                ),
                new Font(
                    new FontSize {Val = 10},
                    new Bold(),
                    new Color { Rgb = "FFFFFF" }
                )
            ),
            new Fills(
                new Fill(
                    new PatternFill { PatternType = PatternValues.None }), // Default/empty
                new Fill(
                    new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(
                    new PatternFill(
                            new ForegroundColor { Rgb = new HexBinaryValue { Value = "44444444" } }
                        )
                    { PatternType = PatternValues.Solid }
                )
            ),
            new Borders(
                new Border(), // Default/empty
                new Border
                {
                    LeftBorder = new LeftBorder(new Color { Auto = true }) { Style = BorderStyleValues.None },
                    RightBorder = new RightBorder(new Color { Auto = true }) { Style = BorderStyleValues.None },
                    TopBorder = new TopBorder(new Color { Auto = true }) { Style = BorderStyleValues.None },
                    BottomBorder = new BottomBorder(new Color { Auto = true }) { Style = BorderStyleValues.None },
                    DiagonalBorder = new DiagonalBorder()
                }
            ),
            new CellFormats(
                new CellFormat(), // Default/empty
                new CellFormat
                {
                    FontId = 1,
                    FillId = 2,
                    BorderId = 1,
                    ApplyFill = true,
                },
                new CellFormat
                {
                    FontId = 0,
                    FillId = 0,
                    BorderId = 1,
                    ApplyBorder = true
                }
            )
        );
        
        return stylesheet;
    }
}
