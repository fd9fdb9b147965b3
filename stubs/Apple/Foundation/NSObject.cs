// Stand-in for Apple's Foundation NSObject: a plain managed base class. Main-thread calls go to the
// GTK main loop; key-value observing is accepted and never fires.
using AppleStubs.Native;

namespace Foundation;

public class NSObject : IDisposable
{
    protected NSObject()
    {
    }

    /// <summary>Queues the action on the main loop and returns at once.</summary>
    public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

    /// <summary>Runs the action on the main loop and waits for it.</summary>
    public void InvokeOnMainThread(Action action) => MainLoop.Invoke(action);

    /// <summary>Accepted and kept nowhere: nothing here changes under an observer.</summary>
    public void AddObserver(NSObject observer, NSString keyPath, NSKeyValueObservingOptions options, IntPtr context)
    {
    }

    public void RemoveObserver(NSObject observer, NSString keyPath)
    {
    }

    public virtual void ObserveValue(NSString keyPath, NSObject ofObject, NSDictionary change, IntPtr context)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
