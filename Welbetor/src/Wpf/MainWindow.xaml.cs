/*
 * Hosts the Blazor UI inside a custom-chromed WPF window and paints its title bar to match the app
 * theme. The constructor fixes the working directory and gives the web view the provider App
 * stored in Resources. It then mounts Routes, runs the window initiator and paints the current
 * theme. From then on, each SystemThemeChanged event repaints the title bar background, button
 * styles and title text until OnClosed unsubscribes. The minimize, maximize and close handlers
 * stand in for the standard caption buttons.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Welbetor.Utils;
using Welbetor.Wpf.Xplat;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Welbetor;
using Welbetor.ViewModels;

namespace Welbetor.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hex strings turned into brushes by Scb; each theme has a background, a foreground for text
    /// and button glyphs, and a hover fill.
    /// </summary>
    private static readonly string DarkModeBackground = "#1a1a1a";
    private static readonly string DarkModeForeground = "#e0e0e0";
    private static readonly string DarkModeButtonHover = "#2a2a2a";
    
    private static readonly string LightModeBackground = "#f0f0f0";
    private static readonly string LightModeForeground = "#1a1a1a";
    private static readonly string LightModeButtonHover = "#e0e0e0";
    
    /// <summary>
    /// Used only by the close style's hover trigger, the same in both themes.
    /// </summary>
    private static readonly string CloseButtonHoverBackground = "#e81123";
    private static readonly string CloseButtonHoverForeground = "#ffffff";
    
    public MainWindow()
    {
        InitializeComponent();

        // Loads relative paths from the assembly's folder rather than the launch folder; if
        // Location is empty, no directory results and the current one is left unchanged.
        string? baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (!string.IsNullOrEmpty(baseDir))
        {
            Directory.SetCurrentDirectory(baseDir);
        }

        // The assignment runs only on Windows 10 build 19041 or later; elsewhere
        // RGD.RenderGetDelegate keeps whatever value it already has.
        if (OperatingSystem.IsWindows() && OperatingSystem.IsOSPlatformVersionAtLeast("Windows", 10, 0, 19041))
        {
            RGD.RenderGetDelegate = RG.RenderGetWrapper;
        }

        // Relies on App.OnStartup having stored the provider under "services" before this window
        // was created; the web view resolves component dependencies from it.
        blazorWebView.Services = (IServiceProvider)System.Windows.Application.Current.Resources["services"];

        // Routes becomes the root of all Blazor rendering, placed in the page element matching
        // "#app".
        blazorWebView.RootComponents.Add(new RootComponent
        {
            Selector = "#app",
            ComponentType = typeof(Routes)
        });

        var windowInitiator = ServiceHelper.Default?.GetService<IWindowInitiator>();
        if (windowInitiator != null)
        {
            windowInitiator.Init();
        }

        Welbetor.ViewModels.Options.SystemThemeChanged += OnThemeChanged;
        // Paints the initial theme directly, since no change event has fired yet.
        UpdateTitleBarTheme();
    }

    private static SolidColorBrush Scb(string hexColor)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor));
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Use Dispatcher to ensure UI updates happen on the UI thread
        Dispatcher.Invoke(() =>
        {
            UpdateTitleBarTheme();
        });
    }

    /// <summary>
    /// Reads the theme flag once so background, buttons and text all use the same mode; does
    /// nothing if the XAML has no element named TitleBar.
    /// </summary>
    private void UpdateTitleBarTheme()
    {
        bool isDark = Options.Instance.IsDarkMode;

        var titlebar = this.FindName("TitleBar") as Grid;
        if (titlebar == null)
            return;

        titlebar.Background = Scb(isDark ? DarkModeBackground : LightModeBackground);
        UpdateButtonStyles(isDark, titlebar);
        UpdateTitleBarForeground(isDark, titlebar);
    }

    private void UpdateButtonStyles(bool isDark, Grid titlebar)
    {
        string hoverColor = isDark ? DarkModeButtonHover : LightModeButtonHover;
        string buttonForeground = isDark ? DarkModeForeground : LightModeForeground;

        var buttonForegroundBrush = Scb(buttonForeground);
        var hoverBrush = Scb(hoverColor);

        // A new Style is built on each theme change rather than edited in place, because a style
        // in use is sealed and cannot be changed.
        var buttonStyle = new Style(typeof(Button));
        buttonStyle.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        buttonStyle.Setters.Add(new Setter(ForegroundProperty, buttonForegroundBrush));
        buttonStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));

        // Create a simple template that preserves content alignment
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        // The Border takes its fill from the button's own Background, so the style setter and the
        // IsMouseOver trigger, which both set Background, actually show; without this binding the
        // template would ignore them.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") 
        { 
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) 
        });
        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(contentPresenter);
        template.VisualTree = border;
        
        buttonStyle.Setters.Add(new Setter(TemplateProperty, template));

        // Use triggers instead of Template.Triggers
        var trigger = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(BackgroundProperty, hoverBrush));
        buttonStyle.Triggers.Add(trigger);

        // Based on buttonStyle, so it inherits the template and transparent default, and its own
        // trigger overrides the hover background and foreground.
        var closeButtonStyle = new Style(typeof(Button), buttonStyle);
        var closeTrigger = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
        closeTrigger.Setters.Add(new Setter(BackgroundProperty, Scb(CloseButtonHoverBackground)));
        closeTrigger.Setters.Add(new Setter(ForegroundProperty, Scb(CloseButtonHoverForeground)));
        closeButtonStyle.Triggers.Add(closeTrigger);

        // Update all buttons in titlebar
        foreach (var child in titlebar.Children)
        {
            if (child is StackPanel buttonPanel)
            {
                // Counts only Button children and restarts for each panel: in a panel of three
                // buttons, positions 0 and 1 get buttonStyle and position 2 gets closeButtonStyle.
                int buttonCount = 0;
                foreach (var button in buttonPanel.Children)
                {
                    if (button is Button btn)
                    {
                        btn.Style = buttonCount == 2 ? closeButtonStyle : buttonStyle;
                        buttonCount++;
                    }
                }
            }
        }
    }

    private void UpdateTitleBarForeground(bool isDark, Grid titlebar)
    {
        var foregroundBrush = Scb(isDark ? DarkModeForeground : LightModeForeground);
        
        // Only the title bar's first child is treated as the text panel; if it is not a
        // StackPanel, the text keeps its previous colour.
        if (titlebar.Children.Count > 0 && titlebar.Children[0] is StackPanel textPanel)
        {
            foreach (var child in textPanel.Children)
            {
                if (child is TextBlock textBlock)
                {
                    textBlock.Foreground = foregroundBrush;
                }
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The event is static, so without this the window would stay reachable from it after
        // closing.
        Welbetor.ViewModels.Options.SystemThemeChanged -= OnThemeChanged;
        base.OnClosed(e);
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        // Maximized goes to Normal; any other state, Normal or Minimized, goes to Maximized.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
