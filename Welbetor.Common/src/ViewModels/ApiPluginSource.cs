/*
 * Wraps a plugin iframe's source URL, parsing it once into an absolute Uri and deriving from it a
 * source string without query and a plugin type. A report path can stand in for the source, but
 * only when the iframe is an about:srcdoc document and the path is one of the core report paths.
 * Both constructors throw on a URL that is not absolute.
 */
using System;
using Welbetor.Models;
namespace Welbetor.ViewModels;

public class ApiPluginSource
{
    public static readonly string defaultApiSrc = "https://plugin-host.example/example/";

    /// <summary>
    /// Matched by exact, case-sensitive string comparison, so a trailing slash matters.
    /// </summary>
    public static readonly string[] CorePluginPaths = [
        "/reports/cannibalization/",
        "/reports/exporter/",
        "/reports/history/",
        "/reports/hypertree/",
        "/reports/issueslist/",
        "/reports/linkcheck/",        
        "/reports/scraper/",
        "/reports/spellcheck/"
    ];

    private readonly string iframeSrc;
    private readonly Uri iframeUri;
    private readonly string? reportOverride;

    public ApiPluginSource(string iframeSrc, string? reportOverride)
    {
        // Any other combination discards the override.
        if (reportOverride != null && iframeSrc == "about:srcdoc" && CorePluginPaths.Contains(reportOverride))
        {
            this.reportOverride = reportOverride;
        }
        else
        {
            this.reportOverride = null;
        }

        this.iframeSrc = iframeSrc;
        if (Uri.TryCreate(iframeSrc, UriKind.Absolute, out var uriResult))
        {
            iframeUri = uriResult;
        }
        else
        {
            throw new Exception("Invalid iframe url");
        }
    }

    public ApiPluginSource(string iframeSrc)
    {
        this.iframeSrc = iframeSrc;
        reportOverride = null;
        if (Uri.TryCreate(iframeSrc, UriKind.Absolute, out var uriResult))
        {
            iframeUri = uriResult;
        }
        else
        {
            throw new Exception("Invalid iframe url");
        }
    }

    public Uri GetPluginUri()
    {
        return iframeUri;
    }

    public string GetPluginSrc()
    {
        var authority = iframeUri.GetLeftPart(UriPartial.Authority).ToString();
        var path = iframeUri.AbsolutePath;
        if (path == "srcdoc" && reportOverride != null)
        {
            return reportOverride;
        }
        return authority + path;
    }

    public PluginType GetPluginType()
    {
        var urlWithoutQuery = GetPluginSrc();
        // Core only when the source is exactly one of the listed paths, as the override branch
        // returns.
        if (!CorePluginPaths.Contains(urlWithoutQuery))
        {
            return PluginType.Http;
        }

        return PluginType.Core;
    }

    public string GetUrl()
    {
        return iframeSrc;
    }
}
