using System.Text;
using Welbetor.Crawler;
using Welbetor.Events;
using Welbetor.Models;

namespace Welbetor.Cli.Actions;

// Single-line live display on stderr: a spinner and the last request's timing
// on the left, the current log message filling the middle, and the indexed /
// queued counts with elapsed time in a bracketed block on the right.
//
//   ⠋  0.42s · https://example.com/foo/...  [ 52 indexed | 4 queued  | 00:01:23 ]
//
// A background timer repaints every 80ms. Log and count events only store the
// latest values under a lock; the timer thread reads that snapshot.
internal sealed class ProgressDisplay : IDisposable
{
    private const int SpinnerTickMs = 80;
    private const int TimingFieldWidth = 6;
    private const int IndexedGroupWidth = 10; // "value indexed" cell, blank-padded
    private const int QueuedGroupWidth = 9; // "value queued" cell, blank-padded
    private const int StatsReserveSlack = 4;
    private const int MinMsgWidthWithPrefix = 4;
    private const int DefaultConsoleWidth = 80;
    private const int MaxLineWidth = 120;
    private const int FallbackClearWidth = 120; // used before the first frame has measured the console

    private static readonly string[] Spinner = ["⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏"];

    private readonly Crawler.Crawler crawler;
    private readonly Lock stateLock = new();

    private string lastMessage = "";
    private long lastTiming;
    private uint indexed;
    private uint queued;
    private int spinnerFrame;
    private int lineWidth;
    private Timer? timer;
    private bool disposed;

    public ProgressDisplay(Crawler.Crawler crawler)
    {
        this.crawler = crawler;
    }

    /// <summary>
    /// Calling Start twice would replace the timer without disposing the first one.
    /// </summary>
    public void Start()
    {
        // Fires immediately, then every SpinnerTickMs.
        timer = new Timer(OnTick, null, dueTime: 0, period: SpinnerTickMs);
    }

    public void Stop()
    {
        if (timer == null) return;

        // Guarantee no callback is in flight (or will start) after this returns.
        using var done = new ManualResetEvent(false);
        // Dispose(WaitHandle) signals only after every queued callback has finished, which is what
        // makes Stop synchronous.
        timer.Dispose(done);
        done.WaitOne();
        timer = null;
    }

    public void UpdateCounts(ProjectCounts counts)
    {
        using (stateLock.EnterScope())
        {
            indexed = counts.TotalPagesOrAssetsIndexed;
            queued = counts.TotalQueuerQueued;
        }
    }

    public void UpdateLastMessage(string message, long timing)
    {
        using (stateLock.EnterScope())
        {
            lastMessage = message;
            lastTiming = timing;
        }
    }

    public void ClearLine()
    {
        // Before the first frame lineWidth is 0, so a fixed width is cleared instead.
        var width = lineWidth > 0 ? lineWidth : FallbackClearWidth;
        var stream = Console.Error;
        stream.Write('\r');
        // One column short of the width so the cursor never wraps to a new line on consoles that
        // wrap at the last column.
        stream.Write(new string(' ', width - 1));
        stream.Write('\r');
        stream.Flush();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Stop();
    }

    // ---- timer-thread tick ---------------------------------------------

    private void OnTick(object? _)
    {
        var frame = BuildFrame();
        WriteFrame(in frame);
    }

