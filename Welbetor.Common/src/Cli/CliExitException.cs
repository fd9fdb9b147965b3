namespace Welbetor.Cli;

/// <summary>
/// Thrown by <see cref="ConsoleUtils.ExitWithHelp"/> to end the run with the given exit code.
/// </summary>
internal sealed class CliExitException(int exitCode) : Exception($"CLI exit {exitCode}")
{
    /// <summary>
    /// The process exit code that the CLI entry point is expected to return.
    /// </summary>
    public int ExitCode { get; } = exitCode;
}
