using System.Globalization;
using System.Text;

namespace Welbetor.Cli.Actions;

// Writes the crawl log to a file when a log path is given: START / DONE /
// ERROR lines plus each request with its duration. Log events arrive as
// (message, timing): timing >= 0 completes a request and is written with its
// duration; timing < 0 marks a request that has started and is held until it
// completes. Requests still open at the end of the run are written by
// FlushOpenConnections, dated when they started and marked OPEN.
internal sealed class CrawlLogger : IDisposable
{
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";

    private readonly Lock ioLock = new();
    /// <summary>
    /// Keyed by message text, so two open requests with the same message share one entry and the
    /// later start time wins.
    /// </summary>
    private readonly Dictionary<string, DateTime> openConnections = [];
    private StreamWriter? writer;
    private bool disposed;

    public CrawlLogger(string? logPath = null)
    {
        if (!string.IsNullOrWhiteSpace(logPath))
        {
            // AutoFlush puts each line on disk at once, so the log is complete up to the moment
            // the process is killed.
            writer = new StreamWriter(logPath, append: false, Encoding.UTF8) { AutoFlush = true };
        }
    }

    public void Log(string category, string message)
    {
        using (ioLock.EnterScope())
            writer?.WriteLine($"[{Timestamp()}] [{category}] {message}");
    }

    public void WriteRaw(string text)
    {
        using (ioLock.EnterScope())
            writer?.WriteLine(text);
    }

    // Feed one Log event here; completed requests are written as
    // "[duration] message" rows.
    public void RecordConnectionEvent(string message, long timing)
    {
        using var _ = ioLock.EnterScope();
        // With no log path nothing is tracked, so open requests never pile up in memory.
        if (writer == null) return;
        if (timing < 0)
        {
            openConnections[message] = DateTime.Now;
            return;
        }
        // A completion with no matching start is still written; Remove just returns false.
        openConnections.Remove(message);
        // Example: timing 1234 is written as "1.23s".
        var dur = (timing / 1000f).ToString("0.00", CultureInfo.InvariantCulture) + "s";
        writer.WriteLine($"[{Timestamp()}] [{dur}] {message.TrimStart()}");
    }

    // Any request still open at the end of the run gets one row dated when it
    // started.
    public void FlushOpenConnections()
    {
        using var _ = ioLock.EnterScope();
        if (openConnections.Count == 0) return;
        foreach (var (message, startedAt) in openConnections)
            writer?.WriteLine($"[{Timestamp(startedAt)}] [OPEN] {message.TrimStart()}");
        openConnections.Clear();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The lock makes a late event from another thread wait, then find writer null and write
        // nothing.
        using var _ = ioLock.EnterScope();
        writer?.Flush();
        writer?.Dispose();
        writer = null;
    }

    private static string Timestamp() => DateTime.Now.ToString(TimestampFormat, CultureInfo.InvariantCulture);

    private static string Timestamp(DateTime at) => at.ToString(TimestampFormat, CultureInfo.InvariantCulture);
}
