/*
 * Configures the app's main WinUI window through MAUI window events. Init subscribes to Created,
 * Activated and SizeChanged, and does nothing if no window exists. Creation positions the native
 * window and captures its AppWindow, which title-bar coloring needs. Activation then re-applies
 * the title and the button colors. Each size change flips the Blazor web view's bottom margin.
 */
using Welbetor.Events;
using Welbetor.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using WinUIEx;

namespace Welbetor.Maui.Xplat
{
    public class WindowInitiator : Utils.IWindowInitiator
    {
        /// <summary>
        /// Stays null until WindowCreated runs; ThemeUpdate does nothing while it is null.
        /// </summary>
        private AppWindow appWindow = null;
        private Microsoft.UI.Xaml.Window nativeWindow = null;
        private Microsoft.Maui.Controls.Window mauiWindow = null;

        private void WindowActivated(object sender, EventArgs e)
        {
            // This MUST have, no idea why
            this.mauiWindow.Title = "WelbeTor";
            // Passes null event args, since ThemeUpdate reads only Options.Instance.
            ThemeUpdate(new object(), null);
        }

        private void WindowCreated(object sender, EventArgs args)
        {
            // Takes the platform view of the application's first window and casts it to a WinUI
            // window.
            this.nativeWindow = (Microsoft.UI.Xaml.Window)Microsoft.Maui.Controls.Application.Current?.Windows[0].Handler.PlatformView;
            if (this.nativeWindow == null)
            {
                return;
            }
            var pos = new PointInt32(50, 50);
            this.nativeWindow.MoveAndResize(pos.X, pos.Y, 1152, 720);

            // Resolves the AppWindow from the native window handle, so that the title bar can be
            // reached.
            AppWindow appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(this.nativeWindow.GetWindowHandle()));
            this.appWindow = appWindow;
        }

        private void WindowSizeChanged(object sender, EventArgs args)
        {
            // The sender must be a MAUI window, but the page is taken from the stored mauiWindow.
            if (sender is not Microsoft.Maui.Controls.Window window)
            {
                return;
            }
            if (this.mauiWindow?.Page is not MainPage page)
            {
                return;
            }
            var webview = page.GetBlazorWebView();
            if (webview is null)
            {
                return;
            }
            // Alternates the bottom margin on every resize: 0 becomes -1, and the next resize
            // turns -1 back to 0.
            int bottom = webview.Margin.Bottom == 0 ? -1 : 0;
            webview.Margin = new Microsoft.Maui.Thickness(0, 0, 0, bottom);
        }

        private void ThemeUpdate(object sender, OptionEventArgs eva)
        {
            if (appWindow == null)
            {
                return;
            }
            ColorizeTitleBarButtons(Options.Instance.DarkMode);
        }

        /// <summary>
        /// Applies the same fixed colors to the caption buttons and the inactive title bar.
        /// </summary>
        private void ColorizeTitleBarButtons(bool darkMode)
        {
            AppWindowTitleBar titleBar = appWindow.TitleBar;

            Windows.UI.Color Black = Windows.UI.Color.FromArgb(255, 20, 20, 20);
            Windows.UI.Color Salmon = Windows.UI.Color.FromArgb(255, 30, 42, 51);
            Windows.UI.Color Blue = Windows.UI.Color.FromArgb(255, 1, 159, 182);
            Windows.UI.Color BackgroundHighLight = Black;
            Windows.UI.Color Foreground = Microsoft.UI.Colors.White;
            Windows.UI.Color ForegroundInactive = Microsoft.UI.Colors.Gray;

            titleBar.ButtonForegroundColor = Foreground;
            titleBar.ButtonBackgroundColor = Salmon;

            titleBar.ButtonHoverForegroundColor = Foreground;
            titleBar.ButtonHoverBackgroundColor = Blue;

            titleBar.ButtonPressedForegroundColor = ForegroundInactive;
            titleBar.ButtonPressedBackgroundColor = BackgroundHighLight;

            titleBar.InactiveForegroundColor = ForegroundInactive;
            titleBar.InactiveBackgroundColor = Salmon;

            titleBar.ButtonInactiveForegroundColor = ForegroundInactive;
            titleBar.ButtonInactiveBackgroundColor = Salmon;
        }

        public void Init()
        {
            this.mauiWindow = App.GetWindow();
            // When App.GetWindow returns null, no handlers are attached and the window keeps its
            // defaults.
            if (mauiWindow is null)
            {
                return;
            }
            mauiWindow.Created += WindowCreated;
            mauiWindow.Activated += WindowActivated;
            mauiWindow.SizeChanged += WindowSizeChanged;
        }
    }
}
