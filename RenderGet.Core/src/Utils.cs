namespace RenderGet.Core;

/// <summary>
/// Helpers the renderers share when they build a result.
/// </summary>
public static class Utils
{
    /// <summary>
    /// The redirect chain of a render: the main-frame navigation starts in the order they were
    /// recorded, a repeat of the address just before dropped, ending at the final address. With no
    /// recorded start the chain is the final address alone, and empty without one.
    /// </summary>
    public static List<Uri> GetRedirects(List<Uri> navigationStarts, Uri? finalUrl)
    {
        List<Uri> redirects = [];

        foreach (Uri start in navigationStarts)
        {
            if (redirects.Count == 0 || redirects[^1] != start)
            {
                redirects.Add(start);
            }
        }

        if (finalUrl != null && (redirects.Count == 0 || redirects[^1] != finalUrl))
        {
            redirects.Add(finalUrl);
        }

        return redirects;
    }
}
