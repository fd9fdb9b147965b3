/*
 * Renders a project's reports page as a Blazor component with four parts: a fixed list of core
 * report links, the project's installed HTTP plugins with delete buttons, a form that adds a
 * report from a plugin URL, and a side column listing directory plugins that can be filtered.
 * OnInitializedAsync loads the installed plugins, the project and the plugin directory, and
 * nothing is drawn until the project and its view are set. The form and each directory Launch
 * button both go through CreateReport. CreateReport accepts only an absolute URL, fetches the
 * page, requires a specific meta tag and then navigates to a route that carries the Base64-encoded
 * URL. The filter text is bound to pluginFilter, and every render runs FilterDirectory again over
 * the directory list and matches each item to an installed plugin by its source URL.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Welbetor.ViewModels;
using Welbetor.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Welbetor.Utils;
using System.Linq;

namespace Welbetor.Pages
{
    /// <summary>
    /// The int constraint means a non-numeric project segment does not match this route. The
    /// matched value binds to ProjectId.
    /// </summary>
    [Route("/reports/{ProjectId:int}/")]
    public class Reports : ComponentBase
    {
        /// <summary>
        /// Stays null until OnInitializedAsync finishes GetById. BuildRenderTree renders nothing
        /// while it is null.
        /// </summary>
        private Project project;
        /// <summary>
        /// Created in OnInitializedAsync and given the loaded project. It supplies DisplayTitle and
        /// DisplayUrl for the heading and the icon alt text.
        /// </summary>
        private ViewModels.Search view;
        /// <summary>
        /// Installed third-party plugins, sorted by lower-cased title during initialization.
        /// DeletePluginBySrc replaces it with a fresh load after each removal.
        /// </summary>
        private List<Plugin> pluginList = new List<Plugin>();
        /// <summary>
        /// Used here only to look up the project by ProjectId.
        /// </summary>
        private Models.Projects projects;
        /// <summary>
        /// Directory entries from news.RetrievePlugins, empty until that call returns. A single
        /// entry that reports a network error stands for an unreachable directory (see
        /// DirectoryOffline).
        /// </summary>
        private List<PluginItem> pluginDirectoryList = new List<PluginItem>();
        /// <summary>
        /// Backing model for the add-report form. InputText writes Url, and the submit handler
        /// reads it.
        /// </summary>
        private ReportForm newReportModel = new ReportForm();
        /// <summary>
        /// Wraps newReportModel. It is created first in OnInitializedAsync, before any await, so it
        /// exists whenever the EditForm is rendered.
        /// </summary>
        private EditContext reportForm;
        /// <summary>
        /// Starts as "" and is reset to "" by ClearPluginFilter. A non-empty value switches on the
        /// match count, the clear button and the "No plugins match" message.
        /// </summary>
        private string pluginFilter = "";

        /// <summary>
        /// Decides whether a filter term is also tried against a plugin's URL. For example,
        /// "example.com" and "/img" qualify, while "image" does not.
        /// </summary>
        private static bool IsUrlTerm(string term)
        {
            return term.Contains('/') || term.Contains('.');
        }

        /// <summary>
        /// Returns a new list on each call and is called on every render. Featured items come first
        /// in their directory order, followed by the other items ordered by lower-cased title.
        /// </summary>
        private List<PluginItem> FilterDirectory()
        {
            IEnumerable<PluginItem> matches = pluginDirectoryList;
            // Splits only on the space character and drops empty or blank pieces, so "  img   seo
            // " gives ["img", "seo"]. A filter made only of spaces gives no terms and leaves the
            // list unfiltered.
            string[] terms = pluginFilter.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (terms.Length > 0)
            {
                // Filter list — accepts multiple space-delimited terms, which are "and" matches (aka, all terms must
                // be matched) against the plugin title, synopsis, and category. Terms containing "/" or "." may
                // additionally match the plugin URL.
                matches = matches.Where(p =>
                {
                    // Title, synopsis and category are gathered into one space-joined string, so a
                    // single Contains check covers all three. string.Join treats a null field as
                    // empty.
                    ReadOnlySpan<string> searchTerms = [p.title, p.synopsis, p.category];
                    string haystack = string.Join(' ', searchTerms);
                    // Every term must be found, case-insensitively, either in the joined text or,
                    // for a URL-like term, in p.url. With the filter "seo example.com", "seo" must
                    // appear in the title, synopsis or category, while "example.com" may match the
                    // URL instead. A term like "img" is never checked against the URL.
                    return terms.All(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase) || (IsUrlTerm(term) && p.url.Contains(term, StringComparison.OrdinalIgnoreCase)));
                });
            }

            // Move featured plugins to start of the sorted directory list.
            List<PluginItem> results = matches.ToList();
            // Featured and non-featured items are placed in two passes so that featured entries
            // always lead the list.
            List<PluginItem> filteredList = new List<PluginItem>();
            // Where keeps source order, so featured items appear in the order the directory
            // returned them.
            filteredList.AddRange(results.Where(p => p.featured));
            // OrderBy is stable, so two titles that differ only in case keep their directory order
            // relative to each other.
            filteredList.AddRange(results.Where(p => !p.featured).OrderBy(p => p.title.ToLower()));
            return filteredList;
        }

        /// <summary>
        /// True only when the directory holds exactly one entry and that entry reports a network
        /// error. An empty directory counts as online and leads to the "No plugins to show" message
        /// instead.
        /// </summary>
        private bool DirectoryOffline
        {
            get
            {
                return pluginDirectoryList.Count == 1 && pluginDirectoryList[0].isNetworkError();
            }
        }
        /// <summary>
        /// Supplies the layout's main CSS class setter and the overlay used for alert dialogs.
        /// </summary>
        [CascadingParameter] Shared.MainLayout? mainLayout { get; set; }
        /// <summary>
        /// Bound from the route. It is cast to uint for the project lookup and used in every report
        /// link this page builds.
        /// </summary>
        [Parameter] public int ProjectId { get; set; }
        [Inject] private ViewModels.Search searchView { get; set; } = default!;
        /// <summary>
        /// Source of the plugin directory list loaded during initialization.
        /// </summary>
        [Inject] private News news { get; set; } = default!;
        [Inject] private ViewModels.Crawl crawlView { get; set; } = default!;
        [Inject] private Utils.IPlatform platform { get; set; } = default!;
        [Inject] private SearchForm searchForm { get; set; } = default!;
        /// <summary>
        /// Used by CreateReport to move to the report route once a URL has been verified.
        /// </summary>
        [Inject] private NavigationManager navigationManager { get; set; } = default!;
        /// <summary>
        /// Matches by plain string equality between the installed plugin's GetSrc() and the
        /// directory URL, so the match is case-sensitive and exact. For example, a URL that differs
        /// only by a trailing slash does not count as installed. Find returns the first match or
        /// null.
        /// </summary>
        private Plugin? GetInstalled(PluginItem directoryPlugin)
        {
            return pluginList.Find(p => p.GetSrc() == directoryPlugin.url);
        }

        /// <summary>
        /// Shared by the × clear button and the "Show all plugins" button. After either click the
        /// event callback re-renders the page, which shows the full directory again.
        /// </summary>
        private void ClearPluginFilter()
        {
            pluginFilter = "";
        }
        /// <summary>
        /// Load order: the form context first, then the installed plugins (sorted), the layout
        /// class, the project and its view, and finally the plugin directory.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            reportForm = new EditContext(newReportModel);
            // Loads installed third-party plugins before they are sorted below.
            pluginList = await new Models.Plugins().GetThirdPartyInstalled();
            // Sort plugins, alphabetically by title(lower case)
            pluginList = pluginList.OrderBy(p => p.GetTitle().ToLower()).ToList();
            // Tags the layout's main area with the "reports" class for this page's styling.
            mainLayout.SetMainClass("reports");
            view = new ViewModels.Search();
            projects = new Models.Projects();
            // The route's int is cast to uint for the lookup. The result decides whether
            // BuildRenderTree draws anything.
            project = await projects.GetById((uint)ProjectId);
            // Gives the view its project so that DisplayTitle and DisplayUrl can be read during
            // rendering.
            view.SetProject(project);
            // The directory is fetched last. A directory made of a single network-error item turns
            // the side column into the offline card.
            pluginDirectoryList = await news.RetrievePlugins();
            // Queues a render so that the loaded directory and project appear.
            StateHasChanged();
        }


        /// <summary>
        /// Both the form and the directory Launch button come through here. Every URL is fetched
        /// and must carry the welbetor meta tag before the page navigates away.
        /// </summary>
        private async Task CreateReport(string url)
        {
            // Only absolute URLs go on to the fetch. Anything else, such as "example.com/p.html"
            // or an empty form, returns silently with no alert.
            if (HandleProjectUrlInput(url))
            {
                // The client is disposed when this if block ends, which is before the navigation
                // below.
                using var client = new Welbetor.Crawler.Client();
                // Cannot fail on format here, because HandleProjectUrlInput already confirmed an
                // absolute, well-formed URI.
                Uri uri = new Uri(url);
                // Fetches the page, then parses the response body into an HtmlAgilityPack document
                // for the meta-tag check.
                System.Net.Http.HttpResponseMessage response = await client.GetResult(url, uri);
                HtmlDocument document = await client.GetContentDocument(response);
                // XPath equality is case-sensitive, so both attribute values must match exactly. A
                // page declaring content="WelbeTor" fails verification.
                HtmlNode? metaNode = document.DocumentNode.SelectSingleNode("//meta[@name='application' and @content='welbetor']");
                // Without the tag the user sees an alert and stays on this page. If the layout or
                // its overlay is absent, the method just returns.
                if (metaNode == null)
                {
                    mainLayout?.overlay?.OpenAlertDialog("Unable to verify, expected <meta name=\"application\" content=\"welbetor\">");
                    return;
                }
            }
            else
            {
                return;
            }
            string encodedUri = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(url));
            int isDark = Convert.ToInt32(ViewModels.Options.Instance.IsDarkMode);
            string reportUrl = $"/reports/{ProjectId}/{encodedUri}/";
            // Navigates to the report route for the verified URL.
            navigationManager.NavigateTo(reportUrl);
        }


        private bool HandleProjectUrlInput(string submittedUrl)
        {
            return Uri.IsWellFormedUriString(submittedUrl, UriKind.Absolute);
        }

        /// <summary>
        /// Returns false when no stored plugin has this source. Otherwise it deletes that plugin by
        /// Id, reloads the installed list and returns true. The delete button's handler does not
        /// use the return value.
        /// </summary>
        private async Task<bool> DeletePluginBySrc(string pluginSrc)
        {
            Models.Plugins plugins = new Models.Plugins();
            // The lookup goes through an ApiPluginSource built from the raw source string rather
            // than through the string itself.
            ApiPluginSource plugin = new ApiPluginSource(pluginSrc);
            Plugin? existing = await plugins.GetBySrc(plugin);
            if (existing == null)
            {
                return false;
            }

            await plugins.Delete(existing.Id);
            // Refresh the plugin list.
            pluginList = await plugins.GetThirdPartyInstalled();
            return true;
        }

        /// <summary>
        /// Draws the page as a main column, a resize handle and a side column. Sequence numbers are
        /// fixed for each position in the code, so Blazor's diff can pair frames between renders.
        /// New frames need their own numbers, and existing ones should not be reordered.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Nothing is rendered until the project and its view have been loaded.
            if (project == null || view == null)
            {
                return;
            }
            // Start of the main column, which holds the heading with project icon, title and URL,
            // then the two report sections.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "content__main");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "content__main__wrap");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "content__main__reports");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "heading");
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "heading__icon");
            __builder.OpenElement(10, "img");
            // The project icon is embedded as a data URI, so it needs no separate request.
            __builder.AddAttribute(11, "src", project.GetProjectIconDataURI());
            __builder.AddAttribute(12, "alt", "Icon for " + view.DisplayTitle);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\r\n                ");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "heading__title");
            __builder.OpenElement(16, "h1");
            __builder.OpenElement(17, "span");
            __builder.AddContent(18, view.DisplayTitle);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\r\n                    ");
            __builder.OpenElement(20, "div");
            __builder.OpenElement(21, "span");
            __builder.AddContent(22, view.DisplayUrl);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\r\n            ");
            __builder.OpenElement(24, "div");
            // The core reports section has seven fixed links, each built from project.Id. For
            // project 5, the first link is "/reports/5/history/".
            __builder.OpenElement(25, "section");
            __builder.AddMarkupContent(26, "<h2>Core Reports</h2>\r\n                    ");
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "reports__list");
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "reports__item core");
            __builder.AddMarkupContent(31, "<span class=\"core__badge\"><span class=\"badge util\" aria-hidden=\"true\">UTIL</span></span>\r\n                            ");
            __builder.OpenElement(32, "span");
            __builder.AddAttribute(33, "class", "core__synopsis");
            __builder.OpenElement(34, "a");
            __builder.AddAttribute(35, "href", "/reports/" + project.Id.ToString() + "/history/");
            __builder.AddMarkupContent(36, "<strong>Crawl History</strong>");
            __builder.CloseElement();
            __builder.AddMarkupContent(37, " – View trends in crawl metrics over time.");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\r\n                        ");
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "reports__item core");
            __builder.AddMarkupContent(41, "<span class=\"core__badge\"><span class=\"badge util\" aria-hidden=\"true\">UTIL</span></span>\r\n                            ");
            __builder.OpenElement(42, "span");
            __builder.AddAttribute(43, "class", "core__synopsis");
            __builder.OpenElement(44, "a");
            __builder.AddAttribute(45, "href", "/reports/" + project.Id.ToString() + "/exporter/");
            __builder.AddMarkupContent(46, "<strong>Exporter</strong>");
            __builder.CloseElement();
            __builder.AddMarkupContent(47, " – Export website data to spreadsheet, or AI (LLM) targets.");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(48, "\r\n                        ");
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "class", "reports__item core");
            __builder.AddMarkupContent(51, "<span class=\"core__badge\"><span class=\"badge util\" aria-hidden=\"true\">UTIL</span></span>\r\n                            ");
            __builder.OpenElement(52, "span");
            __builder.AddAttribute(53, "class", "core__synopsis");
            __builder.OpenElement(54, "a");
            __builder.AddAttribute(55, "href", "/reports/" + project.Id.ToString() + "/issueslist/");
            __builder.AddMarkupContent(56, "<strong>Issues List</strong>");
            __builder.CloseElement();
            __builder.AddMarkupContent(57, " – Discover a broad array of technical issues.");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(58, "\r\n                        ");
            __builder.OpenElement(59, "div");
            __builder.AddAttribute(60, "class", "reports__item core");
            __builder.AddMarkupContent(61, "<span class=\"core__badge\"><span class=\"badge seo\" aria-hidden=\"true\">SEO</span></span>\r\n                            ");
            __builder.OpenElement(62, "span");
            __builder.AddAttribute(63, "class", "core__synopsis");
            __builder.OpenElement(64, "a");
            __builder.AddAttribute(65, "href", "/reports/" + project.Id.ToString() + "/cannibalization/");
            __builder.AddMarkupContent(66, "<strong>Keyword Cannibalization</strong>");
            __builder.CloseElement();
            __builder.AddMarkupContent(67, " – Find pages cannibalizing strategic keywords.");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(68, "\r\n                        ");
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "reports__item core");
            __builder.AddMarkupContent(71, "<span class=\"core__badge\"><span class=\"badge util\" aria-hidden=\"true\">UTIL</span></span>\r\n                            ");
            __builder.OpenElement(72, "span");
            __builder.AddAttribute(73, "class", "core__synopsis");
            __builder.OpenElement(74, "a");
            __builder.AddAttribute(75, "href", "/reports/" + project.Id.ToString() + "/linkcheck/");
            __builder.AddMarkupContent(76, "<strong>Link Check</strong>");
            __builder.CloseElement();
            __builder.AddMarkupContent(77, " – Clean up link rot for a better end-user experience.");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(78, "\r\n                        ");
            __builder.OpenElement(79, "div");
            __builder.AddAttribute(80, "class", "reports__item core");
            __builder.AddMarkupContent(81, "<span class=\"core__badge\"><span class=\"badge util\" aria-hidden=\"true\">UTIL</span></span>\r\n                            ");
            __builder.OpenElement(82, "span");
            __builder.AddAttribute(83, "class", "core__synopsis");
            __builder.OpenElement(84, "a");
            __builder.AddAttribute(85, "href", "/reports/" + project.Id.ToString() + "/scraper/");
            __builder.AddMarkupContent(86, "<strong>Scraper</strong>");
            __builder.CloseElement();
            __builder.AddMarkupContent(87, " – Access nooks and crannies of your website that other tools can't.");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(88, "\r\n                        ");
            __builder.OpenElement(89, "div");
            __builder.AddAttribute(90, "class", "reports__item core");
            __builder.AddMarkupContent(91, "<span class=\"core__badge\"><span class=\"badge util\" aria-hidden=\"true\">UTIL</span></span>\r\n                            ");
            __builder.OpenElement(92, "span");
            __builder.AddAttribute(93, "class", "core__synopsis");
            __builder.OpenElement(94, "a");
            __builder.AddAttribute(95, "href", "/reports/" + project.Id.ToString() + "/spellcheck/");
            __builder.AddMarkupContent(96, "<strong>Spell Check</strong>");
            __builder.CloseElement();
            __builder.AddMarkupContent(97, " – The fast track to a tighter, more professional website.");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(98, "\r\n\r\n                ");
            // The "More reports" section holds the intro text, the add-report form, a trust
            // warning and the installed HTTP plugins.
            __builder.OpenElement(99, "section");
            __builder.AddMarkupContent(100, "<h2>More Reports</h2>\r\n                    ");
            __builder.OpenElement(101, "p");
            __builder.AddMarkupContent(102, "\r\n                        WelbeTor runs third-party plugins, including your own should you choose to develop\r\n                        web pages using the provided ");
            __builder.AddMarkupContent(103, "<a href=\"/api/\">API</a> and\r\n                        ");
            __builder.OpenElement(104, "a");
            __builder.AddAttribute(105, "class", "ulink");
            __builder.AddAttribute(106, "target", "_blank");
            __builder.AddAttribute(107, "href", Settings.GithubPluginUrl);
            // PreventDefault stops the anchor from navigating inside the app, and StopPropagation
            // keeps the click from bubbling. The handler then opens the URL through
            // Openers.ExternalUrl.
            __builder.AddEventPreventDefaultAttribute(108, "onclick", true);
            __builder.AddEventStopPropagationAttribute(109, "onclick", true);
            __builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await Openers.ExternalUrl(Settings.GithubPluginUrl);
                return;
            }));
            __builder.AddMarkupContent(111, "\r\n                            client library\r\n                        ");
            __builder.CloseElement();
            __builder.AddMarkupContent(112, ".\r\n                        Add a new report below using a plugin URL.\r\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(113, "\r\n\r\n                    ");
            // The form is given reportForm instead of a Model. Because OnSubmit is set, EditForm
            // calls the handler on every submit without running validation first. CreateReport
            // then does its own URL check.
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.EditForm>(114);
            __builder.AddComponentParameter(115, "class", (object)"content__main__form");
            __builder.AddComponentParameter(116, "EditContext", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.Forms.EditContext>(reportForm));
            __builder.AddComponentParameter(117, "OnSubmit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.EditContext>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.EditContext>(this, async () =>
            {
                await CreateReport(newReportModel.Url);
                return;
            })));
            // The form body. The context argument is not used, because the bindings go straight to
            // newReportModel.Url.
            __builder.AddAttribute(118, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => (__builder2) =>
            {
                __builder2.OpenElement(119, "div");
                __builder2.AddAttribute(120, "class", "field__text");
                // Attaches data-annotation validation to the cascaded EditContext, so the rules on
                // ReportForm feed the message below.
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(121);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(122, "\r\n                            ");
                __builder2.AddMarkupContent(123, "<label for=\"pluginUrl\" class=\"reader\">Plugin URL</label>\r\n                            ");
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(124);
                __builder2.AddComponentParameter(125, "id", (object)"pluginUrl");
                __builder2.AddComponentParameter(126, "type", (object)"text");
                __builder2.AddComponentParameter(127, "autocomplete", (object)"off");
                __builder2.AddComponentParameter(128, "placeholder", (object)"https://example.com/welbetor-img-plugin.html");
                __builder2.AddComponentParameter(129, "autocorrect", (object)"off");
                __builder2.AddComponentParameter(130, "autocapitalize", (object)"off");
                __builder2.AddComponentParameter(131, "spellcheck", (object)"false");
                // Value, ValueChanged and ValueExpression together form the two-way binding to
                // newReportModel.Url. The expression tells validation which field this input is.
                __builder2.AddComponentParameter(132, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(newReportModel.Url));
                __builder2.AddComponentParameter(133, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => newReportModel.Url = __value, newReportModel.Url))));
                __builder2.AddComponentParameter(134, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => newReportModel.Url));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(135, "\r\n                            ");
                __builder2.AddMarkupContent(136, "<button type=\"submit\"><span class=\"reader\">Create Report</span><span class=\"icon\" aria-hidden=\"true\">+</span></button>");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(137, "\r\n                        ");
                __builder2.OpenElement(138, "div");
                __builder2.AddAttribute(139, "class", "field__messages field__messages--error");
                // Shows validation messages for Url. It goes through the TypeInference helper so
                // that ValidationMessage gets its string type argument from the expression.
                global::__Blazor.Welbetor.Pages.Reports.TypeInference.CreateValidationMessage_0(__builder2, 140, 141, () => newReportModel.Url);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(142, "\r\n\r\n                    ");
            __builder.AddMarkupContent(143, "<p class=\"warn\"><span aria-hidden=\"true\">⚠\uFE0F</span> Plugins have the capability to read all of your crawl data, by design. You should only add plugin URLs that you trust.</p>");
            // The list wrapper appears only when there is at least one installed plugin. Within
            // it, only HTTP-type plugins get a row, so a list holding no HTTP plugins renders an
            // empty wrapper.
            if (pluginList.Count > 0)
            {
                __builder.OpenElement(144, "div");
                __builder.AddAttribute(145, "class", "reports__list");
                foreach (Plugin plugin in pluginList)
                {
                    if (plugin.Type == PluginType.Http)
                    {
                        __builder.OpenElement(146, "div");
                        __builder.AddAttribute(147, "class", "reports__item plugin");
                        __builder.OpenElement(148, "span");
                        __builder.AddAttribute(149, "class", "plugin__badge");
                        __builder.OpenElement(150, "span");
                        // The badge's CSS class is the lower-cased category text. For example,
                        // "SEO" gives "badge seo", the same class the core reports use.
                        __builder.AddAttribute(151, "class", "badge " + plugin.GetCategoryButtonText().ToLower());
                        __builder.AddAttribute(152, "aria-hidden", "true");
                        __builder.AddContent(153, plugin.GetCategoryButtonText());
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(154, " \r\n                                        ");
                        __builder.OpenElement(155, "span");
                        __builder.AddAttribute(156, "class", "plugin__synopsis");
                        __builder.OpenElement(157, "a");
                        __builder.AddAttribute(158, "class", "plugin__title__link");
                        // Each installed plugin's report lives under the project at its slug.
                        __builder.AddAttribute(159, "href", " /reports/" + project.Id.ToString() + "/" + plugin.GetSlug() + "/");
                        __builder.OpenElement(160, "strong");
                        __builder.AddContent(161, plugin.GetTitle());
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(162, " – ");
                        __builder.AddContent(163, plugin.GetSynopsis());
                        __builder.CloseElement();
                        __builder.AddMarkupContent(164, "\r\n                                        ");
                        __builder.OpenElement(165, "span");
                        __builder.AddAttribute(166, "class", "plugin__delete");
                        __builder.OpenElement(167, "button");
                        __builder.AddAttribute(168, "class", "buttons__button");
                        __builder.AddAttribute(169, "aria-label", "Delete plugin, " + plugin.GetTitle());
                        // The foreach variable is a fresh variable in each iteration, so each
                        // button's lambda deletes its own row's plugin.
                        __builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                        {
                            await DeletePluginBySrc(plugin.Src);
                            return;
                        }));
                        // Puts the plugin's Id on the button as a data attribute.
                        __builder.AddAttribute(171, "data-id", plugin.Id);
                        __builder.AddMarkupContent(172, "<span class=\"icon\" aria-hidden=\"true\">#</span>\r\n                                                ");
                        __builder.AddMarkupContent(173, "<span class=\"reader\">Delete</span>");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();
            }
            // These closes end the section, the reports block, the wrap, the main column and one
            // more open element in turn. They must mirror the opens above.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(174, "\r\n");
            // A static resize handle between the two columns, reachable by its "handle" id.
            __builder.AddMarkupContent(175, "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>\r\n");
            __builder.OpenElement(176, "div");
            __builder.AddAttribute(177, "class", "content__aside");
            __builder.OpenElement(178, "div");
            __builder.AddAttribute(179, "class", "content__aside__wrap");
            __builder.OpenElement(180, "div");
            __builder.AddAttribute(181, "class", "content__aside__reports content__aside__reports__index");
            __builder.OpenElement(182, "div");
            __builder.AddAttribute(183, "class", "content__aside__reports__head");
            __builder.AddMarkupContent(184, "<h2>WelbeTor Plugins</h2>");
            // The filter box is shown only while the directory is reachable.
            if (!DirectoryOffline)
            {
                __builder.OpenElement(185, "form");
                __builder.AddAttribute(186, "class", "content__aside__form");
                // The submit handler does nothing, and preventDefault below stops the browser from
                // submitting, so pressing Enter in the filter keeps the page as it is.
                __builder.AddAttribute(187, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () =>
                {
                    return;
                }));
                __builder.AddEventPreventDefaultAttribute(188, "onsubmit", true);
                __builder.OpenElement(189, "div");
                __builder.AddAttribute(190, "class", "field__text");
                __builder.AddMarkupContent(191, "<label for=\"pluginFilter\" class=\"reader\">Filter plugins</label>\r\n                            ");
                __builder.OpenElement(192, "input");
                __builder.AddAttribute(193, "id", "pluginFilter");
                __builder.AddAttribute(194, "type", "text");
                __builder.AddAttribute(195, "autocomplete", "off");
                __builder.AddAttribute(196, "autocorrect", "off");
                __builder.AddAttribute(197, "autocapitalize", "off");
                __builder.AddAttribute(198, "spellcheck", "false");
                __builder.AddAttribute(199, "placeholder", "");
                // Two-way binding on oninput. Each keystroke updates pluginFilter and re-renders
                // the page, which runs FilterDirectory again.
                __builder.AddAttribute(200, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(pluginFilter, null));
                __builder.AddAttribute(201, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => pluginFilter = __value, pluginFilter));
                // Tells the renderer that the value attribute is written by the event, so it does
                // not overwrite what the user is typing.
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                // The clear button appears only while the filter has text. tabindex -1 keeps it
                // out of keyboard tab order.
                if (pluginFilter.Length > 0)
                {
                    __builder.OpenElement(202, "button");
                    __builder.AddAttribute(203, "type", "button");
                    __builder.AddAttribute(204, "tabindex", "-1");
                    __builder.AddAttribute(205, "class", "field__text__clear");
                    __builder.AddAttribute(206, "aria-label", "Clear plugin filter");
                    __builder.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearPluginFilter));
                    __builder.AddEventPreventDefaultAttribute(208, "onclick", true);
                    __builder.AddEventStopPropagationAttribute(209, "onclick", true);
                    __builder.AddMarkupContent(210, "<span aria-hidden=\"true\">×</span>");
                    __builder.CloseElement();
                }
                __builder.AddMarkupContent(211, "<span class=\"field__text__icon\" aria-hidden=\"true\"><span class=\"icon\">%</span></span>");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // When offline, the single error entry's title and synopsis serve as the message under
            // a network-error icon.
            if (DirectoryOffline)
            {
                __builder.OpenElement(212, "div");
                __builder.AddAttribute(213, "class", "content__aside__reports__directory");
                __builder.OpenElement(214, "div");
                __builder.AddAttribute(215, "class", "content__aside__reports__directory__item");
                __builder.AddMarkupContent(216, "<svg style=\"padding: 28%\" class=\"content__aside__reports__directory__item__image\" role=\"img\" aria-label=\"Network error icon\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" x=\"0px\" y=\"0px\" width=\"128px\" height=\"128px\" viewBox=\"868.5 1052.5 128 128\" enable-background=\"new 868.5 1052.5 128 128\" xml:space=\"preserve\"><g id=\"network\"><path fill=\"yellow\" d=\"M979.363,1137.103v-25.369h-8.454v0.006h-34.285v-16.438h16.673V1053.5h-41.801v41.802h16.676v16.438h-33.583v-0.005h-8.454v25.368h-16.672v41.801h41.8v-41.801h-16.674v-16.908h76.32v16.908h-16.673v41.801h41.8v-41.801H979.363z M919.951,1061.955h24.894v24.894h-24.894V1061.955z M902.809,1170.448h-24.893v-24.892h24.893V1170.448z M987.583,1170.448H962.69v-24.892h24.893V1170.448z\"></path></g></svg>\r\n                        ");
                __builder.OpenElement(217, "div");
                __builder.AddAttribute(218, "class", "content__aside__reports__directory__item__content");
                __builder.OpenElement(219, "strong");
                __builder.AddContent(220, pluginDirectoryList[0].title);
                __builder.CloseElement();
                __builder.AddMarkupContent(221, " – ");
                __builder.AddContent(222, pluginDirectoryList[0].synopsis);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // Computed once per render and used for the count, the list and the empty-state
                // decision.
                List<PluginItem> displayPlugins = FilterDirectory();
                // The count compares matches with the whole directory, such as "3 of 40 plugins".
                // A filter of only spaces has no terms, so it shows "40 of 40 plugins".
                if (pluginFilter.Length > 0 && displayPlugins.Count > 0)
                {
                    __builder.OpenElement(223, "p");
                    __builder.AddAttribute(224, "class", "content__aside__reports__count");
                    __builder.AddContent(225, displayPlugins.Count);
                    __builder.AddContent(226, " of ");
                    __builder.AddContent(227, pluginDirectoryList.Count);
                    __builder.AddContent(228, " plugins");
                    __builder.CloseElement();
                }
                if (displayPlugins.Count > 0)
                {
                    __builder.OpenElement(229, "div");
                    __builder.AddAttribute(230, "class", "content__aside__reports__directory");
                    foreach (PluginItem plugin in displayPlugins)
                    {
                        // Decides whether the row offers Launch, which verifies and creates a
                        // report, or a direct link to the installed report. Each row does a linear
                        // search of pluginList.
                        Plugin? installed = GetInstalled(plugin);
                        __builder.OpenElement(231, "div");
                        __builder.AddAttribute(232, "class", "content__aside__reports__directory__item");
                        __builder.OpenElement(233, "img");
                        __builder.AddAttribute(234, "class", "content__aside__reports__directory__item__image");
                        __builder.AddAttribute(235, "src", plugin.image);
                        __builder.AddAttribute(236, "alt", "Icon for WelbeTor plugin, " + plugin.title);
                        __builder.AddAttribute(237, "width", "120");
                        __builder.AddAttribute(238, "height", "120");
                        __builder.AddAttribute(239, "loading", "lazy");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(240, "\r\n                                ");
                        __builder.OpenElement(241, "div");
                        __builder.AddAttribute(242, "class", "content__aside__reports__directory__item__content");
                        __builder.OpenElement(243, "strong");
                        __builder.AddContent(244, plugin.title);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(245, " – ");
                        __builder.AddContent(246, plugin.synopsis);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(247, "\r\n                                ");
                        __builder.OpenElement(248, "div");
                        __builder.AddAttribute(249, "class", "content__aside__reports__directory__item__actions");
                        // Launch from the directory goes through CreateReport, so a directory URL
                        // passes the same absolute-URL and meta-tag checks as one typed into the
                        // form.
                        if (installed == null)
                        {
                            __builder.OpenElement(250, "button");
                            __builder.AddAttribute(251, "class", "buttons__button");
                            __builder.AddAttribute(252, "aria-label", "Launch " + plugin.title + " plugin");
                            __builder.AddEventPreventDefaultAttribute(253, "onclick", true);
                            __builder.AddEventStopPropagationAttribute(254, "onclick", true);
                            __builder.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                            {
                                await CreateReport(plugin.url);
                                return;
                            }));
                            __builder.AddMarkupContent(256, "\r\n                                            Launch\r\n                                        ");
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(257, "a");
                            __builder.AddAttribute(258, "class", "buttons__button");
                            __builder.AddAttribute(259, "aria-label", "Installed, open " + plugin.title + " report");
                            // Already-installed plugins link straight to their report route, using
                            // the installed plugin's slug rather than anything from the directory
                            // entry.
                            __builder.AddAttribute(260, "href", "/reports/" + project.Id.ToString() + "/" + installed.GetSlug() + "/");
                            __builder.AddMarkupContent(261, "<span aria-hidden=\"true\">⚡</span> Launch");
                            __builder.CloseElement();
                        }
                        // The badge wrapper is drawn only when at least one badge applies: FEAT
                        // for featured items, and the category badge when HasCategoryBadge is
                        // true.
                        if (plugin.featured || plugin.HasCategoryBadge())
                        {
                            __builder.OpenElement(262, "span");
                            __builder.AddAttribute(263, "class", "content__aside__reports__directory__item__badges");
                            if (plugin.featured)
                            {
                                __builder.AddMarkupContent(264, "<span class=\"badge featured\">FEAT</span>");
                            }
                            if (plugin.HasCategoryBadge())
                            {
                                __builder.OpenElement(265, "span");
                                __builder.AddAttribute(266, "class", "badge " + plugin.GetCategoryButtonText().ToLower());
                                __builder.AddAttribute(267, "aria-hidden", "true");
                                __builder.AddContent(268, plugin.GetCategoryButtonText());
                                __builder.CloseElement();
                            }
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(269, "p");
                    __builder.AddAttribute(270, "class", "content__aside__reports__empty");
                    // Any non-empty filter, even one made only of spaces, chooses the "No plugins
                    // match" message and the "Show all plugins" reset. An empty filter gives the
                    // plain message.
                    if (pluginFilter.Length > 0)
                    {
                        __builder.OpenElement(271, "span");
                        __builder.AddMarkupContent(272, "No plugins match “");
                        __builder.AddContent(273, pluginFilter);
                        __builder.AddMarkupContent(274, ".”");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(275, "\r\n                            ");
                        __builder.OpenElement(276, "button");
                        __builder.AddAttribute(277, "type", "button");
                        __builder.AddAttribute(278, "class", "buttons__button");
                        __builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearPluginFilter));
                        __builder.AddEventPreventDefaultAttribute(280, "onclick", true);
                        __builder.AddEventStopPropagationAttribute(281, "onclick", true);
                        __builder.AddMarkupContent(282, "\r\n                                Show all plugins\r\n                            ");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.AddMarkupContent(283, "<span>No plugins to show.</span>");
                    }
                    __builder.CloseElement();
                }
            }
            // Footer of the side column. It is rendered whether the directory is online or
            // offline.
            __builder.OpenElement(284, "p");
            __builder.AddAttribute(285, "class", "content__aside__reports__footer");
            __builder.AddMarkupContent(286, "\r\n                Use our plugins, or write your own. The JavaScript for creating plugins is\r\n                ");
            __builder.OpenElement(287, "a");
            __builder.AddAttribute(288, "class", "ulink");
            __builder.AddAttribute(289, "target", "_blank");
            __builder.AddAttribute(290, "href", Settings.GithubPluginUrl);
            __builder.AddEventPreventDefaultAttribute(291, "onclick", true);
            __builder.AddEventStopPropagationAttribute(292, "onclick", true);
            // Same handling as the link in the "More reports" text: the anchor's own navigation is
            // blocked, and the URL opens through Openers.ExternalUrl.
            __builder.AddAttribute(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await Openers.ExternalUrl(Settings.GithubPluginUrl);
                return;
            }));
            __builder.AddContent(294, "open source");
            __builder.CloseElement();
            __builder.AddMarkupContent(295, ".\r\n                WelbeTor uses Hunspell libraries, along with ports of Typo.js, and Snowball.js (maintained within the repository).\r\n\r\n            ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
namespace __Blazor.Welbetor.Pages.Reports
{
    /// <summary>
    /// Lets ValidationMessage&lt;TValue&gt; take TValue from the expression passed in, so the call
    /// site in the form does not have to name the type.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// seq numbers the component frame and __seq numbers its For parameter. The form passes 140
        /// and 141 to keep them in the page's fixed sequence.
        /// </summary>
        public static void CreateValidationMessage_0<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg0)
        {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.ValidationMessage<TValue>>(seq);
        __builder.AddComponentParameter(__seq, "For", __arg0);
        __builder.CloseComponent();
        }
    }
}
