/*
 * Provides one shared Option instance whose Update raises Updated, passing the given arguments
 * unchanged to the subscribed handlers; the arguments carry no data.
 */
namespace Welbetor.Events;
using System;

public delegate void OptionUpdatedEventHandler(object sender, OptionEventArgs eva);

public class Option
{
    private static readonly Option SingletonInstance = new();

    public static Option Instance => SingletonInstance;

    public void Update(OptionEventArgs eva)
    {
        OnUpdated(eva);
    }

    public event OptionUpdatedEventHandler Updated;

    protected virtual void OnUpdated(OptionEventArgs eva)
    {
        // With no subscribers the null-conditional call does nothing.
        Updated?.Invoke(this, eva);
    }
}

public class OptionEventArgs : EventArgs
{
    public OptionEventArgs() {}
}
