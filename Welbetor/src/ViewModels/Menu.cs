/*
 * Tracks which section of the app the current address belongs to and rebuilds the navigation menu
 * from it. UpdateMenuItems reads the first path segment to pick a section, records the path in a
 * newest-first history, takes the project id from the third path segment, and then rebuilds both
 * item lists with their links, active, enabled and alternate flags. TrimHistory drops the two
 * newest history entries, so it affects the Back link the next rebuild produces. MenuItem holds
 * one entry's display data, and its ItemClasses turns the flags into a CSS class string.
 */
using Welbetor.ViewModels;
using Microsoft.AspNetCore.Components;
using System.Net;
/// <summary>
/// View models store data state and respond to events.
/// </summary>
namespace Welbetor.ViewModels
{
    /// <summary>
    /// Menu state container.
    /// </summary>
    public class Menu
    {
        /// <summary>
        /// Cleared and refilled by each UpdateMenuItems call, in the order Back, Projects, Crawler,
        /// Reports, Interrogator.
        /// </summary>
        public List<MenuItem> PrimaryItems { get; set; } = [];

        /// <summary>
        /// Cleared and refilled by each UpdateMenuItems call; it holds only the Options item.
        /// </summary>
        public List<MenuItem> SecondaryItems { get; set; } = [];

        /// <summary>
        /// Visited absolute paths with the newest at index 0; index 1 is what the Back item links
        /// to.
        /// </summary>
        private readonly List<string> History = [];

        /// <summary>
        /// Constructor that handles creating internal data elements.
        /// </summary>
        public Menu() {}

        /// <summary>
        /// Removes the two newest entries, or empties a shorter history; for example, [/c, /b, /a]
        /// becomes [/a].
        /// </summary>
        public void TrimHistory()
        {
            if (History.Count >= 2)
            {
                History.RemoveRange(0, 2);
            }
            else
            {
                History.Clear();
            }
        }

