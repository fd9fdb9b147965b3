/*
 * Tells the app whether macOS uses a dark appearance and raises SystemThemeChanged when it
 * changes. The constructor registers this object as a key-value observer of the application's
 * effective appearance, ObserveValue turns those notifications into the event, and Dispose
 * unregisters the observer if registration succeeded.
 */
using System.Runtime.Versioning;
using AppKit;
using Foundation;
using Welbetor.Utils;

namespace Welbetor.Cocoa.Xplat
{
    [SupportedOSPlatform("macos13.0")]
    public sealed class ThemeProvider : NSObject, IThemeProvider
    {
        static readonly NSString EffectiveAppearanceKey = new NSString("effectiveAppearance");
        /// <summary>
        /// True only after AddObserver succeeded, so Dispose removes only an observer that was
        /// added.
        /// </summary>
        bool observing;

        public event EventHandler? SystemThemeChanged;

        public ThemeProvider()
        {
            try
            {
                NSApplication.SharedApplication.AddObserver(this, EffectiveAppearanceKey,
                    NSKeyValueObservingOptions.New, IntPtr.Zero);
                observing = true;
            }
            catch (Exception)
            {
            }
        }

        public override void ObserveValue(NSString keyPath, NSObject ofObject, NSDictionary change, IntPtr context)
        {
            // Other key paths go to the base implementation so unrelated observations are not
            // swallowed.
            if (keyPath == EffectiveAppearanceKey)
                SystemThemeChanged?.Invoke(this, EventArgs.Empty);
            else
                base.ObserveValue(keyPath, ofObject, change, context);
        }

        public bool GetSystemThemeIsDark()
        {
            try
            {
                var appearanceName = NSApplication.SharedApplication.EffectiveAppearance?.Name;
                // Any appearance name containing "Dark" in any case counts, such as
                // NSAppearanceNameDarkAqua; a missing appearance or an error gives light.
                return appearanceName != null && appearanceName.Contains("Dark", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (observing)
            {
                try
                {
                    NSApplication.SharedApplication.RemoveObserver(this, EffectiveAppearanceKey);
                }
                catch
                {
                }
                observing = false;
            }
            base.Dispose(disposing);
        }
    }
}
