using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welbetor.Tests;

/// <summary>
/// Every test runs on a fresh HOME, so the database and settings the program keeps under the
/// user's data folder start empty.
/// </summary>
internal static class TestHome
{
    public static readonly string Path = Directory.CreateTempSubdirectory("welbetor-home-").FullName;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("HOME", Path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }
}
