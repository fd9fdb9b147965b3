using System.Text.Json.Nodes;

namespace Welbetor.ViewModels;

/// <summary>
/// Outcome of a project-update tool call.
/// </summary>
/// <param name="Envelope">
/// The fresh <c>{ selectorData, fileNames }</c> envelope (same shape the
/// <c>get*FilterSelectorData</c> tools return), or null when the build
/// failed.
/// </param>
/// <param name="Error">The build error message, or null on success.</param>
/// <param name="Connected">
/// Tables connected to the changed targets: <c>[{ table, rows }]</c>. The
/// connected-table list is change-frequency data, not build data -- when a
/// column index is reused the cells keep their id but change their
/// <c>columnRef</c>, so the table belongs with the rebuild results (where the
/// agent presents it) rather than inside the envelope (which the app consumes
/// as provider data). Empty unless <c>showConnectedTables</c> was requested.
/// </param>
internal sealed record ProjectUpdateResult(
    JsonObject? Envelope,
    string? Error,
    JsonArray Connected)
{
    /// <summary>
    /// A failed build carries only the error message; no envelope.
    /// </summary>
    public static ProjectUpdateResult Failed(string error) =>
        new(Envelope: null, Error: error, Connected: []);
}
