// Not a stand-in itself: the GTK main loop as the stand-ins' "main thread". Work from any thread is
// queued on it with g_idle_add, and a SynchronizationContext posts there the same way.
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace AppleStubs.Native;

internal static unsafe class MainLoop
{
    private static int mainThreadId = -1;

    /// <summary>The thread that initialised GTK; only it may touch GTK.</summary>
    public static bool IsMainThread => Environment.CurrentManagedThreadId == mainThreadId;

    /// <summary>Initialises GTK on the calling thread and makes it the main thread.</summary>
    public static void Init()
    {
        if (mainThreadId != -1)
        {
            return;
        }

        if (Interop.gtk_init_check(IntPtr.Zero, IntPtr.Zero) == 0)
        {
            throw new InvalidOperationException("GTK could not be initialised: no display (is DISPLAY or WAYLAND_DISPLAY set?).");
        }

        mainThreadId = Environment.CurrentManagedThreadId;
        SynchronizationContext.SetSynchronizationContext(new GtkSynchronizationContext());
    }

    /// <summary>Queues the action on the main loop, even when called from the main thread.</summary>
    public static void Post(Action action)
    {
        IntPtr data = GCHandle.ToIntPtr(GCHandle.Alloc(action));
        // G_PRIORITY_DEFAULT, so queued work is not starved by redraws.
        Interop.g_idle_add_full(0, &RunPosted, data, IntPtr.Zero);
    }

    /// <summary>Runs the action on the main thread and waits for it; inline when already there.</summary>
    public static void Invoke(Action action)
    {
        if (IsMainThread)
        {
            action();
            return;
        }

        ExceptionDispatchInfo? failure = null;
        using ManualResetEventSlim done = new();
        Post(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        failure?.Throw();
    }

    /// <summary>Runs a callback that native code made; an exception must not cross back into C.</summary>
    public static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Unhandled exception on the main loop: " + ex);
        }
    }

    [UnmanagedCallersOnly]
    private static int RunPosted(IntPtr data)
    {
        GCHandle handle = GCHandle.FromIntPtr(data);
        Action action = (Action)handle.Target!;
        handle.Free();
        Guard(action);
        return 0; // G_SOURCE_REMOVE: run once
    }

    private sealed class GtkSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => MainLoop.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }
}
