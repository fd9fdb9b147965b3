/*
 * Holds the metadata fields read from a plugin's JSON data; each property starts as an empty
 * string, so any field absent from the JSON stays empty.
 */
namespace Welbetor.Models;

public class PluginDataMeta
{
    public string url { get; set; } = string.Empty;
    public string title { get; set; } = string.Empty;
    public string category { get; set; } = string.Empty;
    public string version { get; set; } = string.Empty;
    public string author { get; set; } = string.Empty;
    public string synopsis { get; set; } = string.Empty;
    public string description { get; set; } = string.Empty;
}
