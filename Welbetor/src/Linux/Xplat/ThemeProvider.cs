/*
 * Exposes the desktop's light or dark preference through libadwaita's default StyleManager, and
 * raises SystemThemeChanged when its dark property changes. The constructor subscribes to the
 * manager's notify signal, and Dispose unsubscribes once, guarded by the disposed flag. Any
 * failure to obtain the manager, or to read Dark, yields a light theme (false).
 */
using System;
using Welbetor.Utils;
using Adw;

namespace Welbetor.Linux.Xplat;

public class ThemeProvider : IThemeProvider, IDisposable
{
    public event EventHandler? SystemThemeChanged;

    private StyleManager? styleManager;
    private bool disposed = false;

    public ThemeProvider()
    {
        try
        {
            styleManager = Adw.StyleManager.GetDefault();
            if (styleManager != null)
            {
                styleManager.OnNotify += OnStyleManagerNotify;
            }
        }
        catch (Exception)
        {
            // If initialization fails, leave styleManager as null
        }
    }

    public bool GetSystemThemeIsDark()
    {
        try
        {
            return styleManager?.Dark ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void OnStyleManagerNotify(GObject.Object sender, GObject.Object.NotifySignalArgs args)
    {
        // Only fire event when the dark property actually changes
        if (args.Pspec.GetName() == "dark")
        {
            SystemThemeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        if (!disposed)
        {
            if (styleManager != null)
            {
                // Detaching the handler stops the shared default manager from keeping this
                // instance alive and calling into it after disposal.
                styleManager.OnNotify -= OnStyleManagerNotify;
            }
            disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
