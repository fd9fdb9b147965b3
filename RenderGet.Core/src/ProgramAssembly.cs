using System.Reflection;

namespace RenderGet.Core;

/// <summary>
/// Name and version of the running program, as shown in the renderer's help and result metadata.
/// </summary>
public static class ProgramAssembly
{
    private static readonly AssemblyName assemblyName = (Assembly.GetEntryAssembly() ?? typeof(ProgramAssembly).Assembly).GetName();

    public static string Name => assemblyName.Name;

    public static string Version => assemblyName.Version?.ToString() ?? string.Empty;
}
