/*
 * Declares the handler signature for debug log events: a sender plus DebugLogEventArgs.
 */
namespace Welbetor.Events;

public delegate void DebugLogUpdatedEventHandler(object sender, DebugLogEventArgs ev);
