namespace Welbetor.Utils;

/// <summary>
/// The one writer allowed on the database at a time, across processes: the app, a command-line
/// run that writes, or an MCP write all hold the same lock file in the documents folder.
/// </summary>
public static class DatabaseWriteLock
{
    /// <summary>
    /// The command-line verbs that write the database, and so take the lock before they run.
    /// </summary>
    public static readonly IReadOnlySet<string> WriteVerbs = new HashSet<string> { "create", "crawl", "update", "delete" };

    private static readonly Lock heldLock = new();
    private static FileStream? held;

    private static string LockPath => Path.Combine(Settings.ApplicationDocumentsDirectory, ".lock");

    /// <summary>
    /// The words for a refused write: who may hold the database, and what the refused run wanted
    /// to do, e.g. "to crawl from the command line".
    /// </summary>
    public static string Refusal(bool app, bool commandLine, string purpose)
    {
        string holder = (app, commandLine) switch
        {
            (true, true) => "the WelbeTor app or another command-line or MCP run",
            (true, false) => "the WelbeTor app",
            (false, true) => "another command-line or MCP run",
            _ => "another process",
        };
        return $"The database is in use by {holder}. Close it, or wait for it to finish, {purpose}.";
    }

    /// <summary>
    /// Takes the lock; null when taken, else the refusal to show.
    /// </summary>
    public static string? TryAcquire(string purpose)
    {
        using (heldLock.EnterScope())
        {
            if (held is null)
            {
                try
                {
                    Directory.CreateDirectory(Settings.ApplicationDocumentsDirectory);
                    // FileShare.None fails while any other holder, in this process or another,
                    // has the file open.
                    held = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return null;
                }
                catch (IOException)
                {
                }
            }

            return Refusal(true, true, purpose);
        }
    }

    public static void Release()
    {
        using (heldLock.EnterScope())
        {
            held?.Dispose();
            held = null;
        }
    }
}
