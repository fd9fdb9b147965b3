using System.Globalization;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// A profile of one stretch of page text: how many letters it has in each
/// <see cref="WritingScript"/>, and, when the scanner hashes words, which words it uses.
/// <para>
/// <see cref="IssuesListScanner"/> writes it directly: it counts ASCII letters as Latin itself,
/// asks <see cref="ScriptOf"/> about every other character, and keeps the hash of the word in
/// progress in <see cref="Word"/> and <see cref="WordLength"/> between chunks of text. A word is
/// an FNV-1a 64-bit hash of its characters, ASCII letters lowercased.
/// </para>
/// </summary>
internal sealed class TextProfile
{
    /// <summary>
    /// A sketch keeps at most this many distinct words: the ones with the smallest hashes. With
    /// 8 bytes a word, a page keeps at most 8 KiB for the site-wide comparison.
    /// </summary>
    private const int SketchSize = 1024;

    /// <summary>
    /// What <see cref="ScriptOf"/> returns for a character that ends a word: punctuation,
    /// symbols, separators and control characters.
    /// </summary>
    private const int WordBreak = -2;

    /// <summary>
    /// What <see cref="ScriptOf"/> returns for a character that continues a word but is no letter
    /// of a known script: digits, combining marks shared by several scripts, joiners, surrogates
    /// and letters of scripts <see cref="WritingScript"/> does not list.
    /// </summary>
    private const int NoScript = -1;

    private static readonly int scriptCount = Enum.GetValues<WritingScript>().Length;

    /// <summary>
    /// <see cref="ScriptOf"/> for every UTF-16 code unit, worked out once.
    /// </summary>
    private static readonly sbyte[] scripts = BuildScriptTable();

    private HashSet<ulong>? distinctWords;

    /// <summary>
    /// The hash of the word in progress, starting at the FNV offset basis.
    /// </summary>
    public ulong Word { get; set; } = IssuesListScanner.FnvOffset;

    /// <summary>
    /// Characters in the word in progress; 0 when no word is open.
    /// </summary>
    public int WordLength { get; set; }

    /// <summary>
    /// Letters of every script counted so far, the sum of <see cref="ScriptLetters"/>.
    /// </summary>
    public int Letters { get; set; }

    /// <summary>
    /// Letters per script, indexed by <c>(int)WritingScript</c>.
    /// </summary>
    public int[] ScriptLetters { get; } = new int[scriptCount];

    /// <summary>
    /// Words hashed, repeats included. Only text scanned while words were hashed counts.
    /// </summary>
    public int Words { get; private set; }

    /// <summary>
    /// A sample of the distinct words that every text samples alike: each word's hash, mixed
    /// again, and of those the smallest, at most <see cref="SketchSize"/>, in ascending order.
    /// Empty when no words were hashed. <see cref="Overlap"/> compares two.
    /// </summary>
    public ulong[] Sketch
    {
        get
        {
            if (distinctWords is null)
                return [];

            // Word hashes of similar words are alike, so they are mixed before the smallest are
            // taken; otherwise the sketch would favour words that merely look alike.
            var sorted = distinctWords.Select(Mix).ToArray();
            Array.Sort(sorted);
            return sorted.Length > SketchSize ? sorted[..SketchSize] : sorted;
        }
    }

    /// <summary>
    /// Counts one finished word.
    /// </summary>
    public void AddWord(ulong word)
    {
        Words++;
        (distinctWords ??= []).Add(word);
    }

    /// <summary>
    /// Finishes the word in progress, if any, and starts the next one.
    /// </summary>
    public void EndWord()
    {
        if (WordLength > 0)
            AddWord(Word);

        Word = IssuesListScanner.FnvOffset;
        WordLength = 0;
    }

    /// <summary>
    /// Adds the letters and words of <paramref name="other"/> to this profile, so it covers both
    /// texts. The word in progress of either is left alone, so both should have ended theirs.
    /// </summary>
    public void Absorb(TextProfile other)
    {
        Letters += other.Letters;

        for (var script = 0; script < ScriptLetters.Length; script++)
            ScriptLetters[script] += other.ScriptLetters[script];

        Words += other.Words;

        if (other.distinctWords is not null)
            (distinctWords ??= []).UnionWith(other.distinctWords);
    }

