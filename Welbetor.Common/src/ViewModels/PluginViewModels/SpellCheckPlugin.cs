/*
 * Spell-checks the visible text of crawled HTML pages against a Hunspell word list and reports
 * each misspelled term found on each page. RunAsync copies any supplied JSON arguments into the
 * option properties and then calls Process. Process loads the dictionary, walks the HTML results
 * through PaginateAll, extracts and splits each page's text, and filters every word through
 * stopwords, option-driven skips, the dictionary and pattern-based leniency checks. A misspelling
 * cache and a running total map are shared across all pages, so each row carries both its per-page
 * count and its count across the whole run.
 */
using HtmlAgilityPack;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WeCantSpell.Hunspell;


namespace Welbetor.ViewModels.PluginViewModels
{
  public class SpellCheckPlugin : PluginBase
  {
    public override string Name => "spellcheck";

    public override string PluginUrl => "/reports/spellcheck/";

    public override string Title => "Spell Check";

    public override string Category => "Utility";

    public override string Version => "2.0.1";

    public override string Author => "WelbeTor";

    public override string Synopsis => "The fast track to a tighter, more professional website.";

    public override string Description => "Fixing spelling errors is easy pickins when it comes to website professionalism. Whether you scan the results for issues or leverage the dictionary is up to you.\n\nThe base version of Spell Check includes only the language packs for English, but more language options are available using the internationalized version available at the plugins directory.\n\nIgnoring numbers will reduce false positives in versioning, weights and measures, etc. Punctuation includes abbreviations, file paths, website domains, and more. These options can mask other issues but are effective at filtering noise.\n\nRecrawling the project will pick up updates/fixes. This plugin works on both complete and incomplete crawls.";
    public uint PerPage { get; set; } = 20;

    private string _language = "en_US";
    public string Language
    {
      get => _language;
      // The value "more_options" falls back to "en_US". The part before the first underscore also
      // selects the stopword set, so "en_US" gives "en".
      set => _language = value == "more_options" ? "en_US" : value;
    }

    public bool IgnoreNumbers { get; set; }
    public bool IgnorePunctuation { get; set; }
    /// <summary>
    /// Matching is case-sensitive, but an all-lowercase entry also exempts its capitalised form in
    /// Process.
    /// </summary>
    public List<string> Ignored { get; set; } = [];

    /// <summary>
    /// Used only when both this and DicFileContent are non-null; otherwise the dictionary comes
    /// from embedded resources named by Language.
    /// </summary>
    public string? AffFileContent { get; set; }
    public string? DicFileContent { get; set; }

    /// <summary>
    /// Awaited once, before any page is read, and only if a handler is attached.
    /// </summary>
    public event Func<string, Task>? OnProgress;

    /// <summary>
    /// Only keys present in the arguments override the current property values.
    /// </summary>
    public override async Task<PluginResult> RunAsync(JsonObject arguments)
    {
      SetIfPresent<uint>(arguments, "project", v => ProjectId = v);
      SetIfPresent<string>(arguments, "language", v => Language = v);
      SetIfPresent<uint>(arguments, "perpage", v => PerPage = v);
      SetIfPresent<bool>(arguments, "ignoreNumbers", v => IgnoreNumbers = v);
      SetIfPresent<bool>(arguments, "ignorePunctuation", v => IgnorePunctuation = v);
      SetListIfPresent<string>(arguments, "ignored", Ignored, node => node.GetValue<string>());
      return await Process();
    }


