namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// A language tag checked for well-formedness against BCP 47 (RFC 5646 §2.1): a language with up
/// to three extended language subtags, then an optional script, region, variants, extensions and
/// private use, or a private-use or grandfathered tag as a whole. Whether the language is one the
/// registry lists is <see cref="IssuesListVocabulary.IsValidLanguageCode"/>'s question.
/// </summary>
internal readonly record struct LanguageTag
{
    /// <summary>
    /// The regular and irregular grandfathered tags of RFC 5646, each with the primary language
    /// of its preferred value, or null for those the registry gives none.
    /// </summary>
    private static readonly Dictionary<string, string?> grandfathered = new(StringComparer.OrdinalIgnoreCase)
    {
        ["art-lojban"] = "jbo", ["cel-gaulish"] = null, ["no-bok"] = "nb", ["no-nyn"] = "nn",
        ["zh-guoyu"] = "cmn", ["zh-hakka"] = "hak", ["zh-min"] = null, ["zh-min-nan"] = "nan",
        ["zh-xiang"] = "hsn", ["en-GB-oed"] = "en", ["i-ami"] = "ami", ["i-bnn"] = "bnn",
        ["i-default"] = null, ["i-enochian"] = null, ["i-hak"] = "hak", ["i-klingon"] = "tlh",
        ["i-lux"] = "lb", ["i-mingo"] = null, ["i-navajo"] = "nv", ["i-pwn"] = "pwn", ["i-tao"] = "tao",
        ["i-tay"] = "tay", ["i-tsu"] = "tsu", ["sgn-BE-FR"] = "sfb", ["sgn-BE-NL"] = "vgt", ["sgn-CH-DE"] = "sgg",
    };

    private LanguageTag(string language, string? extendedLanguage, bool isPrivateUse, bool isGrandfathered)
    {
        Language = language;
        ExtendedLanguage = extendedLanguage;
        IsPrivateUse = isPrivateUse;
        IsGrandfathered = isGrandfathered;
    }

    /// <summary>
    /// The primary language subtag, lowercase. For a grandfathered tag, the primary language of
    /// its preferred value, or the whole tag lowercased when it has none; for a private-use tag,
    /// the whole tag lowercased.
    /// </summary>
    public string Language { get; }

    /// <summary>
    /// The first extended language subtag, lowercase ("yue" in "zh-yue"), or null.
    /// </summary>
    public string? ExtendedLanguage { get; }

    /// <summary>
    /// Whether the whole tag is private use ("x-default", "x-klingon"), which names no language.
    /// </summary>
    public bool IsPrivateUse { get; }

    /// <summary>
    /// Whether the tag is one of the grandfathered tags, which stand whole.
    /// </summary>
    public bool IsGrandfathered { get; }

    /// <summary>
    /// Reads <paramref name="text"/> as a language tag. Case is ignored. On failure
    /// <paramref name="reason"/> says what is wrong, worded to follow the quoted tag
    /// (<c>uses "_" where a language tag needs "-"</c>); on success it is null.
    /// </summary>
    public static bool TryParse(string? text, out LanguageTag tag, out string? reason)
    {
        tag = default;
        reason = Malformation(text);

        if (reason is not null)
            return false;

        if (grandfathered.TryGetValue(text!, out var preferred))
        {
            tag = new LanguageTag(preferred ?? text!.ToLowerInvariant(), null, false, true);
            return true;
        }

        var subtags = text!.Split('-');
        var lower = Array.ConvertAll(subtags, subtag => subtag.ToLowerInvariant());

        if (lower[0] == "x")
        {
            reason = PrivateUse(subtags, 0);

            if (reason is not null)
                return false;

            tag = new LanguageTag(text.ToLowerInvariant(), null, true, false);
            return true;
        }

        // language: 2 to 8 letters; 4 are reserved and 5 to 8 registered ones, both well-formed
        if (!IsAlpha(lower[0], 2, 8))
        {
            reason = $"starts with \"{subtags[0]}\", which is not a language subtag";
            return false;
        }

        var index = 1;
        string? extendedLanguage = null;

        // Only a two- or three-letter language takes extended language subtags, at most three.
        if (lower[0].Length <= 3)
        {
            for (var count = 0; count < 3 && index < lower.Length && IsAlpha(lower[index], 3, 3); count++, index++)
                extendedLanguage ??= lower[index];
        }

        if (index < lower.Length && IsAlpha(lower[index], 4, 4))
            index++; // script

        if (index < lower.Length && (IsAlpha(lower[index], 2, 2) || IsDigits(lower[index], 3)))
            index++; // region

        var variants = new HashSet<string>(StringComparer.Ordinal);

        while (index < lower.Length && IsVariant(lower[index]))
        {
            if (!variants.Add(lower[index]))
            {
                reason = $"repeats the variant \"{subtags[index]}\"";
                return false;
            }

            index++;
        }

        var singletons = new HashSet<char>();

        while (index < lower.Length && lower[index].Length == 1 && lower[index] != "x")
        {
            var singleton = lower[index][0];

            if (!singletons.Add(singleton))
            {
                reason = $"repeats the extension \"{subtags[index]}\"";
                return false;
            }

            var start = ++index;

            while (index < lower.Length && lower[index].Length >= 2 && IsAlphanumeric(lower[index]))
                index++;

            if (index == start)
            {
                reason = $"has the extension \"{subtags[start - 1]}\" with nothing after it";
                return false;
            }
        }

        if (index < lower.Length && lower[index] == "x")
        {
            reason = PrivateUse(subtags, index);

            if (reason is not null)
                return false;

            index = lower.Length;
        }

        if (index < lower.Length)
        {
            reason = $"has \"{subtags[index]}\" where no subtag of that form can stand";
            return false;
        }

        tag = new LanguageTag(lower[0], extendedLanguage, false, false);
        return true;
    }

    /// <summary>
    /// What is wrong with the characters and hyphens of a tag, or null when they are fine.
    /// </summary>
    private static string? Malformation(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "is empty";

        foreach (var c in text)
        {
            if (c == '_')
                return "uses \"_\" where a language tag needs \"-\"";

            if (!char.IsAsciiLetterOrDigit(c) && c != '-')
                return char.IsWhiteSpace(c) ? "contains a space" : $"contains \"{c}\", which a language tag can't hold";
        }

        foreach (var subtag in text.Split('-'))
        {
            if (subtag.Length == 0)
                return "has an empty subtag";

            if (subtag.Length > 8)
                return $"has the subtag \"{subtag}\", longer than 8 characters";
        }

        return null;
    }

    /// <summary>
    /// Checks the private-use part that starts with the "x" at <paramref name="index"/>: at least
    /// one subtag of 1 to 8 letters or digits must follow. Subtag lengths are already checked.
    /// </summary>
    private static string? PrivateUse(string[] subtags, int index) =>
        index + 1 < subtags.Length ? null : $"has the private-use marker \"{subtags[index]}\" with nothing after it";

    /// <summary>
    /// A variant: 5 to 8 letters or digits, or a digit and three letters or digits.
    /// </summary>
    private static bool IsVariant(string subtag) =>
        IsAlphanumeric(subtag) && (subtag.Length >= 5 || subtag.Length == 4 && char.IsAsciiDigit(subtag[0]));

    private static bool IsAlpha(string subtag, int minimum, int maximum) =>
        subtag.Length >= minimum && subtag.Length <= maximum && subtag.All(char.IsAsciiLetter);

    private static bool IsDigits(string subtag, int length) =>
        subtag.Length == length && subtag.All(char.IsAsciiDigit);

    private static bool IsAlphanumeric(string subtag) => subtag.All(char.IsAsciiLetterOrDigit);
}
