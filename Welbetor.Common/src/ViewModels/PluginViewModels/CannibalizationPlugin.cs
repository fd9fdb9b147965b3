/*
 * Scores how strongly each crawled page uses a keyword phrase and returns the pages as a table of
 * term frequency, TF-IDF and a 0–1 rank. Keywords and page text are lowercased, stripped of
 * punctuation and stopwords and stemmed in the same way, so both sides compare in the same form.
 * The phrase is expanded into variants and compiled into one word-bounded regex. Each HTML or
 * document resource is then parsed, and its visible text, meta description, alt text and URL are
 * matched against that regex. Per-page counts go into a collection, which yields a single IDF for
 * the whole run.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Welbetor.Auxiliary;
using Welbetor.Models;

namespace Welbetor.ViewModels.PluginViewModels;

public class CannibalizationPlugin : PluginBase
{
    public override string Name => "cannibalization";
    public override string PluginUrl => "/reports/cannibalization/";

    public override string Title => "Keyword Cannibalization";
    public override string Category => "SEO";
    public override string Version => "2.0.1";
    public override string Author => "WelbeTor";
    public override string Synopsis => "Find pages cannibalizing strategic keywords.";
    public override string Description =>
        """
        Keyword cannibalization is when similar pages are in competition with themselves for search position. It can have the unintentional effect of lowering your top-performing page, overall.

        This plugin calculates a TF-IDF (term frequency, inverse document frequency) score based on existing crawler data. A normalized score (0-1) is then calculated.

        High scores on unintended pages? Fear not, you can correct course by replacing target phrases, and/or by linking back to the priority page with some juicy keywords.

        Language support utilizes stemming and stopwords to improve accuracy. It is useful, but not necessary. Select "None" to bypass.
        """;

    /// <summary>
    /// Applied in this order by NormalizeContentWords: runs of punctuation, then runs of line
    /// breaks, then runs of two or more whitespace characters each collapse to one space.
    /// </summary>
    private static readonly Regex NormalizePunctuationRe = new(@"[^\w\s]+", RegexOptions.Compiled);
    private static readonly Regex NormalizeNewlinesRe = new(@"[\n\r]+", RegexOptions.Compiled);
    private static readonly Regex NormalizeWhitespaceRe = new(@"\s\s+", RegexOptions.Compiled);

    public string Keywords { get; set; } = "";
    public string Language { get; set; } = "en";
    public uint PerPage { get; set; } = 5;

    public event Action<string>? OnProgress;

    /// <summary>
    /// Copies any arguments that are present onto the properties, then runs Process with them.
    /// </summary>
    public override async Task<PluginResult> RunAsync(JsonObject arguments)
    {
        SetIfPresent<uint>(arguments, "project", v => ProjectId = v);
        SetIfPresent<string>(arguments, "keywords", v => Keywords = v);
        SetIfPresent<string>(arguments, "language", v => Language = v);
        SetIfPresent<uint>(arguments, "perpage", v => PerPage = v);

        return await Process();
    }

    public async Task<PluginResult> Process()
    {
        string rawKeywords = Keywords.Trim();

        // Blank input returns only the headings with Total 0, so callers get the same column
        // layout as a real run.
        if (string.IsNullOrEmpty(rawKeywords))
        {
            return new PluginResult
            {
                Headings = ["ID", "TF", "TF-IDF", "RANK", "KEYWORDS", "URL"],
                NumericHeadings = ["ID", "TF", "TF-IDF", "RANK"],
                Total = 0
            };
        }

        OnProgress?.Invoke("Processing…");

        // The keywords go through the same stemmer and stopword set as the page text below, so a
        // keyword stem can match a page stem exactly.
        StemmerWrapper stemmer = new StemmerWrapper(Language);
        var stopwords = Stopwords.GetStopwordsSet(Language);
        string normalizedKeywords = NormalizeContentString(rawKeywords, stemmer, stopwords);

        // Input made only of stopwords or punctuation normalizes to empty and ends here too.
        if (string.IsNullOrEmpty(normalizedKeywords))
        {
            return new PluginResult
            {
                Headings = ["ID", "TF", "TF-IDF", "RANK", "KEYWORDS", "URL"],
                NumericHeadings = ["ID", "TF", "TF-IDF", "RANK"],
                Total = 0
            };
        }

        var searchVariants = Ngrams.SearchVariants(normalizedKeywords)
            .Distinct()
            .ToList();

        // Variants are escaped so each one matches literally. The \b boundaries stop a short stem
        // from matching inside a longer word.
        string pattern = @"\b(" + string.Join("|", searchVariants.Select(Regex.Escape)) + @")\b";
        Regex keywordsRegex = new Regex(pattern, RegexOptions.Compiled);

        var collection = new KeywordsCollection();
        var resultsMap = new Dictionary<uint, SearchResult>();

        // Limits the pass to non-redirect HTML, PDF and Office Open XML resources, excluding
        // spreadsheets and slide decks.
        string query = "redirect: 0 AND (headers: text/html OR headers: application/pdf OR headers: application/vnd.openxmlformats) NOT (type: sheet OR type: deck)";

        await PaginateAll(
            query,
            type: "any",
            external: false,
            norobots: false,
            fields: ["content"],
            async searchResult =>
            {
                string content = searchResult.Content;
                // Resources without content return before AddDocument, so they are not counted in
                // TotalDocs and do not dilute the IDF.
                if (string.IsNullOrEmpty(content)) return;

                var allTextWords = new List<string>();
                // URL words are counted as part of the page text, so a keyword in the path also
                // scores.
                allTextWords.AddRange(NormalizeContentWords(searchResult.Url, stemmer, stopwords));

                var doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(content);

                // Script, style and noscript text is removed first, so code does not reach the
                // word counts.
                var nodesRemove = doc.DocumentNode.SelectNodes("//script | //style | //noscript");
                if (nodesRemove != null)
                {
                    foreach (var node in nodesRemove)
                        node.Remove();
                }

                // Besides text nodes, the meta description and every alt attribute are read,
                // because they carry words a reader or search engine sees.
                var textNodes = doc.DocumentNode.SelectNodes("//text() | //meta[@name='description']/@content | //@alt");
                if (textNodes != null)
                {
                    foreach (var node in textNodes)
                    {
                        string txt = node.NodeType == HtmlAgilityPack.HtmlNodeType.Text
                            ? node.InnerText ?? ""
                            : node.GetAttributeValue(node.Name == "meta" ? "content" : "alt", "");
                        if (!string.IsNullOrWhiteSpace(txt))
                        {
                            allTextWords.AddRange(NormalizeContentWords(txt, stemmer, stopwords));
                        }
                    }
                }

                // The words are passed through Ngrams.ExpandWords before matching. The total word
                // count is taken from the same expanded text.
                string documentText = Ngrams.ExpandWords([.. allTextWords]);
                int wordsTotal = documentText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

                int hits = 0;
                int wordsHit = 0;
                foreach (Match match in keywordsRegex.Matches(documentText))
                {
                    // A multi-word match adds each of its words, so one hit on a two-word phrase
                    // adds 2 to wordsHit. Regex matches never overlap.
                    int phraseWords = match.Value.Split(' ').Length;
                    wordsHit += phraseWords;
                    hits++;
                }

                collection.AddDocument(searchResult.Id, hits, wordsTotal, wordsHit);
                resultsMap[searchResult.Id] = searchResult;

                await Task.CompletedTask;
            }
        );

        // Only pages with at least one hit are scored and listed. Pages with no hit still count
        // toward TotalDocs.
        var sparseDocuments = collection.Documents.Where(d => d.Hits > 0).ToList();

        // Example: 100 documents with 4 containing a hit gives ln(100/4) ≈ 3.2189. If every
        // document hits, the IDF is ln 1 = 0, and every score and rank is 0.
        double idf = collection.GetIdf();
        var scores = sparseDocuments.Select(d => idf * d.GetTermFrequency()).ToList();
        double minScore = scores.Count > 0 ? scores.Min() : 0;
        double maxScore = scores.Count > 0 ? scores.Max() : 0;

        var result = new PluginResult
        {
            Headings = ["ID", "TF", "TF-IDF", "RANK", "KEYWORDS", "URL"],
            NumericHeadings = ["ID", "TF", "TF-IDF", "RANK"]
        };

        // Share of counted documents with any hit, reported as a percentage: 4 of 100 gives
        // "4.00".
        double rateInclusion = collection.TotalDocs > 0
            ? (double)collection.TotalHits / collection.TotalDocs
            : 0;

        result.Extra["keywords"] = rawKeywords;
        result.Extra["df"] = (rateInclusion * 100).ToString("F2");
        result.Extra["idf"] = idf.ToString("F4");

        foreach (var doc in sparseDocuments)
        {
            double tf = doc.GetTermFrequency();
            double tfidf = idf * tf;
            // Min-max scaling: scores 0.1, 0.3 and 0.5 give ranks 0, 0.5 and 1. When all scores
            // are equal there is no range, so every rank is 0.
            double rank = maxScore > minScore
                ? (tfidf - minScore) / (maxScore - minScore)
                : 0.0;

            if (double.IsNaN(rank)) rank = 0.0;

            // Rows follow the order in which PaginateAll delivered the documents.
            string url = resultsMap.TryGetValue(doc.Id, out var sr) ? sr.Url : "";

            result.Rows.Add([
                doc.Id.ToString(),
                tf.ToString("F4"),
                tfidf.ToString("F4"),
                rank.ToString("F2"),
                rawKeywords,
                url
            ]);
        }

        result.Total = (uint)result.Rows.Count;

        return result;
    }

    /// <summary>
    /// Lowercases with the invariant culture and collapses punctuation and whitespace to single
    /// spaces. It then drops stopwords and stems the remaining words; empty input gives an empty
    /// array.
    /// </summary>
    private static string[] NormalizeContentWords(string input, StemmerWrapper stemmer, HashSet<string> stopwords)
    {
        string normalized = input.ToLowerInvariant();
        normalized = NormalizePunctuationRe.Replace(normalized, " ");
        normalized = NormalizeNewlinesRe.Replace(normalized, " ");
        normalized = NormalizeWhitespaceRe.Replace(normalized, " ").Trim();

        if (string.IsNullOrEmpty(normalized)) return [];

        var words = new List<string>();
        foreach (string word in normalized.Split(' '))
        {
            // Stopwords are checked against the lowercased word before stemming, so the set must
            // hold unstemmed forms.
            if (!stopwords.Contains(word))
            {
                words.Add(stemmer.StemCached(word));
            }
        }

        return [.. words];
    }

    private static string NormalizeContentString(string input, StemmerWrapper stemmer, HashSet<string> stopwords)
    {
        return string.Join(" ", NormalizeContentWords(input, stemmer, stopwords));
    }

    /// <summary>
    /// Accumulates one entry per scanned document plus the two counts GetIdf needs.
    /// </summary>
    private class KeywordsCollection
    {
        public List<KeywordsDocument> Documents { get; } = [];
        public int TotalDocs { get; private set; } = 0;
        public int TotalHits { get; private set; } = 0;

        public void AddDocument(uint id, int hits, int wordsTotal, int wordsHit)
        {
            Documents.Add(new KeywordsDocument(id, hits, wordsTotal, wordsHit));
            // TotalHits counts documents with at least one match, not individual matches, so it
            // serves as the document frequency.
            if (hits > 0) TotalHits++;
            TotalDocs++;
        }

        public double GetIdf()
        {
            if (TotalHits == 0) return 0;
            return Math.Log((double)TotalDocs / TotalHits);
        }
    }

    /// <summary>
    /// Keeps wordsTotal and wordsHit only as captured constructor parameters, used for the term
    /// frequency.
    /// </summary>
    private class KeywordsDocument(uint id, int hits, int wordsTotal, int wordsHit)
    {
        public uint Id { get; } = id;
        public int Hits { get; } = hits;

        public double GetTermFrequency()
        {
            // Example: 10 matched words in a 200-word page give 0.05. A page with no words gives 0
            // rather than dividing by zero.
            if (wordsTotal == 0) return 0;
            return (double)wordsHit / wordsTotal;
        }
    }
}