    /// <summary>
    /// Strips leading and trailing runs of characters that are not digits, ASCII letters or letters
    /// in U+00C0–U+024F, so "(hello)," becomes "hello" while an inner apostrophe stays.
    /// </summary>
    private static readonly Regex WordTrimRe = new(@"^[^\da-zA-Z\u00C0-\u024F]+|[^\da-zA-Z\u00C0-\u024F]+$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts version and measurement tokens such as "v2.0.1", "10-20", "3x4" or "500kg": an
    /// optional "v", digits and separators, then optional unit letters.
    /// </summary>
    private static readonly Regex WordNumericRe = new(@"^[v]?[\d\.\-\u2013\u2014:,<>=\u00D7xX\(\)]+[MKBmkbgs]*$", RegexOptions.Compiled);
    /// <summary>
    /// Six or more hex characters, such as "ff00aa"; dictionary words made only of hex letters are
    /// accepted by the dictionary before this check is reached.
    /// </summary>
    private static readonly Regex WordHexRe = new(@"^[\da-f]{6,}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Hyphens, slashes, pipes and em dashes split words, so "well-known" is checked as "well" and
    /// "known". En dashes do not split.
    /// </summary>
    private static readonly Regex WordSplitRe = new(@"[ \u00A0\u2014\-/\|]", RegexOptions.Compiled);
    private static readonly Regex WordAnyNumberRe = new(@"\d", RegexOptions.Compiled);
    private static readonly Regex WordAnyPunctuationRe = new(@"\p{P}", RegexOptions.Compiled);
    private static readonly Regex WordPunctuationRe = new(@"\s+(?=[.,;:!?] )", RegexOptions.Compiled);
    private static readonly Regex EmailRegex = new(@"^[a-zA-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[a-zA-Z0-9-]+(?:\.[a-zA-Z0-9-]+)*$", RegexOptions.Compiled);
    private static readonly Regex UrlLikeRegex = new(@"^https?://|^www\.|\.com$|\.org$|\.net$|/", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex WhitespaceNormalizeRe = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// One instance per distinct misspelled term per page; TermCount counts its occurrences on that
    /// page.
    /// </summary>
    private class SpellCheckDocumentWord(uint documentId, string term, string url, string teaser)
    {
      public uint DocumentId { get; } = documentId;
      public string Term { get; } = term;
      public string Url { get; } = url;
      public string Teaser { get; } = teaser;
      public int TermCount { get; set; } = 1;
    }

    public async Task<PluginResult> Process()
    {
      WordList dictionary = await LoadDictionary(Language, AffFileContent, DicFileContent);

      HashSet<string> ignoredMap = new(StringComparer.Ordinal);
      foreach (string entry in Ignored)
      {
        if (string.IsNullOrEmpty(entry))
        {
          continue;
        }

        ignoredMap.Add(entry);

        // For "colour", "Colour" is also added. A one-character entry such as "x" adds "X",
        // because entry[1..] is empty.
        if (entry == entry.ToLowerInvariant())
        {
          string upperFirst = char.ToUpper(entry[0]) + entry[1..].ToLowerInvariant();
          ignoredMap.Add(upperFirst);
        }
      }

      // A language with no underscore is used whole.
      string language = Language.Split('_')[0];
      HashSet<string> stopwords = Stopwords.GetStopwordsSet(language);

      // Keyed by the cleaned, case-sensitive word and shared by all pages, so each distinct form
      // goes through IsMisspelling once per run.
      Dictionary<string, bool> misspelledCache = [];
      List<SpellCheckDocumentWord> documentWordResults = [];
      // Term to its occurrence count summed over every page.
      Dictionary<string, int> wordTotalsMap = [];

      if (OnProgress != null)
      {
        await OnProgress("Checking spelling…");
      }

      int pageCount = 0;
      int pagesWithContent = 0;
      await PaginateAll(
        "headers: text/html",
        "any",
        external: false,
        norobots: false,
        ["content"],
        async (searchResult) =>
        {
          ++pageCount;
          string? content = searchResult.Content;
          if (string.IsNullOrEmpty(content))
          {
            return;
          }
          ++pagesWithContent;

          string visibleText = ExtractTextFromHtml(content);
          // Remove spaces before punctuation marks (.,;:!?) — but only when followed by
          // a space, so that period-inside-word cases like "end.Start" are unaffected.
          visibleText = WordPunctuationRe.Replace(visibleText, "");
          visibleText = WhitespaceNormalizeRe.Replace(visibleText, " ").Trim();
          // After whitespace is collapsed, runs of spaces no longer produce empty items, but
          // adjacent separators such as " - " still do; the empty check below skips them.
          string[] allWords = WordSplitRe.Split(visibleText);

          Dictionary<string, SpellCheckDocumentWord> pageWords = [];
          foreach (string word in allWords)
          {
            // Trimming runs first, then curly quotes become straight: "‘don’t’" loses its outer
            // quotes and becomes "don't".
            string cleanedWord = WordTrimRe.Replace(word, "");
            cleanedWord = cleanedWord.Replace("‘", "'").Replace("’", "'");
            if (string.IsNullOrEmpty(cleanedWord))
            {
              continue;
            }

            bool misspelled;
            if (misspelledCache.TryGetValue(cleanedWord, out bool preCached))
            {
              misspelled = preCached;
            }
            else
            {
              misspelled = IsMisspelling(cleanedWord, dictionary, stopwords, ignoredMap);
              misspelledCache[cleanedWord] = misspelled;
            }

            if (misspelled)
            {
              // The first occurrence on a page creates the record and its teaser; later
              // occurrences only raise TermCount. The teaser searches for the raw, untrimmed
              // token.
              if (!pageWords.TryGetValue(cleanedWord, out var docWord))
              {
                string teaser = GetContextSnippet(allWords, word);
                docWord = new SpellCheckDocumentWord(searchResult.Id, cleanedWord, searchResult.Url, teaser);
                documentWordResults.Add(docWord);
                pageWords[cleanedWord] = docWord;
              }
              else
              {
                docWord.TermCount++;
              }
            }
          }

          // Page counts are folded into the run totals after the page is finished. For example,
          // "teh" twice on page A and three times on page B gives TOT 5 on both rows.
          foreach (var kvp in pageWords)
          {
            if (wordTotalsMap.TryGetValue(kvp.Key, out int existing))
              wordTotalsMap[kvp.Key] = existing + kvp.Value.TermCount;
            else
              wordTotalsMap[kvp.Key] = kvp.Value.TermCount;
          }

          await Task.CompletedTask;
        }
      );

      // CNT is the per-page count and TOT the count across all pages read.
      PluginResult result = new()
      {
        Headings = ["ID", "TERM", "CNT", "TOT", "CONTEXT", "URL"],
        NumericHeadings = ["ID", "CNT", "TOT"]
      };

      // Rows follow the order in which term and page pairs were first found.
      foreach (SpellCheckDocumentWord docWord in documentWordResults)
      {
        int totalCount = wordTotalsMap.TryGetValue(docWord.Term, out int t) ? t : docWord.TermCount;
        result.Rows.Add([
          docWord.DocumentId.ToString(),
          docWord.Term,
          docWord.TermCount.ToString(),
          totalCount.ToString(),
          docWord.Teaser,
          docWord.Url
        ]);
      }
      // Total is the number of distinct term and page pairs, not the number of occurrences.
      result.Total = (uint)result.Rows.Count;
      return result;
    }

    /// <summary>
    /// A word counts as misspelled only after it clears every exemption in turn: stopwords
    /// (compared lowercased), the number and punctuation options, the dictionary, and then
    /// leniency. With IgnorePunctuation on, an apostrophe matches \p{P}, so "don't" is skipped
    /// before the dictionary is consulted.
    /// </summary>
    private bool IsMisspelling(string cleanedWord, WordList dictionary, HashSet<string> stopwords, HashSet<string> ignoredMap)
    {
      if (stopwords.Contains(cleanedWord.ToLowerInvariant()))
      {
        return false;
      }

      if (IgnoreNumbers && WordAnyNumberRe.IsMatch(cleanedWord))
      {
        return false;
      }

      if (IgnorePunctuation && WordAnyPunctuationRe.IsMatch(cleanedWord))
      {
        return false;
      }

      if (dictionary.Check(cleanedWord))
      {
        return false;
      }

      if (IsMisspellingLeniency(cleanedWord, ignoredMap))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Returns true for anything that should be excused despite failing the dictionary: ignore-list
    /// entries, URL-like and email-like tokens, numeric or hex tokens, and anything
    /// DateTimeOffset.TryParse accepts under the current culture.
    /// </summary>
    private static bool IsMisspellingLeniency(string cleanedWord, HashSet<string> ignoredMap)
    {
      if (ignoredMap.Contains(cleanedWord))
        return true;
      if (UrlLikeRegex.IsMatch(cleanedWord))
        return true;
      if (WordNumericRe.IsMatch(cleanedWord))
        return true;
      if (WordHexRe.IsMatch(cleanedWord))
        return true;
      if (EmailRegex.IsMatch(cleanedWord))
        return true;
      if (DateTimeOffset.TryParse(cleanedWord, out _))
        return true;

      return false;
    }

    /// <summary>
    /// Joins up to three snippets with ellipses, for example "… a b c d teh e f g h …". It returns
    /// the bare word when no occurrence is found.
    /// </summary>
    private static string GetContextSnippet(string[] allWords, string targetWord)
    {
      List<string> teases = [];
      CollectContextSnippets(allWords, targetWord, teases, 0);

      if (teases.Count > 0)
      {
        return "… " + string.Join(" … ", teases) + " …";
      }
      return targetWord;
    }

    /// <summary>
    /// Searches for exact matches of the raw token from startIndex onward and recurses past each
    /// hit until three snippets exist or no match remains. Each window covers four words on either
    /// side. A hit at index 2 in 10 words takes words[0..7], seven words. Nearby occurrences can
    /// produce overlapping windows.
    /// </summary>
    private static void CollectContextSnippets(string[] words, string targetWord, List<string> teases, int startIndex)
    {
      int targetIndex = Array.IndexOf(words, targetWord, startIndex);
      if (targetIndex < 0 || teases.Count >= 3)
      {
        return;
      }

      int stridePadding = 4;
      int startCut = Math.Max(0, targetIndex - stridePadding);
      int endCut = Math.Min(words.Length, targetIndex + stridePadding + 1);
      string context = string.Join(" ", words[startCut..endCut]);
      // Trims non-word characters only at the ends of the joined snippet.
      context = WordTrimRe.Replace(context, "");
      teases.Add(context);

      if (teases.Count < 3 && targetIndex + 1 < words.Length)
      {
        CollectContextSnippets(words, targetWord, teases, targetIndex + 1);
      }
    }

    /// <summary>
    /// Removes script, style and noscript elements before collecting text nodes, so their contents
    /// are never spell-checked. It returns "" when the document has no text nodes.
    /// </summary>
    private static string ExtractTextFromHtml(string html)
    {
      HtmlDocument doc = new();
      doc.LoadHtml(html);

      HtmlNodeCollection? scripts = doc.DocumentNode.SelectNodes("//script|//style|//noscript");
      if (scripts != null)
      {
        foreach (HtmlNode node in scripts)
          node.Remove();
      }

      HtmlNodeCollection? textNodes = doc.DocumentNode.SelectNodes("//text()");
      if (textNodes == null)
        return "";

      List<string> tokens = [];
      foreach (HtmlNode node in textNodes)
      {
        // Entities are decoded before splitting so "&amp;" or "&nbsp;" do not appear as words;
        // text nodes are joined with spaces, so words split across inline tags stay apart.
        string text = HtmlEntity.DeEntitize(node.InnerText).Trim();
        if (!string.IsNullOrEmpty(text))
          tokens.AddRange(text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
      }
      return string.Join(" ", tokens);
    }

    /// <summary>
    /// Caller content is encoded as UTF-8 and wins when both parts are supplied. Otherwise
    /// resources named after the full language code are used, and an ArgumentException is thrown if
    /// either one is missing.
    /// </summary>
    private static async Task<WordList> LoadDictionary(string language, string? affContent = null, string? dicContent = null)
    {
      if (affContent != null && dicContent != null)
      {
        // Use caller-supplied affix and dictionary content
        await using MemoryStream affStream = new(Encoding.UTF8.GetBytes(affContent));
        await using MemoryStream dicStream = new(Encoding.UTF8.GetBytes(dicContent));
        // Awaiting inside the using scope keeps both streams open until parsing on the worker
        // thread finishes.
        return await Task.Run(() => WordList.CreateFromStreams(dicStream, affStream));
      }

      // Fallback: load from embedded assembly resources
      System.Reflection.Assembly assembly = typeof(SpellCheckPlugin).Assembly;
      string affResource = $"Welbetor.Common.Assets.hunspell.{language}.aff";
      string dicResource = $"Welbetor.Common.Assets.hunspell.{language}.dic";

      await using Stream? embeddedAffStream = assembly.GetManifestResourceStream(affResource);
      await using Stream? embeddedDicStream = assembly.GetManifestResourceStream(dicResource);

      if (embeddedAffStream is null || embeddedDicStream is null)
      {
        throw new ArgumentException(
          $"Embedded dictionary resources not found for language: {language} " +
          $"(expected '{dicResource}' and '{affResource}').");
      }

      // WordList.CreateFromStreams(dic, aff) — dic is the first stream
      return await Task.Run(() => WordList.CreateFromStreams(embeddedDicStream, embeddedAffStream));
    }
  }
}
