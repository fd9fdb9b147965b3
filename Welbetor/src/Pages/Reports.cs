/*
 * Renders the reports index page for one project as a Blazor component whose markup is built by
 * hand with RenderTreeBuilder. OnInitialized loads the installed third-party plugins and the
 * project, and the render method emits nothing until both of those and the search view are set.
 * The page links four fixed core reports and, on the desktop platform group only, shows a form for
 * adding a plugin by URL plus the installed HTTP plugins with delete buttons. Submitting the form
 * fetches the URL, requires a particular meta tag in the returned HTML, and then navigates to a
 * route whose last segment is the URL in Base64. Deleting a plugin reloads the plugin list, and
 * the component redraws after the click handler finishes.
 */
using HtmlAgilityPack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Welbetor.Models;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;

namespace Welbetor.Pages
{
    /// <summary>
    /// The int constraint means only an integer segment matches this route, and that value is bound
    /// to ProjectId; the report links and the redirect built below all extend this prefix.
    /// </summary>
    [Route("/reports/{ProjectId:int}/")]
    public class Reports : ComponentBase
    {
        [Inject] private SearchForm SearchForm { get; set; }
        [Inject] private IPlatform Platform { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private Search SearchView { get; set; }
        [Inject] private Crawl CrawlView { get; set; }
        string appDir = Settings.ApplicationDataDirectory;
        /// <summary>
        /// Loaded in OnInitialized from ProjectId; it supplies the heading icon and the id used in
        /// every core and plugin report link.
        /// </summary>
        private Project project;
        /// <summary>
        /// Created in OnInitialized and given the project; its DisplayTitle and DisplayUrl fill the
        /// heading, and while it is null the render guard keeps the page blank.
        /// </summary>
        private Search view = null;
        private Projects projects;

        /// <summary>
        /// Supplied by the enclosing layout; used to set the main CSS class and, when present, to
        /// show the alert dialog after a failed plugin check.
        /// </summary>
        [CascadingParameter] private MainLayout mainLayout { get; set; }
        [Parameter] public int ProjectId { get; set; }

        /// <summary>
        /// Null until the first load in OnInitialized finishes, then replaced by a fresh load after
        /// every successful delete.
        /// </summary>
        private List<Plugin> pluginList;
        /// <summary>
        /// Model behind the plugin URL field; its Url is what CreateReport checks, fetches and
        /// encodes.
        /// </summary>
        private ReportForm newReportModel = new ReportForm();
        /// <summary>
        /// Wraps newReportModel for the EditForm; it is set before any await in OnInitialized, so
        /// it already exists whenever the render guard lets the form through.
        /// </summary>
        private EditContext reportForm;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // OnInitialized is async void, so the framework can render before its awaits finish;
            // until project, view and pluginList are all set nothing is emitted, and the
            // StateHasChanged at the end of OnInitialized draws the full page.
            if (project == null || view == null || pluginList == null)
            {
                return;
            }

            // Sequence numbers are fixed literals so the renderer can match each frame with the
            // same frame from the previous render when it diffs.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__main__wrap");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "content__main__reports");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "content__main__heading");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "content__main__heading__icon");
            builder.OpenElement(10, "img");
            builder.AddAttribute(11, "src", project.GetProjectIconDataURI());
            builder.AddAttribute(12, "alt", "Icon for " + view.DisplayTitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n                ");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "content__main__heading__title");
            builder.OpenElement(16, "h1");
            builder.OpenElement(17, "span");
            builder.AddContent(18, view.DisplayTitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n                    ");
            builder.OpenElement(20, "div");
            builder.OpenElement(21, "span");
            builder.AddContent(22, view.DisplayUrl);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n            ");

            // This div holds both the core report list and the desktop-only plugin section; it is
            // closed by the first of the four CloseElement calls that follow that section.
            builder.OpenElement(24, "div");
            builder.AddMarkupContent(25, "<h2>Core Reports</h2>\r\n                ");
            builder.OpenElement(26, "ul");

            // Each core report links to a fixed sub-path under this project's reports route.
            builder.OpenElement(27, "li");
            builder.AddMarkupContent(28, "<span class=\"badge seo\">SEO</span>");
            builder.OpenElement(29, "a");
            builder.AddAttribute(30, "href", $"/reports/{project.Id}/cannibalization/");
            builder.AddMarkupContent(31, "<strong>Keyword Cannibalization</strong>");
            builder.CloseElement();
            builder.AddMarkupContent(32, " –\r\n                        find pages cannibalizing strategic keywords\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n                    ");

            builder.OpenElement(34, "li");
            builder.AddMarkupContent(35, "<span class=\"badge util\">UTIL</span>");
            builder.OpenElement(36, "a");
            builder.AddAttribute(37, "href", $"/reports/{project.Id}/linkcheck/");
            builder.AddMarkupContent(38, "<strong>Link Check</strong>");
            builder.CloseElement();
            builder.AddMarkupContent(39, " –\r\n                        clean up link rot for a better end-user experience\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n                    ");

            builder.OpenElement(41, "li");
            builder.AddMarkupContent(42, "<span class=\"badge util\">UTIL</span>");
            builder.OpenElement(43, "a");
            builder.AddAttribute(44, "href", $"/reports/{project.Id}/scraper/");
            builder.AddMarkupContent(45, "<strong>Scraper</strong>");
            builder.CloseElement();
            builder.AddMarkupContent(46, " –\r\n                        access nooks and crannies of your website that other tools can't\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n                    ");

            builder.OpenElement(48, "li");
            builder.AddMarkupContent(49, "<span class=\"badge util\">UTIL</span>");
            builder.OpenElement(50, "a");
            builder.AddAttribute(51, "href", $"/reports/{project.Id}/spellcheck/");
            builder.AddMarkupContent(52, "<strong>Spell Check</strong>");
            builder.CloseElement();
            builder.AddMarkupContent(53, " –\r\n                        the fast track to a tighter, more professional website\r\n                    ");
            builder.CloseElement();

            builder.CloseElement();

            // The plugin section, with its add form and installed list, is built only for the
            // desktop platform group; other groups see just the core reports.
            if (Platform.GetPlatformGroup() == PlatformGroup.Desktop)
            {
                builder.AddMarkupContent(54, "<h2>3rd Party Reports</h2>\r\n                    ");
                builder.OpenElement(55, "p");
                builder.AddMarkupContent(56, "\r\n                        WelbeTor runs 3rd party plug-ins, including your own should you choose to develop on the ");
                builder.AddMarkupContent(57, "<a href=\"/api/\">API</a>\r\n                        and/or\r\n                        ");
                builder.OpenElement(58, "a");
                builder.AddAttribute(59, "class", "ulink");
                builder.AddAttribute(60, "target", "_blank");
                builder.AddAttribute(61, "href", Settings.GithubPluginUrl);
                // Preventing the default click stops the browser from following the href itself,
                // and stopping propagation keeps the click from reaching parent handlers; the URL
                // is opened by Openers.ExternalUrl instead.
                builder.AddEventPreventDefaultAttribute(62, "onclick", true);
                builder.AddEventStopPropagationAttribute(63, "onclick", true);
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    await Openers.ExternalUrl(Settings.GithubPluginUrl);
                }));
                builder.AddMarkupContent(65, "\r\n                            JS library\r\n                        ");
                builder.CloseElement();
                builder.AddMarkupContent(66, ".\r\n                        Add a new report below from a plugin URL.\r\n                    ");
                builder.CloseElement();
                builder.AddMarkupContent(67, "\r\n                    ");

                // The form is given an EditContext rather than a Model, so field state and
                // validation messages live on reportForm across renders.
                builder.OpenComponent<EditForm>(68);
                builder.AddComponentParameter(69, "class", "content__main__form");
                builder.AddComponentParameter(70, "EditContext", reportForm);
                // Because this is OnSubmit rather than OnValidSubmit, the form does not gate the
                // call on validation; CreateReport runs its own absolute-URL check and returns
                // quietly when it fails.
                builder.AddComponentParameter(71, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, async () =>
                {
                    await CreateReport();
                }));
                builder.AddAttribute(72, "ChildContent", (RenderFragment<EditContext>)(context => childBuilder =>
                {
                    childBuilder.OpenElement(73, "div");
                    childBuilder.AddAttribute(74, "class", "field__text");
                    childBuilder.OpenComponent<DataAnnotationsValidator>(75);
                    childBuilder.CloseComponent();
                    childBuilder.AddMarkupContent(76, "\r\n                            ");
                    childBuilder.OpenComponent<InputText>(77);
                    childBuilder.AddComponentParameter(78, "type", "text");
                    childBuilder.AddComponentParameter(79, "autocomplete", "off");
                    childBuilder.AddComponentParameter(80, "placeholder", "https://example.com/welbetor-img-plugin.html");
                    childBuilder.AddComponentParameter(81, "autocorrect", "off");
                    childBuilder.AddComponentParameter(82, "autocapitalize", "off");
                    childBuilder.AddComponentParameter(83, "spellcheck", "false");
                    childBuilder.AddComponentParameter(84, "Value", newReportModel.Url);
                    // Writing the value straight back to the model means the next render passes
                    // the typed text in as Value, so the field keeps what the user entered.
                    childBuilder.AddComponentParameter(85, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                    {
                        newReportModel.Url = value;
                    }));
                    // ValueExpression tells InputText which model field it edits, so the
                    // EditContext can attach validation state to it and the ValidationMessage
                    // below can find it by the same expression.
                    childBuilder.AddComponentParameter(86, "ValueExpression", (Expression<Func<string>>)(() => newReportModel.Url));
                    childBuilder.CloseComponent();
                    childBuilder.AddMarkupContent(87, "\r\n                            ");
                    childBuilder.AddMarkupContent(88, "<button type=\"submit\"><span class=\"reader\">Create Report</span><span class=\"icon\">+</span></button>");
                    // This closes the field__text div; the errors div after it is a sibling inside
                    // the form.
                    childBuilder.CloseElement();
                    childBuilder.AddMarkupContent(89, "\r\n                        ");
                    childBuilder.OpenElement(90, "div");
                    childBuilder.AddAttribute(91, "class", "field__errors");
                    childBuilder.OpenComponent<ValidationMessage<string>>(92);
                    childBuilder.AddComponentParameter(93, "For", (Expression<Func<string>>)(() => newReportModel.Url));
                    childBuilder.CloseComponent();
                    childBuilder.CloseElement();
                }));
                builder.CloseComponent();