    /// <summary>
    /// The <see cref="WritingScript"/> of a letter or combining mark, as an int, or
    /// <see cref="NoScript"/> (-1) for a character that continues a word without being a letter of
    /// a known script, or <see cref="WordBreak"/> (-2) for one that ends a word. Scripts are told
    /// apart by Unicode block, so a mark counts for the script whose block it is in. Characters
    /// outside the Basic Multilingual Plane arrive as surrogates and count as -1.
    /// </summary>
    public static int ScriptOf(char c) => scripts[c];

    /// <summary>
    /// How much of two texts is the same words: the distinct words they share over the distinct
    /// words of the smaller one, from 0 to 1. Two texts of 100 distinct words each that share 40
    /// give 0.4. When a sketch was cut at <see cref="SketchSize"/>, both are compared only up to
    /// the smaller of their largest hashes, which samples the same words from each; the result is
    /// then an estimate.
    /// </summary>
    public static double Overlap(ulong[] own, ulong[] theirs)
    {
        if (own.Length == 0 || theirs.Length == 0)
            return 0;

        // A full sketch only stands for the hashes up to its largest; one that is not full holds
        // every word of its text.
        var limit = Math.Min(own.Length >= SketchSize ? own[^1] : ulong.MaxValue,
            theirs.Length >= SketchSize ? theirs[^1] : ulong.MaxValue);

        var ownCount = CountUpTo(own, limit);
        var theirCount = CountUpTo(theirs, limit);
        var shared = 0;

        // Both are sorted ascending, so one merge finds the words they share.
        for (int i = 0, j = 0; i < ownCount && j < theirCount;)
        {
            if (own[i] < theirs[j])
            {
                i++;
            }
            else if (own[i] > theirs[j])
            {
                j++;
            }
            else
            {
                shared++;
                i++;
                j++;
            }
        }

        var smaller = Math.Min(ownCount, theirCount);
        return smaller == 0 ? 0 : (double)shared / smaller;
    }

    /// <summary>
    /// The finalizer of MurmurHash3 (fmix64): every bit of the word hash affects every bit of the
    /// result, so the smallest results are an even sample of the words.
    /// </summary>
    private static ulong Mix(ulong hash)
    {
        hash ^= hash >> 33;
        hash *= 0xFF51AFD7ED558CCDUL;
        hash ^= hash >> 33;
        hash *= 0xC4CEB9FE1A85EC53UL;
        hash ^= hash >> 33;
        return hash;
    }

    /// <summary>
    /// How many of the ascending <paramref name="sketch"/> are at most <paramref name="limit"/>.
    /// </summary>
    private static int CountUpTo(ulong[] sketch, ulong limit)
    {
        var index = Array.BinarySearch(sketch, limit);
        return index >= 0 ? index + 1 : ~index;
    }

    private static sbyte[] BuildScriptTable()
    {
        var table = new sbyte[char.MaxValue + 1];

        for (var code = 0; code <= char.MaxValue; code++)
        {
            table[code] = (sbyte)(char.GetUnicodeCategory((char)code) switch
            {
                UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or
                    UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or
                    UnicodeCategory.OtherLetter or UnicodeCategory.NonSpacingMark or
                    UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
                    => BlockScript(code) is { } script ? (int)script : NoScript,

                UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or
                    UnicodeCategory.OtherNumber or UnicodeCategory.Format or UnicodeCategory.Surrogate or
                    UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned
                    => NoScript,

                // punctuation, symbols, separators and control characters
                _ => WordBreak,
            });
        }

        return table;
    }

