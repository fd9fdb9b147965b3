/*
 * Raises Updated on a shared instance whenever a caller hands Update a DevtoolsEventArgs. The args
 * carry no data, so the event itself is the whole signal.
 */
using Welbetor.ViewModels;

namespace Welbetor.Events;

public class Devtools
{
    public Devtools()
    {
    }

    public static Devtools Instance => SingletonInstance;

    private static readonly Devtools SingletonInstance = new Devtools();

    public event DevtoolsUpdatedEventHandler? Updated;

    public void Update(DevtoolsEventArgs eva)
    {
        OnUpdated(eva);
    }

    protected virtual void OnUpdated(DevtoolsEventArgs eva)
    {
        Updated?.Invoke(this, eva);
    }
}

public class DevtoolsEventArgs : EventArgs
{
    public DevtoolsEventArgs()
    {
    }
}