                // An empty list renders no ul at all; a non-empty list renders one even when none
                // of its plugins are of the HTTP type, in which case it has no items.
                if (pluginList.Count > 0)
                {
                    builder.OpenElement(94, "ul");
                    builder.AddAttribute(95, "class", "content__main__reports__plugins");
                    foreach (var plugin in pluginList)
                    {
                        // Only HTTP plugins get a row; plugins of any other type are skipped.
                        if (plugin.Type == PluginType.Http)
                        {
                            // Every iteration reuses sequence numbers 96 to 108, so rows are
                            // matched by position between renders.
                            builder.OpenElement(96, "li");
                            builder.AddAttribute(97, "class", "content__main__reports__plugins__plugin");
                            builder.OpenElement(98, "a");
                            builder.AddAttribute(99, "href", $"/reports/{project.Id}/{plugin.GetSlug()}/");
                            builder.AddContent(100, plugin.GetTitle());
                            builder.CloseElement();
                            builder.AddMarkupContent(101, "\r\n                                        ");
                            builder.OpenElement(102, "span");
                            builder.AddAttribute(103, "class", "content__main__reports__plugins__buttons");
                            builder.OpenElement(104, "button");
                            builder.AddAttribute(105, "class", "content__main__reports__plugins__buttons__button");
                            // The lambda captures this iteration's plugin, so each button deletes
                            // by its own Src; because the callback is bound to this component, it
                            // re-renders after the task completes and shows the reloaded list. The
                            // bool result is discarded.
                            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                            {
                                await DeletePluginBySrc(plugin.Src);
                            }));
                            builder.AddAttribute(107, "data-id", (object)plugin.Id);
                            builder.AddMarkupContent(108, "<span class=\"icon\">#</span>");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
            }

