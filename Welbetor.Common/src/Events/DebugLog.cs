/*
 * Sends debug messages to subscribers through a shared instance. Update builds the args from a
 * message and an optional timing, then raises Updated synchronously.
 */
using Welbetor.ViewModels;

namespace Welbetor.Events;

public class DebugLog
{
    public DebugLog()
    {
    }

    public static DebugLog Instance => SingletonInstance;

    private static readonly DebugLog SingletonInstance = new DebugLog();

    public event DebugLogUpdatedEventHandler? Updated;

    public void Update(string message, long timing = 0)
    {
        var eva = new DebugLogEventArgs(message, timing);

        OnUpdated(eva);
    }

    protected virtual void OnUpdated(DebugLogEventArgs eva)
    {
        Updated?.Invoke(this, eva);
    }
}

public class DebugLogEventArgs(string message, long timing = 0) : EventArgs
{
    public string Message { get; set; } = message;

    public long Timing { get; set; } = timing;

    public override string ToString()
    {
        // The doubled braces are escapes inside the interpolation, so timing 250 with message load
        // renders as { 250 load }.
        return $"{{ {Timing} {Message} }}";
    }
}
