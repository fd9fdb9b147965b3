/*
 * Checks that trimmed strings are absolute http or https URLs; `ValidUrls` returns true for an
 * empty array.
 */
namespace Welbetor.ViewModels;

public static class FormUrlUtils
{
    public static bool ValidUrl(string inUrl)
    {
        return Uri.TryCreate(inUrl.Trim(), UriKind.Absolute, out var uriResult)
               && (uriResult.Scheme == Uri.UriSchemeHttp ||
                   uriResult.Scheme == Uri.UriSchemeHttps);
    }

    public static bool ValidUrls(string[] inUrls)
    {
        return inUrls.All(url => ValidUrl(url));
    }
}
