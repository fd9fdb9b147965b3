using System.Globalization;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// The kinds of value WAI-ARIA 1.2 gives its states and properties (§6.2, "Value").
/// </summary>
internal enum AriaValueKind
{
    /// <summary>"true" or "false".</summary>
    TrueFalse,
    /// <summary>"true", "false" or "undefined".</summary>
    TrueFalseUndefined,
    /// <summary>"true", "false", "mixed" or "undefined".</summary>
    Tristate,
    /// <summary>One id.</summary>
    IdReference,
    /// <summary>Ids separated by whitespace.</summary>
    IdReferenceList,
    /// <summary>A whole number, optionally signed.</summary>
    Integer,
    /// <summary>A decimal number.</summary>
    Number,
    /// <summary>Any text.</summary>
    String,
    /// <summary>One of <see cref="AriaValueType.Tokens"/>.</summary>
    Token,
    /// <summary>One or more of <see cref="AriaValueType.Tokens"/>, separated by whitespace.</summary>
    TokenList,
}

/// <summary>
/// The value an ARIA attribute takes.
/// </summary>
/// <param name="Kind">Its kind.</param>
/// <param name="Tokens">The allowed tokens for <see cref="AriaValueKind.Token"/> and
/// <see cref="AriaValueKind.TokenList"/>; empty otherwise.</param>
internal sealed record AriaValueType(AriaValueKind Kind, params string[] Tokens);

/// <summary>
/// Reference data of the Issues list language and accessibility checks: which language subtags
/// exist and which scripts their languages are written in, and the WAI-ARIA 1.2 roles, states and
/// properties (with the DPUB-ARIA and Graphics-ARIA roles).
/// </summary>
internal static partial class IssuesListVocabulary
{
    /// <summary>
    /// Deprecated language subtags and the ones the registry puts in their place.
    /// </summary>
    private static readonly Dictionary<string, string> replacedLanguages = new(StringComparer.Ordinal)
    {
        ["in"] = "id", ["iw"] = "he", ["ji"] = "yi", ["jw"] = "jv", ["mo"] = "ro",
    };

