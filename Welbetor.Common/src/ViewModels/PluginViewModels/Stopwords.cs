using Lucene.Net.Analysis.Da;
using Lucene.Net.Analysis.De;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Es;
using Lucene.Net.Analysis.Fi;
using Lucene.Net.Analysis.Fr;
using Lucene.Net.Analysis.Hu;
using Lucene.Net.Analysis.It;
using Lucene.Net.Analysis.Nl;
using Lucene.Net.Analysis.No;
using Lucene.Net.Analysis.Pt;
using Lucene.Net.Analysis.Ro;
using Lucene.Net.Analysis.Ru;
using Lucene.Net.Analysis.Sv;
using Lucene.Net.Analysis.Util;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// The stopwords of a language by its two-letter code: the default stop sets of Lucene's
/// analyzers, lowercase. An empty or unknown code has none.
/// </summary>
public static class Stopwords
{
    /// <summary>
    /// A new set each call, so a caller may add to it.
    /// </summary>
    public static HashSet<string> GetStopwordsSet(string language)
    {
        CharArraySet? set = language switch
        {
            "da" => DanishAnalyzer.DefaultStopSet,
            "nl" => DutchAnalyzer.DefaultStopSet,
            "en" => EnglishAnalyzer.DefaultStopSet,
            "fi" => FinnishAnalyzer.DefaultStopSet,
            "fr" => FrenchAnalyzer.DefaultStopSet,
            "de" => GermanAnalyzer.DefaultStopSet,
            "hu" => HungarianAnalyzer.DefaultStopSet,
            "it" => ItalianAnalyzer.DefaultStopSet,
            "no" => NorwegianAnalyzer.DefaultStopSet,
            "pt" => PortugueseAnalyzer.DefaultStopSet,
            "ro" => RomanianAnalyzer.DefaultStopSet,
            "ru" => RussianAnalyzer.DefaultStopSet,
            "es" => SpanishAnalyzer.DefaultStopSet,
            "sv" => SwedishAnalyzer.DefaultStopSet,
            _ => null,
        };

        return set is null ? new HashSet<string>(StringComparer.Ordinal) : new HashSet<string>(set, StringComparer.Ordinal);
    }
}