        /// <summary>
        /// Update menu items given the uri of the user's navigation cursor.
        /// </summary>
        /// <param name="navigationManager"></param>
        public void UpdateMenuItems(NavigationManager navigationManager)
        {
            MenuNavigationType navType = MenuNavigationType.Projects;

            Uri uri = new(navigationManager.Uri);
            string absolutePath = uri.AbsolutePath;

            // Picks the section from the first path segment: "/crawler/5/" trims to "crawler/5"
            // and yields "crawler", while "/" trims to "" and selects Projects.
            switch (absolutePath.Trim('/').Split("/").FirstOrDefault() ?? "") {
                case "":
                    navType = MenuNavigationType.Projects;
                    break;
                case "options":
                    navType = MenuNavigationType.Options;
                    break;
                // Paths under /api/ count as the Options section; navOptionsActive below marks
                // them with the alternate flag.
                case "api":
                    navType = MenuNavigationType.Options;
                    break;
                case "search":
                    navType = MenuNavigationType.Search;
                    break;
                case "crawler":
                    navType = MenuNavigationType.Crawler;
                    break;
                case "reports":
                    navType = MenuNavigationType.Reports;
                    break;

                default:
                    navType = MenuNavigationType.Projects;
                    break;
            }

            // Reaching the project list starts the history again, so Back is disabled there.
            if (navType == MenuNavigationType.Projects)
            {
                History.Clear();
            }

            // Adds the path only when it differs from the newest entry, so reloading the same page
            // does not stack duplicates that would make Back point at the current page.
            if (History.Count == 0 || (History.Count > 0 && History[0] != absolutePath))
            {
                History.Insert(0, absolutePath);
            }

            bool isProject = (navType == MenuNavigationType.Crawler || navType == MenuNavigationType.Search || navType == MenuNavigationType.Resource || navType == MenuNavigationType.Reports);
            // Splitting on "/" keeps a leading empty element: "/crawler/5/" gives ["", "crawler",
            // "5", ""], so index 2 is the project id, while "/crawler" has only 2 elements and
            // keeps the id at "0".
            List<string> components = absolutePath.Split("/").ToList();
            string projectId = "0";
            if (isProject == true && components.Count > 2)
            {
                projectId = components[2];
            }
            // "/search/5/resource/..." splits to ["", "search", "5", "resource", ...], so
            // "resource" at index 3 marks the alternate state.
            bool navSearchActive = (navType == MenuNavigationType.Search && (components.IndexOf("resource") == 3));
            bool navOptionsActive = (navType == MenuNavigationType.Options && (components.IndexOf("api") == 1));
            // For example, "/reports/5/x/" splits into 5 elements and sets the alternate flag,
            // while "/reports/5/" splits into 4 and does not.
            bool navReportsActive = (navType == MenuNavigationType.Reports && (components.Count > 4));

            PrimaryItems.Clear();
            // Back links to the previous path and is enabled only when the history holds at least
            // two entries; otherwise it points at "#".
            PrimaryItems.Add(new MenuItem(MenuNavigationType.Back, "Back", (History.Count > 1 ? History[1] : "#"), WebUtility.HtmlDecode("~"), false, (History.Count > 1), false));
            PrimaryItems.Add(new MenuItem(MenuNavigationType.Projects, "Projects", "/", WebUtility.HtmlDecode("@"), (navType == MenuNavigationType.Projects), true, false));
            // Outside the project sections these links carry id "0" and are disabled.
            PrimaryItems.Add(new MenuItem(MenuNavigationType.Crawler, "Crawler", String.Format("/crawler/{0}/", projectId), WebUtility.HtmlDecode(")"), (navType == MenuNavigationType.Crawler), isProject, false));
            PrimaryItems.Add(new MenuItem(MenuNavigationType.Reports, "Reports", String.Format("/reports/{0}/", projectId), WebUtility.HtmlDecode("g"), (navType == MenuNavigationType.Reports), isProject, navReportsActive));
            PrimaryItems.Add(new MenuItem(MenuNavigationType.Search, "Interrogator", String.Format("/search/{0}/", projectId), WebUtility.HtmlDecode("%"), (navType == MenuNavigationType.Search), isProject, navSearchActive));

            // Options stays disabled anywhere under /subscribe/.
            bool itemEnabled = !absolutePath.StartsWith("/subscribe/");
            SecondaryItems.Clear();
            SecondaryItems.Add(new MenuItem(MenuNavigationType.Options, "Options", "/options/", WebUtility.HtmlDecode("*"), (navType == MenuNavigationType.Options), itemEnabled, navOptionsActive));
        }
    }

    public class MenuItem
    {
        public MenuItem(MenuNavigationType type, string title, string url, string icon, bool active, bool enabled, bool alt)
        {
            NavigationType = type;
            Title = title;
            Url = url;
            Icon = icon;
            Active = active;
            Enabled = enabled;
            Alt = alt;
        }

        public MenuNavigationType NavigationType { get; private set; } = MenuNavigationType.Unknown;
        public string Title { get; private set; } = string.Empty;
        public string Url { get; private set; } = "#";
        public string Icon { get; private set; } = string.Empty;
        public bool Active { get; private set; } = false;
        public bool Enabled { get; private set; } = false;
        public bool Alt { get; private set; } = false;

        /// <summary>
        /// Active and Alt only matter when enabled: enabled, active and not alt gives
        /// "navigation__option enabled active", while any disabled item gives "navigation__option
        /// disabled".
        /// </summary>
        public string ItemClasses
        {
            get
            {
                List<string> classes = ["navigation__option"];

                if (Enabled == true)
                {
                    classes.Add("enabled");
                    if (Active == true)
                    {
                        classes.Add("active");
                    }
                    if (Alt == true)
                    {
                        classes.Add("alt");
                    }
                }
                else
                {
                    classes.Add("disabled");
                }

                return String.Join(' ', classes);
            }
        }
    }
}
