namespace Welbetor.ViewModels;

public partial class SearchQueryParser
{
    /// <summary>
    /// Drops the punctuation from a spaced (exploded) value, since the full-text index keeps no
    /// punctuation but its own token characters (Resource.FtsNonstandardTokens, "-" and "_"). For
    /// example "b l o g / p o s t" becomes "b l o g   p o s t"; the caller collapses the spaces.
    /// </summary>
    static string DepunctuateExploded(string exploded)
        => new(exploded.Where(c => !char.IsPunctuation(c) || Models.Resource.FtsNonstandardTokens.Contains(c)).ToArray());
}