    /// <summary>
    /// The script whose Unicode block holds <paramref name="code"/>, or null.
    /// </summary>
    private static WritingScript? BlockScript(int code) => code switch
    {
        >= 'A' and <= 'Z' or >= 'a' and <= 'z' => WritingScript.Latin,
        // ª and º are Latin letters in the Latin-1 punctuation range.
        0x00AA or 0x00BA => WritingScript.Latin,
        >= 0x00C0 and <= 0x02AF => WritingScript.Latin,
        >= 0x1D00 and <= 0x1D7F => WritingScript.Latin,
        >= 0x1E00 and <= 0x1EFF => WritingScript.Latin,
        >= 0x2C60 and <= 0x2C7F => WritingScript.Latin,
        >= 0xA720 and <= 0xA7FF => WritingScript.Latin,
        >= 0xAB30 and <= 0xAB6F => WritingScript.Latin,
        >= 0xFB00 and <= 0xFB06 => WritingScript.Latin,
        >= 0xFF21 and <= 0xFF3A or >= 0xFF41 and <= 0xFF5A => WritingScript.Latin,
        >= 0x0370 and <= 0x03FF or >= 0x1F00 and <= 0x1FFF => WritingScript.Greek,
        >= 0x0400 and <= 0x052F or >= 0x1C80 and <= 0x1C8F or >= 0x2DE0 and <= 0x2DFF or
            >= 0xA640 and <= 0xA69F => WritingScript.Cyrillic,
        >= 0x0530 and <= 0x058F or >= 0xFB13 and <= 0xFB17 => WritingScript.Armenian,
        >= 0x0590 and <= 0x05FF or >= 0xFB1D and <= 0xFB4F => WritingScript.Hebrew,
        >= 0x0600 and <= 0x06FF or >= 0x0750 and <= 0x077F or >= 0x0870 and <= 0x08FF or
            >= 0xFB50 and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF => WritingScript.Arabic,
        >= 0x0900 and <= 0x097F or >= 0x1CD0 and <= 0x1CFF or >= 0xA8E0 and <= 0xA8FF => WritingScript.Devanagari,
        >= 0x0980 and <= 0x09FF => WritingScript.Bengali,
        >= 0x0A00 and <= 0x0A7F => WritingScript.Gurmukhi,
        >= 0x0A80 and <= 0x0AFF => WritingScript.Gujarati,
        >= 0x0B00 and <= 0x0B7F => WritingScript.Oriya,
        >= 0x0B80 and <= 0x0BFF => WritingScript.Tamil,
        >= 0x0C00 and <= 0x0C7F => WritingScript.Telugu,
        >= 0x0C80 and <= 0x0CFF => WritingScript.Kannada,
        >= 0x0D00 and <= 0x0D7F => WritingScript.Malayalam,
        >= 0x0D80 and <= 0x0DFF => WritingScript.Sinhala,
        >= 0x0E00 and <= 0x0E7F => WritingScript.Thai,
        >= 0x0E80 and <= 0x0EFF => WritingScript.Lao,
        >= 0x0F00 and <= 0x0FFF => WritingScript.Tibetan,
        >= 0x1000 and <= 0x109F or >= 0xA9E0 and <= 0xA9FF or >= 0xAA60 and <= 0xAA7F => WritingScript.Myanmar,
        >= 0x10A0 and <= 0x10FF or >= 0x1C90 and <= 0x1CBF or >= 0x2D00 and <= 0x2D2F => WritingScript.Georgian,
        >= 0x1200 and <= 0x139F or >= 0x2D80 and <= 0x2DDF or >= 0xAB00 and <= 0xAB2F => WritingScript.Ethiopic,
        >= 0x1780 and <= 0x17FF or >= 0x19E0 and <= 0x19FF => WritingScript.Khmer,
        >= 0x1100 and <= 0x11FF or >= 0x3130 and <= 0x318F or >= 0xA960 and <= 0xA97F or
            >= 0xAC00 and <= 0xD7FF or >= 0xFFA0 and <= 0xFFDC => WritingScript.Hangul,
        >= 0x3040 and <= 0x30FF or >= 0x31F0 and <= 0x31FF or >= 0xFF66 and <= 0xFF9F => WritingScript.Kana,
        // radicals, the ideographic iteration and closing marks, Hangzhou numerals, the CJK
        // ideograph blocks of the BMP and the compatibility ideographs
        >= 0x2E80 and <= 0x2FDF or >= 0x3005 and <= 0x3007 or >= 0x3021 and <= 0x3029 or
            >= 0x3038 and <= 0x303B or >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or
            >= 0xF900 and <= 0xFAFF => WritingScript.Han,
        _ => null,
    };
}
