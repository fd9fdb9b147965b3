/*
 * Pulls plain text out of document bytes: PDF through PdfPig, and Word through OpenXML with a raw
 * byte scan as the fallback. Each extractor swallows its parse errors and returns whatever text it
 * has gathered, often an empty string, instead of throwing. DocToText runs the byte scan only when
 * the OpenXML reader returns exactly the empty string.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;

namespace Welbetor.Utils;

public class Extractors
{
    /// <summary>
    /// Concatenates each page's letter values in the order PdfPig returns them, with a blank line
    /// after each page.
    /// </summary>
    public static string PdfToText(byte[] bytes)
    {
        var fulltext = string.Empty;
        try
        {
            using var document = PdfDocument.Open(bytes);
            var output = new StringBuilder();
            // An InvalidOperationException while walking the pages keeps the pages already read.
            // Any other failure, including one in Open, leaves the result empty.
            try
            {
                foreach (var page in document.GetPages())
                {
                    output.Append(string.Join(string.Empty, page.Letters.Select(x => x.Value)));
                    output.Append("\n\n");
                }
            }
            catch (InvalidOperationException)
            {
            }


            fulltext = output.ToString();
        }
        catch
        {
        }

        return fulltext;
    }

    public static string DocToText(byte[] bytes)
    {
        var result = WordDocxToText(bytes);
        // A document with paragraphs but no text still yields newlines. So the byte scan runs only
        // when OpenXML produced neither text nor paragraph breaks.
        if (result == string.Empty)
        {
            result = WordDocToText(bytes);
        }
        return result;
    }

    private static string WordDocxToText(byte[] bytes)
    {
        var fulltext = string.Empty;
        var output = new StringBuilder();
        // A package OpenXML rejects, a zip with no main document part, or malformed document XML
        // gives an empty string, so the caller falls back to the byte scan.
        try
        {
            using var mem = new MemoryStream(bytes);
            using var document = WordprocessingDocument.Open(mem, false);
            if (document.MainDocumentPart == null)
            {
                return string.Empty;
            }
            var nt = new System.Xml.NameTable();
            var nsManager = new System.Xml.XmlNamespaceManager(nt);
            nsManager.AddNamespace("w",
                "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            var doc = new System.Xml.XmlDocument(nt);
            doc.Load(document.MainDocumentPart.GetStream());
            var paragraphs = doc.SelectNodes("//w:p", nsManager);
            if (paragraphs != null && paragraphs.Count > 0)
            {
                foreach (var docParagraph in paragraphs)
                {
                    // .//w:t picks up every text run inside the paragraph, nested ones included,
                    // and joins them with no separator. Each paragraph then ends with one newline.
                    var parts = ((System.Xml.XmlNode)docParagraph).SelectNodes(".//w:t", nsManager);

                    if (parts != null && parts.Count > 0)
                    {
                        foreach (System.Xml.XmlNode part in parts)
                        {
                            output.Append(part.InnerText);
                        }
                    }

                    output.Append(Environment.NewLine);
                }
            }
        }
        catch (InvalidDataException)
        {
        }
        catch (FileFormatException)
        {
        }
        catch (OpenXmlPackageException)
        {
        }
        catch (System.Xml.XmlException)
        {
        }

        return output.ToString();
    }

    private static string WordDocToText(byte[] bytes)
    {
        var content = Encoding.ASCII.GetString(bytes);
        var matches = new List<string>();
        foreach (string word in content.Split('\0', (char)16).ToList())
        {
            if (word.Length == 0)
            {
                continue;
            }

            // Trimming first means only a space between other characters counts, so single words
            // and pieces that are only padding are dropped.
            if (!word.Trim().Contains(" "))
            {
                continue;
            }

            // Encoding.ASCII turns each byte above 127 into '?', so this counts undecodable bytes,
            // and pieces that are more than a third '?' are dropped. For "ab?? cd", 2 marks times
            // 3 is 6, which is not above the length of 7, so it is kept.
            var countPlaceholders = word.Split('?').Length - 1;
            if (countPlaceholders * 3 <= word.Length)
            {
                matches.Add(word);
            }
        }

        return string.Join("\n", matches);
    }
}
