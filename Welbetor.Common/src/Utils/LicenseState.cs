/*
 * Shared static event; RaiseChanged notifies subscribers with a null sender.
 */
using System;

namespace Welbetor.Utils;

public static class LicenseState
{
    public static event EventHandler? Changed;

    public static void RaiseChanged() => Changed?.Invoke(null, EventArgs.Empty);
}
