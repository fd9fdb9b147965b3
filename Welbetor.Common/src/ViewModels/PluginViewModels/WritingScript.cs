/*
 * Names 26 Unicode writing scripts; Latin is 0 and so the default, and Kana is one member covering
 * both hiragana and katakana.
 */
namespace Welbetor.ViewModels.PluginViewModels;

internal enum WritingScript
{
    Latin,
    Cyrillic,
    Greek,
    Armenian,
    Hebrew,
    Arabic,
    Devanagari,
    Bengali,
    Gurmukhi,
    Gujarati,
    Oriya,
    Tamil,
    Telugu,
    Kannada,
    Malayalam,
    Sinhala,
    Thai,
    Lao,
    Tibetan,
    Myanmar,
    Georgian,
    Ethiopic,
    Khmer,
    Hangul,
    Kana,
    Han,
}
