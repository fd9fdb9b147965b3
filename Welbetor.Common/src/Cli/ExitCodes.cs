namespace Welbetor.Cli;

/// <summary>
/// Defined exit codes for the welbetor command.
/// </summary>
public static class ExitCodes
{
    /// <summary>
    /// Success.
    /// </summary>
    public const int Success = 0;

    /// <summary>
    /// Invalid CLI usage (unknown flag, missing value, invalid enum).
    /// </summary>
    public const int ParseError = 1;

    /// <summary>
    /// Project not found for the given name or identifier.
    /// </summary>
    public const int ProjectNotFound = 2;

    /// <summary>
    /// Project already exists with the given starting url.
    /// </summary>
    public const int ProjectAlreadyExists = 3;

    /// <summary>
    /// Crawl could not run or completed with fatal errors.
    /// </summary>
    public const int CrawlError = 4;

    /// <summary>
    /// An analysis API failed or is unauthorized for the command.
    /// </summary>
    public const int ApiError = 5;

    /// <summary>
    /// The local database or store could not be opened.
    /// </summary>
    public const int DatabaseError = 6;

    /// <summary>
    /// A crawl is already running for the target project.
    /// </summary>
    public const int AlreadyRunning = 7;

    /// <summary>
    /// A maintenance command failed.
    /// </summary>
    public const int ManageError = 8;

    /// <summary>
    /// ValidateHtml found issues or could not render the document.
    /// </summary>
    public const int ValidateError = 9;
}
