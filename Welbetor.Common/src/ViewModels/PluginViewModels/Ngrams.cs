namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// Word n-grams of normalized text: words are lowercased, stemmed and separated by single
/// spaces, so a phrase and a page are compared in the same form.
/// </summary>
public static class Ngrams
{
    /// <summary>
    /// The phrases a page can use for <paramref name="normalizedKeywords"/>: the whole phrase,
    /// then every shorter run of its consecutive words down to two words (a one-word phrase is
    /// its own only variant). Longest first, so a regex alternation of them takes the longest
    /// match at each place.
    /// </summary>
    public static IEnumerable<string> SearchVariants(string normalizedKeywords)
    {
        string[] words = normalizedKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int shortest = Math.Min(2, words.Length);

        for (int length = words.Length; length >= shortest && length > 0; length--)
        {
            for (int start = 0; start + length <= words.Length; start++)
                yield return string.Join(' ', words, start, length);
        }
    }

    /// <summary>
    /// The words as one text in the variants' form: separated by single spaces, empty words left
    /// out.
    /// </summary>
    public static string ExpandWords(string[] words) =>
        string.Join(' ', words.Where(word => word.Length > 0));
}
