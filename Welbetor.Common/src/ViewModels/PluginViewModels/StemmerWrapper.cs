using Lucene.Net.Tartarus.Snowball;
using Lucene.Net.Tartarus.Snowball.Ext;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// A Snowball stemmer for one language, by its two-letter code, with the stems it has worked out
/// kept, since page text repeats the same words over and over. An empty or unknown code stems
/// nothing: words come back as they are. One instance serves one thread.
/// </summary>
public class StemmerWrapper
{
    private readonly SnowballProgram? stemmer;
    private readonly Dictionary<string, string> stems = new(StringComparer.Ordinal);

    public StemmerWrapper(string language)
    {
        stemmer = language switch
        {
            "da" => new DanishStemmer(),
            "nl" => new DutchStemmer(),
            "en" => new EnglishStemmer(),
            "fi" => new FinnishStemmer(),
            "fr" => new FrenchStemmer(),
            "de" => new GermanStemmer(),
            "hu" => new HungarianStemmer(),
            "it" => new ItalianStemmer(),
            "no" => new NorwegianStemmer(),
            "pt" => new PortugueseStemmer(),
            "ro" => new RomanianStemmer(),
            "ru" => new RussianStemmer(),
            "es" => new SpanishStemmer(),
            "sv" => new SwedishStemmer(),
            _ => null,
        };
    }

    /// <summary>
    /// The stem of <paramref name="word"/>, which the caller has lowercased.
    /// </summary>
    public string StemCached(string word)
    {
        if (stemmer is null)
            return word;

        if (!stems.TryGetValue(word, out string? stem))
        {
            stemmer.SetCurrent(word);
            stemmer.Stem();
            stem = stemmer.Current;
            stems[word] = stem;
        }

        return stem;
    }
}
