/*
 * Turns the bytes of a binary resource into plain text, picking an extractor by ResourceType for
 * PDFs, Word files, spreadsheets and slide decks. ToText dispatches to one extractor per type, and
 * each extractor catches parse failures and returns the text it has, so callers get partial or
 * empty text instead of an exception. Word input goes through the OpenXML reader first and falls
 * back to a raw byte scan only when that gives an empty string. Spreadsheets fall back from Excel
 * formats to CSV.
 */
using DocumentFormat.OpenXml.Packaging;
using ExcelDataReader;
using Welbetor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;

namespace Welbetor.Utils
{
    public class Extractors
    {
        /// <summary>
        /// Runs once before any static member is used, so extra code-page encodings are registered
        /// before any spreadsheet or CSV decoding starts.
        /// </summary>
        static Extractors()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
		}
        /// <summary>
        /// True exactly for the four types ToText has an extractor for; every other type gets an
        /// empty string from ToText.
        /// </summary>
        public static bool IsBinaryDocument(ResourceType type)
        {
			return type == ResourceType.Doc || type == ResourceType.Sheet || type == ResourceType.Pdf || type == ResourceType.Deck;
		}

        public static string ToText(ResourceType type, byte[] bytes)
        {
            string text;
            switch (type)
            {
                case ResourceType.Pdf:
                    text = PdfToText(bytes);
                    break;
                case ResourceType.Doc:
                    text = DocToText(bytes);
                    break;
                case ResourceType.Sheet:
                    text = ExcelToText(bytes);
					break;
                case ResourceType.Deck:
                    text = PowerPointToText(bytes);
                    break;
				default:
                    text = String.Empty;
                    break;
            }
			return text;
		}

        /// <summary>
        /// Letters on a page are joined with nothing between them, so spacing in the result depends
        /// on which glyphs the page's letter list holds. Each page ends with a blank line.
        /// </summary>
        public static string PdfToText(byte[] bytes)
        {
            var text = String.Empty;
            try
            {
                using (var document = PdfDocument.Open(bytes))
                {
                    var sb = new StringBuilder();
                    // An InvalidOperationException while walking pages stops the loop but keeps
                    // the pages already appended.
                    try
                    {
                        foreach (var page in document.GetPages())
                        {
                            var letters = page.Letters;
                            sb.Append(String.Join(string.Empty, letters.Select(x => x.Value)));
                            sb.Append("\n\n");
                        }
                    }
                    catch (InvalidOperationException) { } // there is handling failure, but still saves something
                    text = sb.ToString();
                }
            }
            catch { }
            return text;
        }

        /// <summary>
        /// A docx with no w:p elements also comes back empty from the OpenXML reader, so it gets
        /// the byte scan as well.
        /// </summary>
        public static string DocToText(byte[] bytes)
        {
            
                var text = WordDocxToText(bytes);
                if (text == String.Empty) // no text was retrieved from the OpenXML extraction
                    text = WordDocToText(bytes);
                return text;
        }
            
