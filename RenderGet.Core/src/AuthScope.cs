using System.Runtime.CompilerServices;

namespace RenderGet.Core;

/// <summary>
/// Decides which requests may carry the first-party credential.
///
/// Only a request to the first-party origin itself may carry the token.
/// Everything else is a third party and gets no credential headers.
/// </summary>
public static class AuthScope
{
    public static bool Allows(System.Uri firstParty, System.Uri request)
    {
        // Order matters: Authority throws on a relative Uri, so both absolute checks must come
        // first. Authority includes a non-default port, so another port or subdomain counts as a
        // third party.
        return firstParty.IsAbsoluteUri &&
               request.IsAbsoluteUri &&
               // https only. The credential is a bearer identity, not a
               // cookie; there is no legitimate reason for it to cross to a
               // page that is plain http, ws or a file.
               request.Scheme == System.Uri.UriSchemeHttps &&
               string.Equals(request.Authority, firstParty.Authority, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The advertised credential, normalised to the value that belongs in an
    /// <c>Authorization</c> header: scheme and token separated by exactly one space.
    ///
    /// The credential is stored as <c>"&lt;type&gt;:&lt;token&gt;"</c>. Only the
    /// <c>Basic</c> and <c>Bearer</c> schemes are accepted, compared
    /// case-insensitively. Returns null for anything that is not a complete
    /// <c>scheme + token</c> pair.
    /// </summary>
    public static string? AuthorizationHeader(string? authorization)
    {
        if (string.IsNullOrEmpty(authorization))
        {
            return null;
        }

        // Splits on the first colon only, so "Bearer:a:b" keeps the token "a:b" and yields "Bearer
        // a:b".
        var parts = authorization.Split(':', 2);
        // Input with no colon gives one part, and "Basic:" gives an empty token; both are refused.
        if (parts is not [var scheme, var token] || token.Length == 0)
        {
            return null;
        }

        // The scheme is rewritten in canonical casing, so "bearer:x" becomes "Bearer x".
        if (scheme.Equals("Basic", System.StringComparison.OrdinalIgnoreCase))
        {
            return $"Basic {token}";
        }

        if (scheme.Equals("Bearer", System.StringComparison.OrdinalIgnoreCase))
        {
            return $"Bearer {token}";
        }

        return null;
    }

    /// <summary>
    /// The per-request headers granted to <paramref name="request"/>, keyed
    /// case-insensitively. Empty unless the request is allowed to carry the credential.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> HeadersFor(System.Uri firstParty, System.Uri? request, string? authorization, string? xAuthToken)
    {
        var headers = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        if (!Allows(firstParty, request))
        {
            return headers;
        }

        var credential = AuthorizationHeader(authorization);
        if (credential != null)
        {
            headers["Authorization"] = credential;
        }

        // Sent verbatim and independently of Authorization, so it can go out even when the stored
        // credential is refused.
        if (!string.IsNullOrEmpty(xAuthToken))
        {
            headers["X-Auth-Token"] = xAuthToken;
        }

        return headers;
    }
}
