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
        private const bool DarkModeDefault = true;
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
        /// Whether the user has enabled dark mode (true) or not (false).
        /// </summary>
        public bool DarkMode { get; set; }

        /// <summary>
        /// Save options settings to the disk and in-memory.
        /// </summary>
        public async Task SaveConfiguration()
        {
            Models.Options dbOption = new ();
            Models.Option option = await dbOption.GetOrCreate("DarkMode");
            // The value is stored as "True" or "False", which Convert.ToBoolean reads back on
            // load.
            await option.UpdateValue(DarkMode.ToString());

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

            // A missing or empty DarkMode setting falls back to the default, dark mode on.
            if (dictionary.ContainsKey("DarkMode") && dictionary["DarkMode"] != "")
            {
                // Convert.ToBoolean throws FormatException for anything other than "true" or
                // "false" in any case.
                this.DarkMode = Convert.ToBoolean(dictionary["DarkMode"]?.ToString());
            }
            else
            {
                this.DarkMode = DarkModeDefault;
            }
        }
    }
}
