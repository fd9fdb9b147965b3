/*
 * Checks three rules: credentials reach only absolute requests on the crawled site's own scheme,
 * host and port; only Basic or Bearer stored values become an Authorization header; and
 * x-auth-token goes out regardless.
 */
using RenderGet.Core;
using Xunit;

namespace Welbetor.Tests;

public class AuthScopeTests
{
    /// <summary>
    /// Host case is ignored, but http against https, port 8443 against the default 443, or a
    /// subdomain each refuse. When allowed, both headers go out, so the count is 2.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/", "https://example.com/page", true)]
    [InlineData("https://example.com/", "https://EXAMPLE.com/other?q=1", true)]
    [InlineData("https://example.com/", "http://example.com/page", false)]
    [InlineData("https://example.com/", "https://example.com:8443/page", false)]
    [InlineData("https://example.com/", "https://sub.example.com/page", false)]
    [InlineData("https://example.com/", "https://other.org/", false)]
    public void CredentialsStayInTheCrawledSite(string firstParty, string request, bool allowed)
    {
        Assert.Equal(allowed, AuthScope.Allows(new Uri(firstParty), new Uri(request)));
        var headers = AuthScope.HeadersFor(new Uri(firstParty), new Uri(request), "bearer:tok", "x-tok");
        Assert.Equal(allowed ? 2 : 0, headers.Count);
    }

    [Fact]
    public void RelativeRequestIsRefused()
    {
        Assert.False(AuthScope.Allows(new Uri("https://example.com/"), new Uri("/page", UriKind.Relative)));
    }

    /// <summary>
    /// The prefix is matched without regard to case and split at the first colon, so bearer:a:b
    /// gives Bearer a:b. An empty rest or a missing colon gives null.
    /// </summary>
    [Theory]
    [InlineData("Basic:dXNlcjpwYXNz", "Basic dXNlcjpwYXNz")]
    [InlineData("bearer:a:b", "Bearer a:b")]
    [InlineData("Bearer:", null)]
    [InlineData("Bearer token", null)]
    [InlineData("Digest:abc", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void AuthorizationHeaderKnowsOnlyBasicAndBearer(string? stored, string? header)
    {
        Assert.Equal(header, AuthScope.AuthorizationHeader(stored));
    }

    [Fact]
    public void XAuthTokenGoesOutEvenWhenTheCredentialIsRefused()
    {
        var headers = AuthScope.HeadersFor(new Uri("https://example.com/"), new Uri("https://example.com/a"), "Digest:abc", "tok");
        Assert.False(headers.ContainsKey("Authorization"));
        Assert.Equal("tok", headers["x-auth-token"]);
    }
}
