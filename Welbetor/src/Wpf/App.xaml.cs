/*
 * Starts the WPF app: it first makes sure only one copy runs, then puts configuration, view models
 * and platform services into one container of singletons. It publishes the built provider through
 * ServiceHelper.Default and the "services" application resource, and only then creates MainWindow,
 * whose constructor reads both.
 */
using System.Threading;
using System.Windows;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Welbetor.Wpf.Xplat;

namespace Welbetor.Wpf
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Kept in a static field so the named mutex stays referenced for the whole life of this
        /// process.
        /// </summary>
        private static System.Threading.Mutex mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before base.OnStartup and any service setup, so a second copy exits before
            // building anything.
            EnforceSingleInstance();

            base.OnStartup(e);

            var services = new ServiceCollection();

            services.AddWpfBlazorWebView();
            services.AddBlazorWebViewDeveloperTools();

            IConfigurationRoot config = Settings.GetConfiguration();

            services.AddSingleton<IConfiguration>(config);

            services.AddSingleton<ApiCrawlsForm>();
            services.AddSingleton<ApiProjectsForm>();
            services.AddSingleton<ApiResourcesForm>();

            services.AddSingleton<SearchForm>();
            services.AddSingleton<FeedbackForm>();
            services.AddSingleton<LicenseValidationForm>();
            services.AddSingleton<AddProjectSettingsHeaderForm>();
            services.AddSingleton<AddProjectSettingsDisallowForm>();

            services.AddSingleton<Menu>();
            services.AddSingleton<News>();
            services.AddSingleton<Projects>();
            services.AddSingleton<Crawl>();
            services.AddSingleton<Search>();

            services.AddSingleton<IOpenInBrowser, OpenInBrowser>();
            services.AddSingleton<IFileSaveDialogue, FileSaveDialogue>();
            services.AddSingleton<INetworkStatus, NetworkStatus>();
            services.AddSingleton<IHttpHandler, HttpHandler>();
            services.AddSingleton<IWindowInitiator, WindowInitiator>();
            services.AddSingleton<IPlatform, Platform>();
            services.AddSingleton<IUserLicense, UserLicense>();
            services.AddSingleton<IRenderGetDependencies, RenderGetDependencies>();
            services.AddSingleton<IThemeProvider, ThemeProvider>();
            
            var serviceProvider = services.BuildServiceProvider();

            // Both publishing steps must come before new MainWindow(), because its constructor
            // resolves IWindowInitiator through ServiceHelper.Default and reads
            // Resources["services"].
            ServiceHelper.Default = new ServiceHelper(serviceProvider);

            Resources.Add("services", serviceProvider);

            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
        }

        private void EnforceSingleInstance()
        {
            // The out value is true only when this call created the mutex, which it then owns;
            // false means another process already holds that name.
            mutex = new Mutex(true, "WelbeTor.WPF.Windows.x64", out bool result);

            if (!result)
            {
                MessageBox.Show("WelbeTor is already running.", "Already Running",
                    MessageBoxButton.OK, MessageBoxImage.Information);

                Application.Current.Shutdown();
                // Environment.Exit ends the process at once, so control never returns to OnStartup
                // to build services or open a second window.
                System.Environment.Exit(0);
                return;
            }
        }
    }
}
