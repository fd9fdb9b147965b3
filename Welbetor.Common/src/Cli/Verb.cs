/*
 * Plain option holders, one class per verb, with no behaviour of their own. Non-nullable strings
 * start as empty text or a fixed default, so they are never null. Nullable properties and bools
 * start as null or false, which lets callers tell an option that was not given from one that was.
 */
namespace Welbetor.Cli;

class ListVerb {
    public string Format { get; set; } = "";
}

class CreateVerb {
    public string Name { get; set; } = "";
    public string Urls { get; set; } = "";
    /// <summary>
    /// When no type is given, Type is "CrawledUrl".
    /// </summary>
    public string Type { get; set; } = "CrawledUrl";
    public string? Format { get; set; }
}

class CrawlVerb {
    public string Project { get; set; } = "";
    /// <summary>
    /// When no mode is given, Mode is "auto".
    /// </summary>
    public string Mode { get; set; } = "auto";
    public string? Log { get; set; }
    public string? Format { get; set; }
}

class ApiVerb {
    public string Method { get; set; } = "";
    public string? Project { get; set; }
    public string? Fields { get; set; }
    /// <summary>
    /// Being unsigned, Offset and PerPage cannot hold negative values, and null means the option
    /// was not supplied.
    /// </summary>
    public uint? Offset { get; set; }
    public uint? PerPage { get; set; }
    public string? Sort { get; set; }
    public string? Ids { get; set; }
    public string? Complete { get; set; }
    public string? Query { get; set; }
    public string? Collection { get; set; }
    public bool External { get; set; }
    public bool NoRobots { get; set; }
    public string? Extras { get; set; }
    public string? Format { get; set; }
    public string? Output { get; set; }
    public string? Language { get; set; }
    public bool IgnoreNumbers { get; set; }
    public bool IgnorePunctuation { get; set; }
    public string? Keywords { get; set; }
    public string? Selectors { get; set; }
    public string? WarcType { get; set; }
    public bool Distinct { get; set; }
    public string? AffFile { get; set; }
    public string? DicFile { get; set; }
    public string? Categories { get; set; }
    public string? Levels { get; set; }
}

class UpdateVerb {
    public string Project { get; set; } = "";
    /// <summary>
    /// Given starts as an empty dictionary, so entries can be added without a null check.
    /// </summary>
    public Dictionary<string, string> Given { get; set; } = [];
    public string? Format { get; set; }
}

class DeleteVerb {
    public string Project { get; set; } = "";
    public bool Search { get; set; }
    public bool Analytics { get; set; }
    public string? Format { get; set; }
}

class ManageVerb {
    public bool InstallChromium { get; set; }
    public bool UninstallChromium { get; set; }
}

/// <summary>
/// This verb takes no options.
/// </summary>
class McpVerb { }

class ValidateVerb {
    public string? Email { get; set; }
    public string? Message { get; set; }
}
