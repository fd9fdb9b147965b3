/*
 * Broadcasts processing overlay changes through one shared ProcessingOverlay instance: Update
 * packs a message and an active flag into one argument object and raises Updated with it. Handlers
 * therefore get both values in a single call, and with no subscribers nothing happens.
 */
namespace Welbetor.Events;
using System;

public delegate void ProcessingOverlayEventHandler(object sender, ProcessingOverlayEventArgs ev);

public class ProcessingOverlay
{
    private static readonly ProcessingOverlay SingletonInstance = new();

    public static ProcessingOverlay Instance => SingletonInstance;

    public void Update(string message, bool active)
    {
        var eva = new ProcessingOverlayEventArgs(message, active);
        OnUpdated(eva);
    }

    public event ProcessingOverlayEventHandler Updated;

    protected virtual void OnUpdated(ProcessingOverlayEventArgs eva)
    {
        Updated?.Invoke(this, eva);
    }
}

public class ProcessingOverlayEventArgs : EventArgs
{
    public ProcessingOverlayEventArgs(string message, bool active)
    {
        Message = message;
        Active = active;
    }

    public string Message { get; set; }

    public bool Active { get; set; }

    public override string ToString()
    {
        // The flag comes before the message: Active true with Message "Saving" gives "{ True
        // Saving }".
        return $"{{ {Active} {Message} }}";
    }
}
