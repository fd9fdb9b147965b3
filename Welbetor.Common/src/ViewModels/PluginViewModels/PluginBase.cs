using System.Text.Json.Nodes;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// A built-in report: what the report pages show about it, and one run over a project's crawl
/// that returns a <see cref="PluginResult"/> table. The search-backed helpers the content reports
/// page through are in PluginBase.Search.cs.
/// </summary>
public abstract partial class PluginBase
{
    /// <summary>
    /// About one frame at 60 Hz: long enough for the renderer to paint what it was just given.
    /// </summary>
    private const int UiPaintDelayMilliseconds = 16;

    /// <summary>The report's slug, as in /reports/{project}/{name}/.</summary>
    public abstract string Name { get; }

    /// <summary>The page that runs the report.</summary>
    public abstract string PluginUrl { get; }

    public abstract string Title { get; }

    public abstract string Category { get; }

    public abstract string Version { get; }

    public abstract string Author { get; }

    public abstract string Synopsis { get; }

    public abstract string Description { get; }

    /// <summary>The project whose crawl the report reads.</summary>
    public uint ProjectId { get; set; }

    /// <summary>
    /// Runs the report. <paramref name="arguments"/> may set any of the plugin's options; a null
    /// or empty object leaves them as they are.
    /// </summary>
    public abstract Task<PluginResult> RunAsync(JsonObject arguments);

    /// <summary>
    /// Gives the renderer a frame to paint, so a progress message shows before a report's work
    /// starts holding the thread.
    /// </summary>
    public static Task WaitForUiPaint() => Task.Delay(UiPaintDelayMilliseconds);

    /// <summary>
    /// Calls <paramref name="set"/> with the value of <paramref name="key"/> when the arguments
    /// hold one; a missing key, a null value or null arguments change nothing.
    /// </summary>
    protected static void SetIfPresent<T>(JsonObject? arguments, string key, Action<T> set)
    {
        if (arguments?[key] is JsonNode node)
            set(node.GetValue<T>());
    }

    /// <summary>
    /// Replaces the contents of <paramref name="list"/> with the converted items of the array at
    /// <paramref name="key"/> when the arguments hold one.
    /// </summary>
    protected static void SetListIfPresent<T>(JsonObject? arguments, string key, List<T> list, Func<JsonNode, T> convert)
    {
        if (arguments?[key] is not JsonArray array)
            return;

        list.Clear();
        foreach (JsonNode? item in array)
        {
            if (item is not null)
                list.Add(convert(item));
        }
    }
}
