using Welbetor.Models;

namespace Welbetor.Auxiliary;

public abstract class Analytics
{
    public abstract AnalyticsType Service { get; }

    public abstract string Label { get; }

    /// <summary>
    /// False when this project's credentials cannot be supplied.
    /// </summary>
    public abstract bool Available { get; }

    /// <summary>
    /// Authorizes with no traffic, leaving the in-session authorizer warm before the crawl fans out. No-op where there is no authorizer.
    /// </summary>
    public virtual Task Authorize(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The configured provider.
    /// No fallback to a default service: when none is selected, there is no provider.
    /// </summary>
    public static Analytics? Create(Project project)
    {
        // Returns null for any type other than Ga or Matomo, including none selected.
        return project.SettingsObject.AnalyticsType switch
        {
            AnalyticsType.Ga => new AnalyticsGa(project),
            AnalyticsType.Matomo => new AnalyticsMatomo(project),
            _ => null
        };
    }

    /// <summary>
    /// The property names this project's URL as its host.
    /// Property URLs may carry a scheme, www, or a trailing path.
    /// </summary>
    protected static bool HostsMatch(Uri projectUri, string propertyUrl)
    {
        // A relative or unparseable property URL never matches.
        if (!Uri.TryCreate(propertyUrl, UriKind.Absolute, out var propertyUri))
        {
            return false;
        }
        return string.Equals(BareHost(projectUri.Host), BareHost(propertyUri.Host), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A page URL on the project's host, ignoring www, is moved onto the project's scheme, host and port.
    /// A page on any other host is returned unchanged.
    /// </summary>
    public static Uri OnProjectHost(Uri projectUri, Uri pageUri)
    {
        if (!string.Equals(BareHost(projectUri.Host), BareHost(pageUri.Host), StringComparison.OrdinalIgnoreCase))
        {
            return pageUri;
        }
        // The path, query and fragment are kept. Only the scheme, host and port come from the
        // project URL.
        return new UriBuilder(pageUri) { Scheme = projectUri.Scheme, Host = projectUri.Host, Port = projectUri.Port }.Uri;
    }

    private static string BareHost(string host)
    {
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host["www.".Length..] : host;
    }

    /// <summary>
    /// Every property the service reports.
    /// </summary>
    public abstract Task<List<AuxiliaryProperty>> GetProperties(CancellationToken cancellationToken);

    /// <summary>
    /// Pages with matching resources among the property.
    /// </summary>
    public abstract Task<List<ResourceAuxiliaryAnalytics>> GetPages(string property, Uri projectUri, DateOnly start, DateOnly end, CancellationToken cancellationToken);

    /// <summary>
    /// The one property this project's URL names, among those the service reports.
    /// </summary>
    public abstract Task<AuxiliaryProperty?> MatchProperty(Uri projectUri, List<AuxiliaryProperty> properties, CancellationToken cancellationToken);
}