    /// <summary>
    /// Roles an author may use: the concrete roles of WAI-ARIA 1.2 (abstract roles such as
    /// "widget" or "landmark" are not for authors), "image", the 1.3 synonym of "img", and the
    /// DPUB-ARIA 1.1 and Graphics-ARIA roles. Case is ignored.
    /// </summary>
    public static readonly HashSet<string> AriaRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "alert", "alertdialog", "application", "article", "banner", "blockquote", "button", "caption",
        "cell", "checkbox", "code", "columnheader", "combobox", "complementary", "contentinfo",
        "definition", "deletion", "dialog", "directory", "document", "emphasis", "feed", "figure", "form",
        "generic", "grid", "gridcell", "group", "heading", "image", "img", "insertion", "link", "list",
        "listbox", "listitem", "log", "main", "mark", "marquee", "math", "menu", "menubar", "menuitem",
        "menuitemcheckbox", "menuitemradio", "meter", "navigation", "none", "note", "option", "paragraph",
        "presentation", "progressbar", "radio", "radiogroup", "region", "row", "rowgroup", "rowheader",
        "scrollbar", "search", "searchbox", "separator", "slider", "spinbutton", "status", "strong",
        "subscript", "superscript", "switch", "tab", "table", "tablist", "tabpanel", "term", "textbox",
        "time", "timer", "toolbar", "tooltip", "tree", "treegrid", "treeitem",
        "doc-abstract", "doc-acknowledgments", "doc-afterword", "doc-appendix", "doc-backlink",
        "doc-biblioentry", "doc-bibliography", "doc-biblioref", "doc-chapter", "doc-colophon",
        "doc-conclusion", "doc-cover", "doc-credit", "doc-credits", "doc-dedication", "doc-endnote",
        "doc-endnotes", "doc-epigraph", "doc-epilogue", "doc-errata", "doc-example", "doc-footnote",
        "doc-foreword", "doc-glossary", "doc-glossref", "doc-index", "doc-introduction", "doc-noteref",
        "doc-notice", "doc-pagebreak", "doc-pagefooter", "doc-pageheader", "doc-pagelist", "doc-part",
        "doc-preface", "doc-prologue", "doc-pullquote", "doc-qna", "doc-subtitle", "doc-tip", "doc-toc",
        "graphics-document", "graphics-object", "graphics-symbol",
    };

    /// <summary>
    /// Every state and property of WAI-ARIA 1.2, with the braille properties of 1.3, and the value
    /// each takes. Names are lowercase, as the scanner records them.
    /// </summary>
    public static readonly Dictionary<string, AriaValueType> AriaAttributes = new(StringComparer.Ordinal)
    {
        ["aria-activedescendant"] = new(AriaValueKind.IdReference),
        ["aria-atomic"] = new(AriaValueKind.TrueFalse),
        ["aria-autocomplete"] = new(AriaValueKind.Token, "inline", "list", "both", "none"),
        ["aria-braillelabel"] = new(AriaValueKind.String),
        ["aria-brailleroledescription"] = new(AriaValueKind.String),
        ["aria-busy"] = new(AriaValueKind.TrueFalse),
        ["aria-checked"] = new(AriaValueKind.Tristate),
        ["aria-colcount"] = new(AriaValueKind.Integer),
        ["aria-colindex"] = new(AriaValueKind.Integer),
        ["aria-colindextext"] = new(AriaValueKind.String),
        ["aria-colspan"] = new(AriaValueKind.Integer),
        ["aria-controls"] = new(AriaValueKind.IdReferenceList),
        ["aria-current"] = new(AriaValueKind.Token, "page", "step", "location", "date", "time", "true", "false"),
        ["aria-describedby"] = new(AriaValueKind.IdReferenceList),
        ["aria-description"] = new(AriaValueKind.String),
        // a list since ARIA 1.3; a single id, as 1.2 has it, is a list of one
        ["aria-details"] = new(AriaValueKind.IdReferenceList),
        ["aria-disabled"] = new(AriaValueKind.TrueFalse),
        ["aria-dropeffect"] = new(AriaValueKind.TokenList, "copy", "execute", "link", "move", "none", "popup"),
        ["aria-errormessage"] = new(AriaValueKind.IdReferenceList),
        ["aria-expanded"] = new(AriaValueKind.TrueFalseUndefined),
        ["aria-flowto"] = new(AriaValueKind.IdReferenceList),
        ["aria-grabbed"] = new(AriaValueKind.TrueFalseUndefined),
        ["aria-haspopup"] = new(AriaValueKind.Token, "false", "true", "menu", "listbox", "tree", "grid", "dialog"),
        ["aria-hidden"] = new(AriaValueKind.TrueFalseUndefined),
        ["aria-invalid"] = new(AriaValueKind.Token, "grammar", "false", "spelling", "true"),
        ["aria-keyshortcuts"] = new(AriaValueKind.String),
        ["aria-label"] = new(AriaValueKind.String),
        ["aria-labelledby"] = new(AriaValueKind.IdReferenceList),
        ["aria-level"] = new(AriaValueKind.Integer),
        ["aria-live"] = new(AriaValueKind.Token, "assertive", "off", "polite"),
        ["aria-modal"] = new(AriaValueKind.TrueFalse),
        ["aria-multiline"] = new(AriaValueKind.TrueFalse),
        ["aria-multiselectable"] = new(AriaValueKind.TrueFalse),
        ["aria-orientation"] = new(AriaValueKind.Token, "horizontal", "undefined", "vertical"),
        ["aria-owns"] = new(AriaValueKind.IdReferenceList),
        ["aria-placeholder"] = new(AriaValueKind.String),
        ["aria-posinset"] = new(AriaValueKind.Integer),
        ["aria-pressed"] = new(AriaValueKind.Tristate),
        ["aria-readonly"] = new(AriaValueKind.TrueFalse),
        ["aria-relevant"] = new(AriaValueKind.TokenList, "additions", "all", "removals", "text"),
        ["aria-required"] = new(AriaValueKind.TrueFalse),
        ["aria-roledescription"] = new(AriaValueKind.String),
        ["aria-rowcount"] = new(AriaValueKind.Integer),
        ["aria-rowindex"] = new(AriaValueKind.Integer),
        ["aria-rowindextext"] = new(AriaValueKind.String),
        ["aria-rowspan"] = new(AriaValueKind.Integer),
        ["aria-selected"] = new(AriaValueKind.TrueFalseUndefined),
        ["aria-setsize"] = new(AriaValueKind.Integer),
        ["aria-sort"] = new(AriaValueKind.Token, "ascending", "descending", "none", "other"),
        ["aria-valuemax"] = new(AriaValueKind.Number),
        ["aria-valuemin"] = new(AriaValueKind.Number),
        ["aria-valuenow"] = new(AriaValueKind.Number),
        ["aria-valuetext"] = new(AriaValueKind.String),
    };

    /// <summary>
    /// The states and properties WAI-ARIA 1.2 requires of a role ("Required States and
    /// Properties"). A separator needs aria-valuenow only when it is focusable, which the scan does
    /// not tell, so it is not listed. Case of the role is ignored.
    /// </summary>
    public static readonly Dictionary<string, string[]> AriaRequiredAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["checkbox"] = ["aria-checked"],
        ["combobox"] = ["aria-expanded"],
        ["heading"] = ["aria-level"],
        ["menuitemcheckbox"] = ["aria-checked"],
        ["menuitemradio"] = ["aria-checked"],
        ["meter"] = ["aria-valuenow"],
        ["radio"] = ["aria-checked"],
        ["scrollbar"] = ["aria-controls", "aria-valuenow"],
        ["slider"] = ["aria-valuenow"],
        ["switch"] = ["aria-checked"],
    };

    /// <summary>
    /// The scripts a language is written in, by primary language subtag, for the languages whose
    /// scripts <see cref="WritingScript"/> covers. A language that is written in several scripts
    /// lists all of them; a language that is missing here is not checked.
    /// </summary>
    public static readonly Dictionary<string, WritingScript[]> LanguageScripts = BuildLanguageScripts();

    /// <summary>
    /// The language a tag names, for comparing declarations: the extended language subtag when
    /// there is one ("zh-yue" is "yue"), otherwise the primary language subtag, with a deprecated
    /// subtag replaced ("iw" is "he"). Script, region and variants do not count, so "en-GB" and
    /// "en-US" are both "en".
    /// </summary>
    public static string PrimaryLanguage(LanguageTag tag)
    {
        var language = tag.ExtendedLanguage ?? tag.Language;
        return replacedLanguages.GetValueOrDefault(language, language);
    }

    /// <summary>
    /// Whether a well-formed tag names a language the registry has: its primary language subtag
    /// and any extended language subtag must be registered or in the private-use range qaa–qtz.
    /// Private-use and grandfathered tags are valid as they stand.
    /// </summary>
    public static bool IsValidLanguageCode(LanguageTag tag)
    {
        if (tag.IsPrivateUse || tag.IsGrandfathered)
            return true;

        return IsRegisteredLanguage(tag.Language) &&
            (tag.ExtendedLanguage is null || IsRegisteredLanguage(tag.ExtendedLanguage));
    }

    /// <summary>
    /// Whether <paramref name="value"/> has the form <paramref name="vocabulary"/> asks for.
    /// Tokens ignore case. An empty value counts as the attribute not being set, which ARIA
    /// allows for every attribute.
    /// </summary>
    public static bool IsValidAriaValue(AriaValueType vocabulary, string value)
    {
        var trimmed = value.Trim();

        if (trimmed.Length == 0)
            return true;

        return vocabulary.Kind switch
        {
            AriaValueKind.TrueFalse => IsOneOf(trimmed, "true", "false"),
            AriaValueKind.TrueFalseUndefined => IsOneOf(trimmed, "true", "false", "undefined"),
            AriaValueKind.Tristate => IsOneOf(trimmed, "true", "false", "mixed", "undefined"),
            AriaValueKind.IdReference => !trimmed.Any(char.IsWhiteSpace),
            AriaValueKind.Integer => int.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _),
            AriaValueKind.Number => double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) &&
                double.IsFinite(number),
            AriaValueKind.Token => IsOneOf(trimmed, vocabulary.Tokens),
            AriaValueKind.TokenList => trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .All(token => IsOneOf(token, vocabulary.Tokens)),
            // strings and id lists take any text
            _ => true,
        };
    }

    private static bool IsOneOf(string value, params string[] tokens) =>
        tokens.Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a lowercase language subtag is in the registry or reserved for private use.
    /// </summary>
    private static bool IsRegisteredLanguage(string language) => language.Length switch
    {
        2 => replacedLanguages.ContainsKey(language) || Contains(TwoLetterLanguages, language),
        3 => string.CompareOrdinal(language, "qaa") >= 0 && string.CompareOrdinal(language, "qtz") <= 0 ||
            Contains(ThreeLetterLanguages, language),
        _ => false,
    };

    /// <summary>
    /// Binary search of a sorted table of codes stored three characters apiece: a three-letter
    /// code, or a two-letter code and a space.
    /// </summary>
    private static bool Contains(string table, string code)
    {
        int low = 0, high = table.Length / 3 - 1;

        while (low <= high)
        {
            var middle = (low + high) / 2;
            var comparison = string.CompareOrdinal(table, middle * 3, code, 0, code.Length);

            if (comparison == 0)
                return true;

            if (comparison < 0)
                low = middle + 1;
            else
                high = middle - 1;
        }

        return false;
    }

    private static Dictionary<string, WritingScript[]> BuildLanguageScripts()
    {
        var scripts = new Dictionary<string, WritingScript[]>(StringComparer.OrdinalIgnoreCase);

        void Add(WritingScript[] written, params string[] languages)
        {
            foreach (var language in languages)
                scripts[language] = written;
        }

        Add([WritingScript.Latin],
            "af", "ak", "an", "ast", "ay", "br", "ca", "ceb", "ch", "co", "cs", "cy", "da", "de", "ee", "en",
            "eo", "es", "et", "eu", "ff", "fi", "fil", "fj", "fo", "fr", "fur", "fy", "ga", "gd", "gl", "gn",
            "gsw", "gv", "haw", "hr", "ht", "hu", "ia", "id", "ie", "ig", "ik", "io", "is", "it", "jv", "kg",
            "ki", "kl", "kw", "la", "lb", "lg", "li", "lmo", "ln", "lt", "lu", "lv", "mg", "mh", "mi", "mt",
            "nb", "nd", "nds", "nl", "nn", "no", "nr", "ny", "oc", "pl", "pt", "qu", "rm", "rn", "ro", "rw",
            "sc", "scn", "sco", "se", "sg", "sk", "sl", "sm", "sn", "so", "sq", "ss", "st", "su", "sv", "sw", "tl",
            "tn", "to", "tr", "ts", "tw", "ty", "vec", "ve", "vi", "vo", "wa", "wo", "xh", "yo", "za", "zu");
        Add([WritingScript.Latin, WritingScript.Cyrillic], "bs", "sh", "tk");
        Add([WritingScript.Latin, WritingScript.Arabic], "ha", "ms");
        Add([WritingScript.Latin, WritingScript.Cyrillic, WritingScript.Arabic], "az", "ku", "uz");
        Add([WritingScript.Latin, WritingScript.Ethiopic], "om");
        Add([WritingScript.Cyrillic],
            "ab", "av", "ba", "be", "bg", "ce", "cu", "cv", "kv", "ky", "mk", "mn", "os", "ru", "rue", "sah", "uk");
        Add([WritingScript.Cyrillic, WritingScript.Latin], "sr", "tt");
        Add([WritingScript.Cyrillic, WritingScript.Latin, WritingScript.Arabic], "kk");
        Add([WritingScript.Cyrillic, WritingScript.Arabic], "tg");
        Add([WritingScript.Greek], "el", "grc");
        Add([WritingScript.Armenian], "hy", "hyw");
        Add([WritingScript.Hebrew], "he", "yi");
        Add([WritingScript.Hebrew, WritingScript.Latin], "lad");
        Add([WritingScript.Arabic], "ar", "arz", "ary", "ckb", "fa", "ps", "ur");
        Add([WritingScript.Arabic, WritingScript.Cyrillic, WritingScript.Latin], "ug");
        Add([WritingScript.Arabic, WritingScript.Devanagari], "ks", "sd");
        Add([WritingScript.Devanagari], "bho", "doi", "hi", "mai", "mr", "ne", "new", "sa");
        Add([WritingScript.Devanagari, WritingScript.Latin, WritingScript.Kannada], "kok");
        Add([WritingScript.Bengali], "as", "bn", "mni");
        Add([WritingScript.Gurmukhi, WritingScript.Arabic], "pa");
        Add([WritingScript.Gujarati], "gu");
        Add([WritingScript.Oriya], "or");
        Add([WritingScript.Tamil], "ta");
        Add([WritingScript.Telugu], "te");
        Add([WritingScript.Kannada], "kn", "tcy");
        Add([WritingScript.Malayalam], "ml");
        Add([WritingScript.Sinhala], "si");
        Add([WritingScript.Thai], "th");
        Add([WritingScript.Lao], "lo");
        Add([WritingScript.Tibetan], "bo", "dz");
        Add([WritingScript.Myanmar], "my", "shn");
        Add([WritingScript.Georgian], "ka");
        Add([WritingScript.Ethiopic], "am", "ti", "tig");
        Add([WritingScript.Khmer], "km");
        Add([WritingScript.Hangul, WritingScript.Han], "ko");
        Add([WritingScript.Kana, WritingScript.Han], "ja");
        Add([WritingScript.Han], "cmn", "hak", "hsn", "lzh", "nan", "wuu", "yue", "zh");

        return scripts;
    }
}