            // These four closes end, in order, the core and plugin div, the reports div, the wrap
            // div and content__main.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n");
            // The resize handle is emitted after content__main closes and before content__aside
            // opens, so it sits between the two columns.
            builder.AddMarkupContent(110, "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>\r\n");

            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "content__aside");
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "content__aside__wrap");
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "content__aside__reports content__aside__reports__index");
            builder.AddMarkupContent(117, "<h2>About Reports</h2>");

            // The aside text depends on the platform group: desktop describes writing plugins,
            // while other groups only credit the libraries and link the plugin repository.
            if (Platform.GetPlatformGroup() == PlatformGroup.Desktop)
            {
                builder.AddMarkupContent(118, "<p>\r\n                    Core Reports use WelbeTor's extensible plugin architecture along with the WelbeTor API to\r\n                    generate unique insights into your web content. Use the provided tools, or write your own\r\n                    using the WelbeTor API and JavaScript.\r\n                </p>\r\n                ");
                builder.OpenElement(119, "p");
                builder.AddMarkupContent(120, "\r\n                    The JavaScript for creating plugins is\r\n                    ");
                builder.OpenElement(121, "a");
                builder.AddAttribute(122, "class", "ulink");
                builder.AddAttribute(123, "target", "_blank");
                builder.AddAttribute(124, "href", Settings.GithubPluginUrl);
                builder.AddEventPreventDefaultAttribute(125, "onclick", true);
                builder.AddEventStopPropagationAttribute(126, "onclick", true);
                builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    await Openers.ExternalUrl(Settings.GithubPluginUrl);
                }));
                builder.AddContent(128, "open source");
                builder.CloseElement();
                builder.AddMarkupContent(129, ".\r\n                    WelbeTor uses various Hunspell libraries, along with ports of Typo.js, and Snowball.js (maintained within the repository).\r\n\r\n                ");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(130, "p");
                builder.AddMarkupContent(131, "\r\n                    WelbeTor Core Reports utilize various Hunspell libraries, along with ports of Typo.js, and Snowball.js—maintained within the\r\n                    ");
                builder.OpenElement(132, "a");
                builder.AddAttribute(133, "class", "ulink");
                builder.AddAttribute(134, "target", "_blank");
                builder.AddAttribute(135, "href", Settings.GithubPluginUrl);
                builder.AddEventPreventDefaultAttribute(136, "onclick", true);
                builder.AddEventStopPropagationAttribute(137, "onclick", true);
                builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    await Openers.ExternalUrl(Settings.GithubPluginUrl);
                }));
                builder.AddContent(139, "WelbeTor Plugin");
                builder.CloseElement();
                builder.AddMarkupContent(140, "\r\n                     Github repository.\r\n\r\n                ");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Runs once when the component first initializes; the framework does not wait for this
        /// async void method, so the first render sees empty data and the closing StateHasChanged
        /// brings the real one.
        /// </summary>
        protected override async void OnInitialized()
        {
            reportForm = new EditContext(newReportModel);

            // The plugins load before the project, so a render between the two awaits still meets
            // the empty guard because project is still null.
            pluginList = await new Plugins().GetThirdPartyInstalled();
            
            mainLayout.SetMainClass("reports");
            view = new Search();
            projects = new Projects();
            // The project is looked up by the route id and handed to the view, which supplies the
            // heading text.
            project = await projects.GetById((uint)ProjectId);
            view.SetProject(project);
            

            // The handler removes itself on the first navigation event, so this subscription lasts
            // only until the location next changes.
            NavigationManager.LocationChanged += LocationChanged;

            base.OnInitialized();
            // Needed because the framework has already rendered past the first await; this forces
            // a render once all the guarded fields are set.
            StateHasChanged();
        }

        /// <summary>
        /// Drops this handler on the first location change so the NavigationManager no longer holds
        /// a reference to this component; it does nothing else.
        /// </summary>
        private void LocationChanged(object? sender, LocationChangedEventArgs e)
        {
            NavigationManager.LocationChanged -= LocationChanged;
        }

        /// <summary>
        /// Checks the typed URL, fetches it, and navigates to the plugin report route only if the
        /// returned HTML carries the expected meta tag.
        /// </summary>
        private async Task CreateReport()
        {
            // An invalid URL ends the submit here with no message shown.
            if (!HandleProjectUrlInput())
            {
                return;
            }

            var client = new Client();

            // The using block disposes the client on the success path and on the early return
            // after a failed check alike.
            using (client)
            {
                // The check above has already accepted this string as a well-formed absolute URI.
                var uri = new Uri(newReportModel.Url);

                var response = await client.GetResult(newReportModel.Url, uri);
                var doc = await client.GetContentDocument(response);

                // Both attributes must be on the same meta element, and XPath compares the values
                // exactly and case-sensitively. For example, content="WelbeTor" does not match.
                var node = doc.DocumentNode.SelectSingleNode(
                    "//meta[@name='application' and @content='welbetor']"
                );

                // A page without the tag stops here with an alert; if the layout or its overlay is
                // missing, the method returns with no message.
                if (node == null)
                {
                    mainLayout?.overlay?.OpenAlertDialog("Unable to verify, expected <meta name=\"application\" content=\"welbetor\">");
                    return;
                }
            }

            var base64Url = Convert.ToBase64String(Encoding.UTF8.GetBytes(newReportModel.Url));
            var darkMode = Convert.ToInt32(Options.Instance.DarkMode);
            var dest = $"/reports/{ProjectId}/{base64Url}/";

            NavigationManager.NavigateTo(dest);
        }

        /// <summary>
        /// Returns true only when Url is a well-formed absolute URI; a relative path such as
        /// /plugin.html, an empty field or null gives false.
        /// </summary>
        private bool HandleProjectUrlInput()
        {
            if (!Uri.IsWellFormedUriString(newReportModel.Url, UriKind.Absolute))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks the plugin up by its source, deletes it by id and reloads pluginList; when no
        /// plugin matches it returns false and leaves the list as it was.
        /// </summary>
        private async Task<bool> DeletePluginBySrc(string pluginSrc)
        {
            var plugins = new Plugins();
            
            // The raw src string is wrapped in ApiPluginSource because that is the type GetBySrc
            // takes.
            var pluginApiUri = new ApiPluginSource(pluginSrc);

            var plugin = await plugins.GetBySrc(pluginApiUri);

            if (plugin == null)
            {
                return false;
            }

            await plugins.Delete(plugin.Id);

            // Reloading the whole list instead of removing one item keeps pluginList in step with
            // what GetThirdPartyInstalled reports after the delete.
            pluginList = await plugins.GetThirdPartyInstalled();
            
            return true;
        }
    }
}