        /// <summary>
        /// Each w:p paragraph ends with a newline, so a document with only empty paragraphs still
        /// returns non-empty text and skips the fallback. Only a package OpenXML rejects or cannot
        /// read as a Word document leaves the result empty.
        /// </summary>
        private static string WordDocxToText(byte[] bytes)
        {
            var sb = new StringBuilder();
            try
            {

                using (var stream = new MemoryStream(bytes))
                {
                    using (var doc = WordprocessingDocument.Open(stream, false))
                    {
                        // A zip of another kind opens with no main document part and is left to
                        // the fallback scan.
                        if (doc.MainDocumentPart == null)
                            return sb.ToString();

                        // XPath needs the w prefix bound to the WordprocessingML namespace;
                        // without this binding the queries below would fail on an undefined
                        // prefix.
                        var nameTable = new System.Xml.NameTable();
                        var mgr = new System.Xml.XmlNamespaceManager(nameTable);
                        mgr.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                        var xdoc = new System.Xml.XmlDocument(nameTable);

                        using (var docStream = doc.MainDocumentPart.GetStream())
                        {
                            xdoc.Load(docStream);
                            // //w:p matches paragraphs at any depth, so text inside tables is
                            // picked up too.
                            var paragraphNodes = xdoc.SelectNodes("//w:p", mgr);
                            if (paragraphNodes != null && paragraphNodes.Count > 0)
                            {
                                foreach (var ptag in paragraphNodes)
                                {
                                    var textNodes = ((System.Xml.XmlNode)ptag).SelectNodes(".//w:t", mgr);
                                    if (textNodes != null && textNodes.Count > 0)
                                    {
                                        foreach (System.Xml.XmlNode ttag in textNodes)
                                        {
                                            // The w:t pieces of a paragraph are joined with no
                                            // separator because Word may split one word across
                                            // several runs. Tabs and breaks are not w:t, so they
                                            // add nothing.
                                            sb.Append(ttag.InnerText);
                                        }
                                    }
                                    sb.Append(Environment.NewLine);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.IO.InvalidDataException) { } // not a valid OpenXML format
            catch (System.IO.FileFormatException) { } 
            catch (OpenXmlPackageException) { }
            catch (System.Xml.XmlException) { }
            return sb.ToString();
        }

        /// <summary>
        /// Encoding.ASCII decodes every byte above 0x7F as '?', so the count of '?' below measures
        /// how much of a segment is not plain ASCII.
        /// </summary>
        private static string WordDocToText(byte[] bytes)
        {
            // used old Microsoft Word document?
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            var lines = new List<string>();
            // Segments are the runs between NUL and character 16. A segment is kept only if its
            // trimmed form still contains a space and at most a third of its untrimmed characters
            // are '?'. For example, a 30-character segment with 10 '?' is kept (30 ≤ 30), but one
            // with 11 is dropped (33 > 30). Kept segments are added untrimmed and joined with
            // "\n".
            foreach (var line in text.Split(new char[] { '\0', (char)16 }).ToList())
            {
                if (line.Length == 0)
                    continue;
                var trimmedLine = line.Trim();
                if (trimmedLine.Contains(" "))
                {
                    // count the number of broken characters "?"
                    var brokenChars = line.Split('?').Length - 1;
                    // in order to it to be a good readable text, we need more then 2/3 of the characters
                    if (brokenChars * 3 <= line.Length)
                        lines.Add(line);
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Output per sheet: the sheet name on its own line if it has one, then each row as
        /// tab-separated cells, then a blank line. Null cells become empty strings. The invariant
        /// culture keeps values like 1.5 written with a dot on any machine locale. Because the
        /// builder is returned after the catch, a failure partway through still returns the sheets
        /// and rows read so far.
        /// </summary>
        public static string ExcelToText(byte[] bytes)
        {
            var text = new System.Text.StringBuilder();
            try
            {
                using (var stream = new MemoryStream(bytes, writable: false))
                {
                    using (var reader = CreateSpreadsheetReader(stream))
                    {
						// do/while because the reader starts on the first sheet, and NextResult is
						// only needed to move past it.
						do
                        {
                            if (!String.IsNullOrEmpty(reader.Name))
                                text.AppendLine(reader.Name);
                            while (reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    if (i > 0)
										text.Append('\t');
                                    text.Append(System.Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                                }
                                text.AppendLine();
                            }
                            text.AppendLine();
                        } while (reader.NextResult());
                    }
                }
            }
            catch { }
            return text.ToString();
        }

        /// <summary>
        /// Only a HeaderException leads to the CSV retry. Other errors from CreateReader reach
        /// ExcelToText's catch and give empty text. The returned reader is disposed by the caller's
        /// using block, and the stream by its own.
        /// </summary>
        private static IExcelDataReader CreateSpreadsheetReader(MemoryStream stream)
        {
            try
            {
                return ExcelReaderFactory.CreateReader(stream);
            }
            catch (ExcelDataReader.Exceptions.HeaderException)
            {
                // no recognized spreadsheet header, so restart and read as CSV with UTF-8 fallback
                stream.Position = 0;
                return ExcelReaderFactory.CreateCsvReader(stream, new ExcelReaderConfiguration
                {
                    FallbackEncoding = Encoding.UTF8
                });
            }
        }
        /// <summary>
        /// ReadPart walks the part graph depth-first from each slide. visited, keyed by part Uri,
        /// stops revisits and loops; for example, a notes slide that links back to its slide is not
        /// read twice.
        /// </summary>
        public static string PowerPointToText(byte[] bytes) 
        {
            var builder = new StringBuilder();
            var visited = new HashSet<Uri>();

            void ReadPart(OpenXmlPart part)
            {
                // Returning before the recursion means masters, layouts and the like are neither
                // read nor used as a route to their children, so their placeholder text stays out
                // of the result.
                if (part is SlideMasterPart || part is SlideLayoutPart || part is NotesMasterPart || part is HandoutMasterPart || part is DiagramPersistLayoutPart)
                    return;
                if (!visited.Add(part.Uri))
                    return;
                try
                {
                    var root = part.RootElement;
                    if (root != null)
                    {
                        // Runs add their text and a:br adds a line break. Other paragraph
                        // children, such as fields, add nothing. Every paragraph ends with a
                        // newline.
                        foreach (var paragraph in root.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>())
                        {
                            foreach (var element in paragraph.ChildElements)
                            {
                                switch (element)
                                {
                                    case DocumentFormat.OpenXml.Drawing.Run run:
                                        builder.Append(run.Text?.Text);
                                        break;
                                    case DocumentFormat.OpenXml.Drawing.Break:
                                        builder.AppendLine();
                                        break;
                                }
                            }
                            builder.AppendLine();
                        }

                        var chartStrings = new List<DocumentFormat.OpenXml.OpenXmlElement>();
                        chartStrings.AddRange(root.Descendants<DocumentFormat.OpenXml.Drawing.Charts.StringCache>());
                        chartStrings.AddRange(root.Descendants<DocumentFormat.OpenXml.Drawing.Charts.MultiLevelStringCache>());
                        // The c:v values inside string caches are the cached category and series
                        // labels of charts, written one per line.
                        foreach (var point in chartStrings.SelectMany(cache => cache.Descendants<DocumentFormat.OpenXml.Drawing.Charts.NumericValue>()))
                            builder.AppendLine(point.Text);
                    }
                }
                catch { }

                // Children are still walked when reading this part's XML fails, because the catch
                // above only skips this part's own text.
                foreach (var child in part.Parts)
                    ReadPart(child.OpenXmlPart);
            }

            try
            {
                using (var stream = new MemoryStream(bytes, writable: false))
                {
                    using (var doc = PresentationDocument.Open(stream, false))
                    {
                        var pres = doc.PresentationPart;
                        if (pres != null)
                        {
                            // Without a SlideIdList this is an empty sequence, and the loop over
                            // SlideParts below still reads every slide.
                            var slideIdList = pres.Presentation?.SlideIdList;
                            var relationshipIds = slideIdList?.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
                                .Select(slideId => slideId.RelationshipId?.Value ?? string.Empty)
                                ?? Array.Empty<string>();
                            foreach (var relationshipId in relationshipIds)
                            {
                                if (pres.TryGetPartById(relationshipId, out var slidePart))
                                    ReadPart(slidePart);
                            }
                            // Slides listed in SlideIdList were already read in presentation
                            // order. This pass adds any slide parts that are not listed, and
                            // visited skips the rest.
                            foreach (var part in pres.SlideParts)
                                ReadPart(part);
                        }
                    }
                }
            }
            catch { }
            return builder.ToString();
        }
    }
}
