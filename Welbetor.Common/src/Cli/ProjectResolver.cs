using Welbetor.Models;

namespace Welbetor.Cli;

/// <summary>
/// The project a -p argument names: a number is an id, anything else a name, case ignored.
/// </summary>
internal static class ProjectResolver
{
    /// <summary>
    /// Null when nothing matches.
    /// </summary>
    public static async Task<Project?> ResolveAsync(string projectArgument)
    {
        string requested = projectArgument?.Trim() ?? string.Empty;
        if (uint.TryParse(requested, out uint id))
        {
            return await new Projects().GetById(id);
        }

        return (await new Projects().All()).FirstOrDefault(project => string.Equals(project.Name, requested, StringComparison.OrdinalIgnoreCase));
    }
}
