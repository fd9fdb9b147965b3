/*
 * Runs Blazor work items on the Cocoa main thread and returns a task that completes when each item
 * finishes. Each overload checks whether the caller is already on the main thread: if so, the item
 * starts at once; otherwise it is queued with BeginInvokeOnMainThread. Queued items, and every
 * async item, report exceptions through the returned task rather than throwing them. The two async
 * overloads share Post, and their lambdas record the outcome in a TaskCompletionSource.
 */
using System;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Microsoft.AspNetCore.Components;

namespace WebKitCocoa;

/// <summary>
/// A Dispatcher that pumps the Cocoa main run loop. Blazor work items are
/// posted to the main queue and run when AppKit gets around to them...
/// </summary>
internal sealed class MainQueueDispatcher : Dispatcher
{
    public override bool CheckAccess()
    {
        return NSThread.IsMain;
    }

    public override Task InvokeAsync(Action workItem)
    {
        if (CheckAccess())
        {
            // On the main thread the item runs inline, so any exception it throws reaches the
            // caller directly instead of landing in the returned task.
            workItem();
            return Task.CompletedTask;
        }

        TaskCompletionSource tcs = new();

        NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            try
            {
                workItem();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    public override Task InvokeAsync(Func<Task> workItem)
    {
        TaskCompletionSource tcs = new();
        // Even on the main thread, this returns once the item reaches its first incomplete await,
        // and tcs completes only when the awaited work ends.
        Post(async () =>
        {
            try
            {
                await workItem();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem)
    {
        if (CheckAccess())
        {
            return Task.FromResult(workItem());
        }

        TaskCompletionSource<TResult> tcs = new();

        NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            try
            {
                tcs.SetResult(workItem());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem)
    {
        TaskCompletionSource<TResult> tcs = new();
        Post(async () =>
        {
            try
            {
                tcs.SetResult(await workItem());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    private static void Post(Func<Task> work)
    {
        if (NSThread.IsMain)
        {
            work(); // intentionally not awaited - completion is reported through the caller's task
            return;
        }

        // The queued callback returns as soon as the async work yields, so the main queue never
        // blocks waiting for it.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(() => work());
    }
}