    private Frame BuildFrame()
    {
        string msg;
        long timing;
        uint idx, q;
        using (stateLock.EnterScope())
        {
            msg = lastMessage;
            timing = lastTiming;
            idx = indexed;
            q = queued;
        }

        var elapsed = TryGetWatchElapsed();
        // Interlocked because ticks run on thread-pool threads and may overlap.
        var frame = Interlocked.Increment(ref spinnerFrame);
        var spin = Spinner[frame % Spinner.Length];
        // A negative timing marks a request still in flight; show "—.—s"
        // rather than a number.
        var timingStr = timing >= 0
            ? (timing / 1000f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "s"
            : "—.—s";
        var width = TryGetConsoleWidth();
        // Stored for ClearLine, which runs on another thread; a stale width only affects how many
        // blanks get written.
        lineWidth = width;
        var idxStr = idx.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var qStr = q.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var elapsedStr = elapsed.ToString(@"hh\:mm\:ss");

        var idxCell = (idxStr + " indexed").PadRight(IndexedGroupWidth);
        var qCell = (qStr + " queued").PadRight(QueuedGroupWidth);

        var prefix = $" {spin} {timingStr.PadLeft(TimingFieldWidth)} · ";
        var stats = $" [ {idxCell} | {qCell} | {elapsedStr} ]";

        // One column is kept free so the frame never reaches the edge and wraps.
        var budget = width - 1;
        // Stats are dropped first when narrow; the slack keeps at least a few message columns
        // beside them. At width 80 the prefix is 12 and stats with short counts are about 39,
        // leaving about 28 for the message.
        var showStats = prefix.Length + stats.Length + StatsReserveSlack <= budget;
        var showPrefix = true;
        var msgWidth = showStats ? budget - prefix.Length - stats.Length : budget - prefix.Length;
        // If even the prefix leaves fewer than 4 message columns, only the message is shown,
        // across the whole budget.
        if (!showStats && msgWidth < MinMsgWidthWithPrefix)
        {
            showPrefix = false;
            msgWidth = budget;
        }

        // TruncateToWidth pads short text to exactly msgWidth, which the drawn-width count in
        // WriteFrame relies on.
        var message = msgWidth > 0 ? TruncateToWidth(msg.Trim(), msgWidth) : "";
        return new Frame(showPrefix, showStats, spin, timingStr, message, msgWidth, idxStr, qStr, elapsedStr,
            prefix.Length, stats.Length, budget);
    }

    private static void WriteFrame(in Frame f)
    {
        var stream = Console.Error;
        stream.Write('\r');

        if (f.ShowPrefix)
        {
            stream.Write(' ');
            ConsoleUtils.Spin(f.Spin, stream);
            stream.Write(' ');
            ConsoleUtils.Dim(f.TimingStr.PadLeft(TimingFieldWidth), stream);
            stream.Write(' ');
            ConsoleUtils.Dim("·", stream);
            stream.Write(' ');
        }

        ConsoleUtils.TableUrl(f.Message, stream);

        // Widths are counted, not measured from the written text, since styling helpers may add
        // escape codes that take no columns.
        var drawn = (f.ShowPrefix ? f.PrefixWidth : 0) + Math.Max(0, f.MessageWidth);
        if (f.ShowStats)
        {
            WriteStatsBlock(stream, f.IdxStr, f.QStr, f.ElapsedStr);
            drawn += f.StatsWidth;
        }

        // Trailing blanks erase anything left from a longer earlier frame.
        if (drawn < f.Budget)
            stream.Write(new string(' ', f.Budget - drawn));
    }

    // Bracketed stats block: each count carries its label ("52 indexed",
    // "4 queued") and is blank-padded to its group width so the columns stay put.
    private static void WriteStatsBlock(TextWriter err, string idxStr, string qStr, string elapsedStr)
    {
        err.Write(' ');
        ConsoleUtils.TableBorder("[ ", err);

        WriteCountCell(err, idxStr, "indexed", IndexedGroupWidth);
        err.Write(' ');
        ConsoleUtils.TableBorder("|", err);
        err.Write(' ');

        WriteCountCell(err, qStr, "queued", QueuedGroupWidth);
        err.Write(' ');
        ConsoleUtils.TableBorder("|", err);
        err.Write(' ');

        ConsoleUtils.TableId(elapsedStr, err);
        ConsoleUtils.TableBorder(" ]", err);
    }

    private static void WriteCountCell(TextWriter err, string value, string label, int groupWidth)
    {
        ConsoleUtils.TableUrl(value, err);
        err.Write(' ');
        ConsoleUtils.TableBorder(label, err);
        // Example: "52" plus "indexed" plus one space is 10, so no pad in a width of 10; "5" gets
        // one blank.
        var pad = groupWidth - value.Length - label.Length - 1;
        if (pad > 0)
            err.Write(new string(' ', pad));
    }

    // Falls back to zero if the crawler cannot report its elapsed time.
    private TimeSpan TryGetWatchElapsed()
    {
        // Any exception yields zero so a tick on the timer thread never throws.
        try { return crawler.GetWatchElapsed(); }
        catch { return TimeSpan.Zero; }
    }

    private static int TryGetConsoleWidth()
    {
        try
        {
            // Cap the line so the current URL never gets too wide to scan.
            return Math.Min(Console.WindowWidth, MaxLineWidth);
        }
        catch (IOException)
        {
            return DefaultConsoleWidth;
        }
        catch (PlatformNotSupportedException)
        {
            return DefaultConsoleWidth;
        }
    }

    // Width in text elements, so a combining sequence counts as one cell.
    private static int DisplayWidth(string text) => string.IsNullOrEmpty(text)
        ? 0
        : new System.Globalization.StringInfo(text).LengthInTextElements;

    private static string TruncateToWidth(string text, int maxWidth)
    {
        if (maxWidth <= 0) return string.Empty;
        text ??= string.Empty;
        var width = DisplayWidth(text);
        if (width <= maxWidth)
            // Pad by text-element count; PadRight would count UTF-16 code units.
            return text + new string(' ', maxWidth - width);

        // Too narrow for any text plus "...", so only dots that fit are shown.
        if (maxWidth < 3)
            return new string('.', maxWidth);

        var sb = new StringBuilder(text.Length);
        var enumerator = global::System.Globalization.StringInfo.GetTextElementEnumerator(text);
        // Keeps maxWidth minus 3 text elements, then adds the ellipsis. Example: width 10 keeps 7
        // elements.
        for (var i = 0; i < maxWidth - 3 && enumerator.MoveNext(); i++)
            sb.Append(enumerator.Current);
        sb.Append("...");
        return sb.ToString();
    }

    // One repaint's worth of layout, built from the locked snapshot and written afterwards.
    private readonly record struct Frame(
        bool ShowPrefix,
        bool ShowStats,
        string Spin,
        string TimingStr,
        string Message,
        int MessageWidth,
        string IdxStr,
        string QStr,
        string ElapsedStr,
        int PrefixWidth,
        int StatsWidth,
        int Budget);
}
