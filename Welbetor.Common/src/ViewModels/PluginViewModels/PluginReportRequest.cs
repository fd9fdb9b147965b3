namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// One report asked for by the command line or MCP, as <see cref="PluginReportRunner"/> runs it.
/// The report-specific options are read only by their own report; the others leave them empty.
/// </summary>
public class PluginReportRequest
{
    /// <summary>One of <see cref="PluginReportRunner.Reports"/>, e.g. "linkcheck".</summary>
    public string Report { get; init; } = string.Empty;

    public uint ProjectId { get; init; }

    /// <summary>A column, "-" before it for descending; null for the report's default.</summary>
    public string? Sort { get; init; }

    /// <summary>The first row of the page the caller shows.</summary>
    public uint Offset { get; init; }

    /// <summary>Rows per page, or null for all of them.</summary>
    public uint? PerPage { get; init; }

    /// <summary>issueslist and scraper: one row per issue or per selection; linkcheck: one per URL.</summary>
    public bool Distinct { get; init; }

    /// <summary>issueslist: the categories to report, by name; empty for all.</summary>
    public List<string> Categories { get; init; } = [];

    /// <summary>issueslist: the levels to report, by name; empty for all.</summary>
    public List<string> Levels { get; init; } = [];

    /// <summary>issueslist: the issue keys to keep; empty for all.</summary>
    public List<string> Keys { get; init; } = [];

    /// <summary>spellcheck: the dictionary (en_US); cannibalization: the stemming language (en).</summary>
    public string? Language { get; init; }

    /// <summary>spellcheck: skip tokens with digits.</summary>
    public bool IgnoreNumbers { get; init; }

    /// <summary>spellcheck: skip tokens with punctuation.</summary>
    public bool IgnorePunctuation { get; init; }

    /// <summary>spellcheck: the user's own affix file, used with <see cref="DicFileContent"/>.</summary>
    public string? AffFileContent { get; init; }

    /// <summary>spellcheck: the user's own dictionary file, used with <see cref="AffFileContent"/>.</summary>
    public string? DicFileContent { get; init; }

    /// <summary>cannibalization: the phrases, one report each.</summary>
    public List<string> Keywords { get; init; } = [];

    /// <summary>scraper: the selectors, as type[:capture]:expression.</summary>
    public List<string> Selectors { get; init; } = [];
}
