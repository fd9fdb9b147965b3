namespace Welbetor.Utils;

/// <summary>
/// Secret values as the app shows them: enough of each end to tell one from another, the middle
/// hidden.
/// </summary>
public static class DisplayMask
{
    public const string Mask = "•••";

    /// <summary>
    /// A header value with its scheme kept and its token masked: "Bearer eyJhbGciOi...9fQ4" reads
    /// "Bearer eyJh•••9fQ4". A token of 12 characters or fewer shows nothing of itself.
    /// </summary>
    public static string Secret(string value)
    {
        int space = value.LastIndexOf(' ');
        string scheme = space < 0 ? string.Empty : value[..(space + 1)];
        string token = value[(space + 1)..];
        return token.Length <= 12
            ? scheme + Mask
            : scheme + token[..4] + Mask + token[^4..];
    }
}
