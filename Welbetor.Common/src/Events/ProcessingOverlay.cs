/*
 * Relays overlay state through one shared Instance: Update wraps a message and active flag in new
 * event args and raises Updated, skipped without handlers.
 */
using System;

namespace Welbetor.Events;

public class ProcessingOverlay
{
    public event ProcessingOverlayEventHandler? Updated;

    private static readonly ProcessingOverlay SingletonInstance = new();
    public static ProcessingOverlay Instance => SingletonInstance;

    public void Update(string message, bool active)
    {
        ProcessingOverlayEventArgs args = new(message, active);
        OnUpdated(args);
    }

    protected virtual void OnUpdated(ProcessingOverlayEventArgs eva) => Updated?.Invoke(this, eva);
}

public class ProcessingOverlayEventArgs(string message, bool active) : System.EventArgs
{
    public string Message { get; set; } = message;
    public bool Active { get; set; } = active;

    public override string ToString()
    {
        // Doubled braces are escapes here, so active true with message Saving gives { True Saving
        // }.
        return $"{{ {Active} {Message} }}";
    }
}
