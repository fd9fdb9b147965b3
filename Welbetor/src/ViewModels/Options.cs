using System.Text.Json;
/// <summary>
/// View models store data state and respond to events.
/// </summary>
namespace Welbetor.ViewModels
{
    /// <summary>
    /// Application options form bridge.
    /// </summary>
    public class Options
    {
        private const double CrawlDelayDefault = 0.0;
        private const double NetworkTimoutDefault = 15.0;
        private const DarkModeOption DarkModeDefault = DarkModeOption.System;
        private const bool SendCrashDataDefault = true;
        private static Welbetor.Utils.IThemeProvider? themeProvider;
        /// <summary>
        /// Created on first use of the type; its constructor reads the options database.
        /// </summary>
        private static readonly Options SingletonInstance = new();
        
        /// <summary>
        /// Constructor that handles creating internal data elements.
        /// </summary>
        public Options()
        {
            LoadConfiguration();
        }

        /// <summary>
        /// Public singleton instance of Options for use in components.
        /// </summary>
        public static Options Instance
        {
            get { return Options.SingletonInstance; }
        }

        /// <summary>
        /// Dark, light, or as the system is (System).
        /// </summary>
        public DarkModeOption DarkMode { get; set; }

        /// <summary>
        /// Whether crash summaries go to the maker.
        /// </summary>
        public bool SendCrashData { get; set; } = SendCrashDataDefault;

        /// <summary>
        /// Whether pages are drawn dark now: chosen so, or following a system that is dark.
        /// </summary>
        public bool IsDarkMode => DarkMode == DarkModeOption.Dark
            || (DarkMode == DarkModeOption.System && (themeProvider?.GetSystemThemeIsDark() ?? false));

        /// <summary>
        /// The host's view of the system theme, which System follows.
        /// </summary>
        public static void SetThemeProvider(Welbetor.Utils.IThemeProvider provider)
        {
            themeProvider = provider;
        }

        /// <summary>
        /// Save options settings to the disk and in-memory.
        /// </summary>
        public async Task SaveConfiguration()
        {
            Models.Options dbOption = new ();
            Models.Option option = await dbOption.GetOrCreate("DarkMode");
            // The value is stored as the option's name, which Enum.TryParse reads back on load.
            await option.UpdateValue(DarkMode.ToString());
            Models.Option crashOption = await dbOption.GetOrCreate("SendCrashData");
            await crashOption.UpdateValue(SendCrashData.ToString());

            await LoadConfiguration();
        }

        /// <summary>
        /// Reload options from the internal database.
        /// </summary>
        public void Refresh()
        {
            LoadConfiguration();
        }

        /// <summary>
        /// Display object as a placeholder string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{{ settings }}";
        }


        /// <summary>
        /// Reload options from the internal database.
        /// </summary>
        private async Task LoadConfiguration()
        {
            Models.Options dbOption = new ();
            List<Models.Option> options = await dbOption.All();
            Dictionary<string, string> dictionary = [];

            foreach (Models.Option item in options)
            {
                // Dictionary.Add throws if two stored options share a key.
                dictionary.Add(item.Key, item.Value);
            }

            // A missing, empty or unknown DarkMode setting falls back to the default, following the
            // system.
            if (dictionary.ContainsKey("DarkMode") && Enum.TryParse(dictionary["DarkMode"], out DarkModeOption darkMode))
            {
                this.DarkMode = darkMode;
            }
            else
            {
                this.DarkMode = DarkModeDefault;
            }

            this.SendCrashData = dictionary.TryGetValue("SendCrashData", out string? sendCrashData) && bool.TryParse(sendCrashData, out bool send)
                ? send
                : SendCrashDataDefault;
        }
    }
}
