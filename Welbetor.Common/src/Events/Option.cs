/*
 * Shared hub for option changes: callers pass args to Update on the single Instance, which raises
 * Updated, or does nothing when nobody subscribed.
 */
using System;

namespace Welbetor.Events;

public class Option
{
    public event OptionUpdatedEventHandler? Updated;

    private static readonly Option SingletonInstance = new();
    public static Option Instance => SingletonInstance;

    public void Update(OptionEventArgs eva)
    {
        OnUpdated(eva);
    }

    protected virtual void OnUpdated(OptionEventArgs eva) => Updated?.Invoke(this, eva);
}

public class OptionEventArgs : System.EventArgs
{
}
