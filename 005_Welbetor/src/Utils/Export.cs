using System;
using System.Collections.Generic;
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
    private readonly uint maxResults = 100000;

    /// <summary>
    /// Runs the query against the project and writes the results to a timestamped CSV or xlsx file
    /// in the temp folder. Returns that file's path.
    /// </summary>
    public async Task<string> GenerateResults(Project project, string query, ResourceCollection collection,
        bool external, ExportFileType fileType)
    {
        var ext = fileType == ExportFileType.Csv ? "csv" : "xlsx";
        // The timestamp has one-second resolution, so two exports in the same second get the same
        // file name.
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        var filename = $"welbetor.{timestamp}.{ext}";
        var tempFilePath = Path.Combine(Path.GetTempPath(), filename);


        using (var search = new Search())
        {
            // Search results are capped at maxResults, which is 100000 rows.
            search.SetSearchLimits(maxResults, 0);
            search.SetProject(project);
            var results = await search.GetResults(query, collection, external);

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

    /// <summary>
    /// Writes a report that already has its headers and rows, as CSV when the format is "csv" and
    /// as xlsx otherwise. Returns the path in the temp folder.
    /// </summary>
    public string GenerateFromJson(ExportedReport exportedReport)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        var ext = exportedReport.format == "csv" ? "csv" : "xlsx";
        var filename = $"welbetor.{timestamp}.{ext}";
        var tempFilePath = Path.Combine(Path.GetTempPath(), filename);

        if (ext == "xlsx")
        {
            using var spreadsheetDocument = SpreadsheetDocument.Create(tempFilePath, SpreadsheetDocumentType.Workbook);

            if (spreadsheetDocument is null)
                throw new Exception("error creating spreadsheet");

            var wbp = spreadsheetDocument.AddWorkbookPart();
            wbp.Workbook = new Workbook();
            var workbookStylesPart = wbp.AddNewPart<WorkbookStylesPart>();
            workbookStylesPart.Stylesheet = GenerateStylesheet();
            workbookStylesPart.Stylesheet.Save();

            var sheets = spreadsheetDocument.WorkbookPart.Workbook.AppendChild(new Sheets());
            var part = wbp.AddNewPart<WorksheetPart>();
            part.Worksheet = new Worksheet();

            var columns = new Columns();

            // Table header
            uint colNum = 1;
            foreach (var header in exportedReport.headers)
            {
                // Only URL and TERMS get a fixed width. colNum still advances for every header so
                // Min and Max match the column's position. For example, headers URL, Status, TERMS
                // give widths on columns 1 and 3.
                if (header is "URL" or "TERMS")
                {
                    // Column widths are in character units.
                    var width = header == "URL" ? 60 : 30;
                    columns.Append(new OpenXmlElement[]
                    {
                        new Column
                        {
                            // With CustomWidth set, the given Width is the column's width.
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

            // Columns must come before SheetData in a worksheet, so they are appended first.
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
            // Records the longest text length seen per zero-based column index, keeping the larger
            // value each time.
            var cumulatedWidths = new SortedDictionary<uint, uint>();

            var allRows = exportedReport.rows;
            // The header list goes in as row 0, so the loop below gives it header style 1 and
            // every later row body style 2.
            allRows.Insert(0, exportedReport.headers);

            uint rowNum = 0;
            foreach (var inRow in allRows)
            {
                var row = new Row();
                uint valNum = 0;
                foreach (var val in inRow)
                {
                    // Anything float.TryParse accepts, such as "200" or "0.35", becomes a Number
                    // cell; all other text becomes a String cell.
                    var dataType = float.TryParse(val, out _)
                        ? CellValues.Number
                        : CellValues.String;

                    // Style indexes point into the CellFormats built by GenerateStylesheet: 1 is
                    // the bold white font on the solid fill, 2 is the plain font with border 1.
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
            // Header names are joined as they are, without the quoting applied to the data fields.
            var data = new List<string>
            {
                string.Join(",", exportedReport.headers)
            };

            foreach (var resultRow in exportedReport.rows)
            {
                var exportedRow = new List<string>();
                foreach (var resultField in resultRow)
                {
                    // A field holding a quote or a comma is wrapped in quotes, and its own quotes
                    // are doubled. For example, a"b,c becomes "a""b,c".
                    var safeField = resultField.IndexOfAny("\",".ToCharArray()) != -1
                        ? $"\"{resultField.Replace("\"", "\"\"")}\""
                        : resultField;

                    exportedRow.Add(safeField);
                }

                data.Add(string.Join(",", exportedRow));
            }

            using var streamWriter = new StreamWriter(tempFilePath, false, Encoding.UTF8);
            // Rows are joined with "\n", with no trailing newline after the last row.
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

        // Href and Name are always quoted with their quotes doubled. A status of 0 or less is
        // written as an empty field.
        foreach (var result in results.Items)
            data.Add(string.Format("\"{0}\",\"{1}\",{2},{3},{4},{5},{6}",
                result.Href.Replace("\"", "\"\""),
                result.Name.Replace("\"", "\"\""),
                result.Status > 0 ? result.Status.ToString() : string.Empty,
                result.ResourceType,
                result.TimeInSeconds,
                GetHealthCsvString(result.LinksHealth),
                GetHealthCsvString(result.AssetsHealth)));


        // UnicodeEncoding produces UTF-16 little-endian bytes, and GetBytes adds no byte order
        // mark.
        var encoding = new UnicodeEncoding();
        var dataContent = string.Join("\n", data);

        // A file already at this path is left as it is and nothing is written.
        if (!File.Exists(filePath))
            await File.WriteAllBytesAsync(filePath, encoding.GetBytes(dataContent));
    }

    private async Task GenerateExcelResults(SearchResults results, string filePath)
    {
        using (var sd = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook))
        {
            if (sd is null)
                throw new Exception("error creating spreadsheet");

            sd.AddWorkbookPart();
            // The workbook must exist before the styles part and sheets are attached to it.
            sd.WorkbookPart.Workbook = new Workbook();

            var workbookStylesPart = sd.WorkbookPart.AddNewPart<WorkbookStylesPart>();
            workbookStylesPart.Stylesheet = GenerateStylesheet();
            workbookStylesPart.Stylesheet.Save();

            if (sd.WorkbookPart is null) throw new Exception("error creating spreadsheet");

            var sheets = sd.WorkbookPart.Workbook.AppendChild(new Sheets()) ?? new Sheets();
            var part = sd.WorkbookPart.AddNewPart<WorksheetPart>();
            part.Worksheet = new Worksheet();

            // The column widths go in ahead of SheetData, which is appended below, to keep the
            // worksheet's required element order.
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
            // The header row is appended first so it lands as row 1, above the data rows.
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
        
        // All the OpenXml work above is synchronous. The yield keeps the method an awaitable async
        // step.
        await Task.Yield();
    }

    /// <summary>
    /// Cells carry no cell reference, so they take their column from their order within the row.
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
    /// Ok maps to "1", Error to "0", and any other health to an empty field.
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
    
    /// <summary>
    /// The order within each list defines the ids used by CellFormats. Fill 0 is None and fill 1 is
    /// Gray125, as spreadsheet readers expect. Font 1 is the bold white header font and fill 2 is
    /// the solid header fill.
    /// </summary>
    private Stylesheet GenerateStylesheet()
    {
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
