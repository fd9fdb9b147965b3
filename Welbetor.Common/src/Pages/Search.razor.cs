/*
 * Renders a project's search page: a query form with filter and sort options, canned query
 * buttons, a paged results list and an export modal. On initialization it loads the project, asks
 * JavaScript whether a mouse is present, fetches which auxiliary data families the project has,
 * and runs the first search. Every input change (query, collection, include toggles, sort, canned
 * buttons, page buttons) funnels into UpdateSearch, which runs the query off the render thread,
 * copies results, pages and labels into fields, and re-renders. While a search runs, further
 * requests only add to a backlog, and one follow-up search from offset 0 runs once it ends. The
 * injected SearchForm holds query, options, sort and offset across calls, and auxiliaryFamilies
 * decides which fields, buttons and sort options appear.
 */
using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welbetor.Models;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Humanizer;

namespace Welbetor.Pages
{
    /// <summary>
    /// The int constraint means only numeric project segments reach this page; the value is bound
    /// to ProjectId.
    /// </summary>
    [Route("/search/{ProjectId:int}/")]
    public class Search : ComponentBase
    {
        /// <summary>
        /// Loaded from ProjectId in OnInitializedAsync and null until then, which is why the render
        /// reads it with null-conditional access.
        /// </summary>
        private Project? project = null;
        /// <summary>
        /// The view model each search runs through; UpdateSearch returns without doing anything
        /// while it is still null, before initialization has assigned it.
        /// </summary>
        private ViewModels.Search? view = null;
        private Models.Projects? projects = null;
        /// <summary>
        /// Cascaded from the layout; used to set the main CSS class and to reach the overlay that
        /// hosts the export modal. Either use is skipped when it is absent.
        /// </summary>
        [CascadingParameter] private MainLayout? mainLayout { get; set; }
        /// <summary>
        /// Which optional data families exist for the project, as returned by
        /// ResourcesAuxiliary.GetFamilies. It gates the extra suggestion rows, canned buttons and
        /// sort options, and is passed into the export source.
        /// </summary>
        private (bool hasSearch, bool hasAnalytics) auxiliaryFamilies = (false, false);
        /// <summary>
        /// Replaced wholesale by each finished search; its count also decides whether the export
        /// button is shown.
        /// </summary>
        private List<SearchResult> searchResults { get; set; } = new List<SearchResult>();
        private List<SearchPage> searchPages { get; set; } = new List<SearchPage>();
        /// <summary>
        /// Derived from the query after each search and used to mark matching text in result titles
        /// and URLs.
        /// </summary>
        private Snippets.HighlightTerms highlightTerms { get; set; } = Snippets.HighlightTerms.None;
        /// <summary>
        /// Only its count matters: queued query strings are never read back, and the follow-up
        /// search uses whatever query the form holds when it runs.
        /// </summary>
        private List<string> searchQueryBackLog { get; set; } = new List<string>();
        /// <summary>
        /// True only while a search is in progress; new requests arriving then are queued instead
        /// of starting a parallel search.
        /// </summary>
        private bool searchIsRunning { get; set; } = false;
        /// <summary>
        /// Display labels produced by the last SearchResults; both stay empty until the first
        /// search finishes.
        /// </summary>
        private string resultsContextLabelCount { get; set; } = string.Empty;
        private string resultsContextLabelPaging { get; set; } = string.Empty;
        /// <summary>
        /// Set to "hasmouse" when the JavaScript check reports a mouse; used both as a flag for the
        /// Esc tip and as a CSS class on the export block.
        /// </summary>
        private string hasmouse = "";
        /// <summary>
        /// Tracks focus on the editable query box so the clear button is only rendered while the
        /// box is focused and non-empty.
        /// </summary>
        private bool queryFocused { get; set; } = false;
        /// <summary>
        /// Pointer position at the last mousedown on any result row, compared against the click
        /// position to tell a click from a drag.
        /// </summary>
        private double pressOriginX;
        private double pressOriginY;
        /// <summary>
        /// Maximum movement in pixels, on either axis, between mousedown and click that still
        /// counts as a plain click.
        /// </summary>
        private const double dragSlop = 4;

        /// <summary>
        /// Route value from the URL; cast to uint when loading the project.
        /// </summary>
        [Parameter] public int ProjectId { get; set; }
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        /// <summary>
        /// Holds query, collection, include flags, sort and offset; every handler writes here
        /// before searching so UpdateSearch reads one consistent set of options.
        /// </summary>
        [Inject] private SearchForm searchForm { get; set; } = null!;
        [Inject] private ViewModels.Search searchView { get; set; } = null!;
        [Inject] private ViewModels.Crawl crawlView { get; set; } = null!;

        /// <summary>
        /// Called on mousedown of a result row so the following click can measure how far the
        /// pointer moved.
        /// </summary>
        private void RecordPressOrigin(MouseEventArgs e)
        {
            pressOriginX = e.ClientX;
            pressOriginY = e.ClientY;
        }

        /// <summary>
        /// Decides whether a click was really text selection, so selecting text in a result does
        /// not navigate away. For example, press at (100, 200) and release at (103, 200): 3 is
        /// within the 4 pixel slop, so this returns false and the row navigates; release at (106,
        /// 200) moves 6 pixels and returns true.
        /// </summary>
        private bool IsTextSelectionGesture(MouseEventArgs e)
        {
            // A click with a Detail of zero was not produced by a pointer press (for example one
            // triggered from the keyboard), so the recorded origin is meaningless and it counts as
            // a plain click.
            if (e.Detail == 0)
            {
                return false;
            }

            // A Detail above one is a double or triple click, which selects words or lines, so it
            // is treated as selection even without movement.
            return e.Detail > 1
                || Math.Abs(e.ClientX - pressOriginX) > dragSlop
                || Math.Abs(e.ClientY - pressOriginY) > dragSlop;
        }

        /// <summary>
        /// Bound to the hidden query input; every write through this setter stores the query and
        /// starts a new search from the first page.
        /// </summary>
        private string searchFormQueryHandler
        {
            get { return searchForm.Query; }
            // The search task is discarded, so the setter returns at once and the search finishes
            // and re-renders on its own.
            set { searchForm.Query = value; _ = UpdateSearch(limit: 20, offset: 0); }
        }

        /// <summary>
        /// Bound to the Include External checkbox; toggling it searches again from offset 0.
        /// </summary>
        private bool searchFormExternalHandler
        {
            get { return searchForm.IncludeExternal; }
            set { searchForm.IncludeExternal = value; _ = UpdateSearch(limit: 20, offset: 0); }
        }

        /// <summary>
        /// Bound to the Include NoRobots checkbox; toggling it searches again from offset 0.
        /// </summary>
        private bool searchFormNoRobotsHandler
        {
            get { return searchForm.IncludeNoRobots; }
            set { searchForm.IncludeNoRobots = value; _ = UpdateSearch(limit: 20, offset: 0); }
        }

        /// <summary>
        /// Form submit handler; re-runs the current query from the first page with the default
        /// limit of 20.
        /// </summary>
        private async void HandleSearchSubmit()
        {
            await UpdateSearch(limit: 20, offset: 0);
        }

        /// <summary>
        /// Handles the sort select. The selected option value is split by SearchSortHelper into a
        /// field and a direction stored on the form.
        /// </summary>
        private async void OnSortChange(ChangeEventArgs e)
        {
            var value = e.Value?.ToString() ?? "";
            // An empty option value leaves the current sort and results untouched.
            if (string.IsNullOrEmpty(value) || searchForm == null) return;

            (searchForm.SortField, searchForm.SortDirection) = SearchSortHelper.GetSortableSplitProperties(value);
            // Sorting changes the order of every page, so the search restarts at offset 0 rather
            // than staying on the current page.
            await UpdateSearch(limit: 20, offset: 0);
            // Removes focus from the select once the new results are in, so later key presses are
            // not taken by the select.
            await JS.InvokeVoidAsync("document.activeElement.blur");
        }

        /// <summary>
        /// Order matters here: the view model and project must exist before SetProject, the
        /// families must be known before the first render of the optional fields, and only then is
        /// the first search run.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            mainLayout?.SetMainClass("search");

            this.view = new ViewModels.Search();
            this.projects = new Models.Projects();
            // ProjectId comes from an int route segment and is cast to the uint the lookup
            // expects.
            this.project = await this.projects.GetById((uint)ProjectId);

            // if there's a mouse (and not a touchscreen) then show the Esc tip
            try
            {
                // Any exception from this interop call, or a false answer, leaves hasmouse empty
                // so the Esc tip stays hidden.
                if (await JS.InvokeAsync<bool>("hasMouse"))
                {
                    hasmouse = "hasmouse";
                }
            }
            catch (Exception)
            { }

            // The view model needs the project before GetResults can run in UpdateSearch.
            view.SetProject(project);
            auxiliaryFamilies = await new ResourcesAuxiliary().GetFamilies(project.Id);
            // Uses the offset already stored on the injected form instead of 0, so the page last
            // shown through that form is requested again on load.
            await UpdateSearch(limit: 20, offset: searchForm.Offset);
        }

        /// <summary>
        /// Runs one search with the form's current options and the given page window, then
        /// publishes results, pages, labels and highlight terms and re-renders. Callers fire it
        /// from setters, event handlers and initialization; the running flag and backlog keep only
        /// one search in flight.
        /// </summary>
        public async Task UpdateSearch(uint limit = 20, uint offset = 0)
        {
            // optimistic concurrency: queue up the latest query and return if we are still running the previous query
            if (searchIsRunning)
            {
                // Example: a search for "a" is running, then the query changes to "ab" and then
                // "abc". Both calls land here and return, leaving two entries; when the "a" search
                // ends, a single follow-up search runs and reads "abc" from the form.
                searchQueryBackLog.Add(searchForm.Query);
                return;
            }
            else
            {
                // Starting a fresh search makes any queued requests obsolete, since this run
                // already reads the form's latest values.
                searchQueryBackLog.Clear();
            }

            // The field is copied to a local so the closure below uses the same instance that was
            // checked for null.
            var searchInstance = view;
            if (searchInstance == null) return;
            searchIsRunning = true;
            try
            {
                // Limits and offset are set on the view model before GetResults, which runs in the
                // same call chain.
                searchInstance.SetSearchLimits(limit, offset);
                // GetResults runs on a thread-pool thread so the UI stays responsive; indexId is
                // left null and redirect destinations are always included.
                SearchResults results = await Task.Run(() => searchInstance.GetResults(
                    queryText: searchForm.Query,
                    collection: searchForm.ResourceCollection,
                    includeExternal: searchForm.IncludeExternal,
                    includeNoRobots: searchForm.IncludeNoRobots,
                    sortField: searchForm.SortField,
                    sortDirection: searchForm.SortDirection,
                    indexId: null,
                    includeRedirectDestinations: true
                ));

                // The offset is stored on the form only after the results arrive, so a failed
                // search keeps the previous page position.
                searchForm.Offset = offset;
                // Highlight terms are recomputed from the same query text that produced these
                // results.
                highlightTerms = Snippets.GetHighlightTerms(searchForm.Query);
                searchResults = results.Items;
                searchPages = results.Pages;
                resultsContextLabelCount = results.GetContextLabelCount();
                resultsContextLabelPaging = results.GetContextLabelPaging();

                searchIsRunning = false;
            }
            finally
            {
                // The flag is cleared even if GetResults throws; an exception then propagates to
                // the caller and skips the re-render and backlog step below.
                searchIsRunning = false;
            }

            // InvokeAsync moves the re-render onto the renderer's context, since the code after
            // the awaited Task.Run may resume elsewhere.
            await InvokeAsync(() => StateHasChanged());
            // Requests that arrived while this search ran are served by one more search; it always
            // starts at limit 20, offset 0, even if the queued request was a page button.
            if (searchQueryBackLog.Count > 0)
            {
                await UpdateSearch(20, 0);
            }
        }

        /// <summary>
        /// Goes through the query handler so clearing also triggers a search from the first page.
        /// </summary>
        private void ClearQuery()
        {
            searchFormQueryHandler = string.Empty;
        }

        /// <summary>
        /// Builds a URL without a leading slash, so NavigationManager resolves it against the app's
        /// base URI; for project 3 and resource 42 it is "search/3/resource/42/".
        /// </summary>
        private void NavigateToResource(uint resourceId)
        {
            string url = $"search/{ProjectId}/resource/{resourceId}/";
            navigationManager.NavigateTo(url);
        }

        /// <summary>
        /// Builds the page markup. The first integer argument of each call is a sequence number
        /// Blazor uses to match elements between renders; each call site keeps a fixed number,
        /// including those inside conditionals and loops.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "content__main");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "content__main__wrap");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "content__main__search");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "heading");
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "heading__icon");
            __builder.OpenElement(10, "img");
            // Project and view may still be null on the first render, before OnInitializedAsync
            // has finished, so these attributes receive null instead of throwing.
            __builder.AddAttribute(11, "src", project?.GetProjectIconDataURI());
            __builder.AddAttribute(12, "alt", "Icon for " + view?.DisplayTitle);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\r\n                ");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "heading__title");
            __builder.OpenElement(16, "h1");
            __builder.OpenElement(17, "span");
            __builder.AddContent(18, view?.DisplayTitle);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\r\n                    ");
            __builder.OpenElement(20, "div");
            __builder.OpenElement(21, "span");
            __builder.AddContent(22, view?.DisplayUrl);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\r\n\r\n            ");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "content__main__search__form");
            // The form model is the injected SearchForm, so option controls inside it read and
            // write the same object UpdateSearch reads.
            __builder.OpenComponent<EditForm>(26);
            __builder.AddComponentParameter(27, "class", "content__main__form");
            __builder.AddComponentParameter(28, "name", "search");
            __builder.AddComponentParameter(29, "Model", searchForm);
            // OnSubmit fires on every submit without requiring validation, running
            // HandleSearchSubmit.
            __builder.AddComponentParameter(30, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, HandleSearchSubmit));
            __builder.AddAttribute(31, "ChildContent", (RenderFragment<EditContext>)(context => __builder2 =>
            {
                __builder2.OpenElement(32, "div");
                __builder2.AddAttribute(33, "class", "field__text");
                // The hidden input carries the two-way binding of the query; the editable div
                // below has no binding of its own, so only this input's change event writes the
                // query back and starts a search.
                __builder2.OpenElement(34, "input");
                __builder2.AddAttribute(35, "id", "queryInput");
                __builder2.AddAttribute(36, "tabindex", "-1");
                __builder2.AddAttribute(37, "class", "field__text__query__input");
                __builder2.AddAttribute(38, "type", "text");
                __builder2.AddAttribute(39, "aria-hidden", "true");
                __builder2.AddAttribute(40, "value", BindConverter.FormatValue(searchFormQueryHandler));
                // CreateBinder routes the change through searchFormQueryHandler's setter, so a
                // changed value both updates the form and starts a search.
                __builder2.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, __value => searchFormQueryHandler = __value, searchFormQueryHandler));
                // Tells the renderer that the change event updates the value attribute, keeping
                // the rendered value in step with the bound query.
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(42, "\r\n                        ");
                __builder2.OpenElement(43, "div");
                // Visible query box; it is contenteditable rather than an input and takes tab
                // order 2, while the bound input is skipped by tabbing and hidden from assistive
                // technology.
                __builder2.AddAttribute(44, "id", "queryEditable");
                __builder2.AddAttribute(45, "tabindex", "2");
                __builder2.AddAttribute(46, "class", "field__text__query");
                __builder2.AddAttribute(47, "contenteditable", "true");
                __builder2.AddAttribute(48, "autocomplete", "off");
                __builder2.AddAttribute(49, "placeholder", "Search");
                __builder2.AddAttribute(50, "autocorrect", "off");
                __builder2.AddAttribute(51, "autocapitalize", "off");
                __builder2.AddAttribute(52, "spellcheck", "false");
                // Carries the current query as an attribute on the editable element.
                __builder2.AddAttribute(53, "data-query", searchFormQueryHandler);
                __builder2.AddAttribute(54, "aria-label", "Search query with syntax highlighting");
                __builder2.AddAttribute(55, "role", "searchbox");
                // Focus and blur update queryFocused, which re-renders to show or hide the clear
                // button.
                __builder2.AddAttribute(56, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { queryFocused = true; }));
                __builder2.AddAttribute(57, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { queryFocused = false; }));
                __builder2.CloseElement();
                // The clear button appears only when there is text to clear and the query box has
                // focus.
                if (!string.IsNullOrEmpty(searchForm.Query) && queryFocused)
                {
                    __builder2.OpenElement(58, "button");
                    __builder2.AddAttribute(59, "type", "button");
                    __builder2.AddAttribute(60, "tabindex", "-1");
                    __builder2.AddAttribute(61, "class", "field__text__clear");
                    // Preventing default on mousedown keeps focus in the query box; otherwise blur
                    // would set queryFocused to false and remove the button before its click
                    // fired.
                    __builder2.AddEventPreventDefaultAttribute(62, "onmousedown", true);
                    __builder2.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearQuery));
                    // The click neither submits the form nor reaches ancestor handlers; it only
                    // clears the query.
                    __builder2.AddEventPreventDefaultAttribute(64, "onclick", true);
                    __builder2.AddEventStopPropagationAttribute(65, "onclick", true);
                    __builder2.AddAttribute(66, "aria-label", "Clear search query");
                    __builder2.AddMarkupContent(67, "<span aria-hidden=\"true\">×</span>");
                    __builder2.CloseElement();
                }
                // A submit button, so pressing it runs HandleSearchSubmit through the EditForm.
                __builder2.AddMarkupContent(68, "<button type=\"submit\" tabindex=\"3\"><span class=\"reader\">Search Project</span><span class=\"icon\" aria-hidden=\"true\">%</span></button>");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(69, "\r\n                    ");
                // Static guide of searchable fields with an example for each; the optional rows
                // below depend on auxiliaryFamilies.
                __builder2.OpenElement(70, "div");
                __builder2.AddAttribute(71, "id", "querySuggest");
                __builder2.AddAttribute(72, "class", "content__main__form__suggest");
                __builder2.OpenElement(73, "div");
                __builder2.AddAttribute(74, "class", "content__main__form__suggest__guide");
                __builder2.AddMarkupContent(75, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"String Datatype\"><span class=\"icon\" aria-hidden=\"true\">q</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\">Fulltext</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\">(any text)</div></a>\r\n                            ");
                __builder2.AddMarkupContent(76, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"String Datatype\"><span class=\"icon\" aria-hidden=\"true\">q</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\"><span class=\"nonessential\">HTTP </span>Headers</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\"><span class=\"content__main__form__suggest__guide__field__eg__field\">headers:</span> application/pdf</div></a>\r\n                            ");
                __builder2.AddMarkupContent(77, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"String Datatype\"><span class=\"icon\" aria-hidden=\"true\">q</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\">URL</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\"><span class=\"content__main__form__suggest__guide__field__eg__field\">url:</span> /path/of/interest/</div></a>\r\n                            ");
                __builder2.AddMarkupContent(78, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"Integer Datatype\"><span class=\"icon\" aria-hidden=\"true\">1</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\">Status</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\"><span class=\"content__main__form__suggest__guide__field__eg__field\">status:</span> &gt;=400</div></a>\r\n                            ");
                __builder2.AddMarkupContent(79, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"Integer Datatype\"><span class=\"icon\" aria-hidden=\"true\">1</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\">Size (bytes)</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\"><span class=\"content__main__form__suggest__guide__field__eg__field\">size:</span> &gt;1000000</div></a>\r\n                            ");
                __builder2.AddMarkupContent(80, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"Integer Datatype\"><span class=\"icon\" aria-hidden=\"true\">1</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\">Download<span class=\"nonessential\"> Time</span> (ms)</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\"><span class=\"content__main__form__suggest__guide__field__eg__field\">time:</span> &gt;=1000</div></a>\r\n                            ");
                __builder2.AddMarkupContent(81, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"Boolean Datatype\"><span class=\"icon\" aria-hidden=\"true\">2</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\">Redirect</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\"><span class=\"content__main__form__suggest__guide__field__eg__field\">redirect:</span> true</div></a>");
                // Search click, impression and canonical fields are listed only when search data
                // exists for the project. Analytics views need analytics data.
                if (auxiliaryFamilies.hasSearch)
                {
                    __builder2.AddMarkupContent(82, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"Integer Datatype\"><span class=\"icon\" aria-hidden=\"true\">1</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\">Search Clicks</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\"><span class=\"content__main__form__suggest__guide__field__eg__field\">search.clicks:</span> &gt;0</div></a>\r\n                            ");
                    __builder2.AddMarkupContent(83, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"Integer Datatype\"><span class=\"icon\" aria-hidden=\"true\">1</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\">Search Impressions</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\"><span class=\"content__main__form__suggest__guide__field__eg__field\">search.impressions:</span> &gt;=100</div></a>");
                    __builder2.AddMarkupContent(84, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"String Datatype\"><span class=\"icon\" aria-hidden=\"true\">q</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\">Search Canonical</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\"><span class=\"content__main__form__suggest__guide__field__eg__field\">search.canonical:</span> other</div></a>");
                }
                // The analytics row is added only when the project has analytics data.
                if (auxiliaryFamilies.hasAnalytics)
                {
                    __builder2.AddMarkupContent(85, "<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"Integer Datatype\"><span class=\"icon\" aria-hidden=\"true\">1</span></div>\r\n                                <div class=\"content__main__form__suggest__guide__field__name\">Analytics Views</div>\r\n                                <div class=\"content__main__form__suggest__guide__field__eg\"><span class=\"content__main__form__suggest__guide__field__eg__field\">analytics.views:</span> &gt;=100</div></a>");
                }
                __builder2.OpenElement(86, "p");
                __builder2.AddMarkupContent(87, "\r\n                                Fields can be combined with (case-sensitive) ");
                __builder2.AddMarkupContent(88, "<strong>AND</strong>, ");
                __builder2.AddMarkupContent(89, "<strong>OR</strong>, or ");
                __builder2.AddMarkupContent(90, "<strong>NOT</strong>.\r\n");
                // The keyboard tip is shown only when the mouse check succeeded during
                // initialization.
                if (hasmouse == "hasmouse")
                {
                    __builder2.AddContent(91, (MarkupString)"<span>Esc</span> or <span>↑</span> to close.");
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(92, "\r\n                        <div class=\"content__main__form__suggest__canned\"></div>");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(93, "\r\n                    ");
                __builder2.OpenElement(94, "div");
                __builder2.AddAttribute(95, "class", "content__main__form__body__options");
                __builder2.OpenElement(96, "div");
                __builder2.AddAttribute(97, "class", "content__main__form__body__options__collection");
                // One radio per collection the form offers; the checked one matches the form's
                // current collection.
                foreach (ResourceCollection collection in searchForm.GetResourceCollections())
                {
                    __builder2.OpenElement(98, "label");
                    __builder2.OpenElement(99, "span");
                    __builder2.AddAttribute(100, "class", "radio");
                    __builder2.OpenElement(101, "input");
                    __builder2.AddAttribute(102, "name", "collection");
                    __builder2.AddAttribute(103, "type", "radio");
                    __builder2.AddAttribute(104, "tabindex", "4");
                    // The enum value is passed as an object for the value attribute; checked
                    // compares it with the form's collection.
                    __builder2.AddAttribute(105, "value", (object)collection);
                    __builder2.AddAttribute(106, "checked", searchForm.ResourceCollection == collection);
                    // Each radio's handler captures its own loop value, sets it on the form and
                    // searches again from the first page.
                    __builder2.AddAttribute(107, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async () =>
                    {
                        searchForm.ResourceCollection = collection;
                        await UpdateSearch(20, 0);
                    }));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(108, "<span class=\"radio__tick\"></span>");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(109, "\r\n                                ");
                    __builder2.AddContent(110, collection.ToString());
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(111, "\r\n                        ");
                __builder2.OpenElement(112, "div");
                __builder2.AddAttribute(113, "class", "content__main__form__body__options__external");
                __builder2.OpenElement(114, "label");
                __builder2.OpenElement(115, "span");
                __builder2.AddAttribute(116, "class", "checkbox");
                __builder2.OpenElement(117, "input");
                __builder2.AddAttribute(118, "type", "checkbox");
                __builder2.AddAttribute(119, "tabindex", "5");
                // Checkbox state is formatted from and bound back through
                // searchFormExternalHandler, whose setter starts the search.
                __builder2.AddAttribute(120, "checked", BindConverter.FormatValue(searchFormExternalHandler));
                __builder2.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, __value => searchFormExternalHandler = __value, searchFormExternalHandler));
                __builder2.SetUpdatesAttributeName("checked");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(122, "<span class=\"checkbox__tick\"></span>");
                __builder2.CloseElement();
                __builder2.AddContent(123, " Include External");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(124, "\r\n                        ");
                __builder2.OpenElement(125, "div");
                __builder2.AddAttribute(126, "class", "content__main__form__body__options__sort");
                // Unbound select; its change runs OnSortChange, and the current choice is marked
                // by the selected attribute on each option.
                __builder2.OpenElement(127, "select");
                __builder2.AddAttribute(128, "name", "sort");
                __builder2.AddAttribute(129, "tabindex", "7");
                __builder2.AddAttribute(130, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSortChange));
                // Clicks on the select do not propagate to ancestor handlers.
                __builder2.AddEventStopPropagationAttribute(131, "onclick", true);
                // The available sort options depend on which auxiliary families exist, so sorting
                // by search or analytics fields is only offered when that data is present.
                foreach (DictionaryEntry option in SearchSortHelper.GetSortableOptions(false, auxiliaryFamilies.hasSearch, auxiliaryFamilies.hasAnalytics))
                {
                    __builder2.OpenElement(132, "option");
                    __builder2.AddAttribute(133, "value", option.Value);
                    // A null value leaves the attribute out, so only the option matching the
                    // form's current sort is marked selected.
                    __builder2.AddAttribute(134, "selected", option.Value?.ToString() == searchForm.GetCurrentSortableValue() ? "selected" : null);
                    __builder2.AddContent(135, option.Key);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(136, "\r\n                        ");
                __builder2.OpenElement(137, "div");
                __builder2.AddAttribute(138, "class", "content__main__form__body__options__norobots");
                __builder2.OpenElement(139, "label");
                __builder2.OpenElement(140, "span");
                __builder2.AddAttribute(141, "class", "checkbox");
                __builder2.OpenElement(142, "input");
                __builder2.AddAttribute(143, "type", "checkbox");
                __builder2.AddAttribute(144, "tabindex", "6");
                // Same binding pattern as Include External, through searchFormNoRobotsHandler.
                __builder2.AddAttribute(145, "checked", BindConverter.FormatValue(searchFormNoRobotsHandler));
                __builder2.AddAttribute(146, "onchange", EventCallback.Factory.CreateBinder(this, __value => searchFormNoRobotsHandler = __value, searchFormNoRobotsHandler));
                __builder2.SetUpdatesAttributeName("checked");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(147, "<span class=\"checkbox__tick\"></span>");
                __builder2.CloseElement();
                __builder2.AddContent(148, " Include NoRobots");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(149, "\r\n\r\n\r\n            ");
            __builder.OpenElement(150, "div");
            __builder.AddAttribute(151, "class", "content__main__search__canned");
            __builder.OpenElement(152, "div");
            __builder.AddAttribute(153, "class", "content__main__search__canned__group buttons text");
            __builder.OpenElement(154, "button");
            __builder.AddAttribute(155, "class", "buttons__button");
            __builder.AddAttribute(156, "tabindex", "8");
            // Canned buttons set the options directly, which does not search, then assign the
            // query through the handler last; that single setter call searches with all the new
            // options. Setting the query first would search with the old options.
            __builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                searchForm.IncludeExternal = true;
                searchForm.ResourceCollection = ResourceCollection.Any;
                // Status range 400 to 499, across all collections and including external
                // resources.
                searchFormQueryHandler = "status: >=400 AND status: <500";
            }));
            __builder.AddMarkupContent(158, "\r\n                        Client Errors\r\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(159, "\r\n                    ");
            __builder.OpenElement(160, "button");
            __builder.AddAttribute(161, "class", "buttons__button");
            __builder.AddAttribute(162, "tabindex", "9");
            __builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                searchForm.IncludeExternal = true;
                searchForm.ResourceCollection = ResourceCollection.Any;
                // Status 500 and above, across all collections and including external resources.
                searchFormQueryHandler = "status: >=500";
            }));
            __builder.AddMarkupContent(164, "\r\n                        Server Errors\r\n                    ");
            __builder.CloseElement();
            // Shown only when search data exists. It limits the search to pages and excludes
            // external resources.
            if (auxiliaryFamilies.hasSearch)
            {
                __builder.OpenElement(165, "button");
                __builder.AddAttribute(166, "class", "buttons__button");
                __builder.AddAttribute(167, "tabindex", "9");
                __builder.AddAttribute(168, "title", "Errors that are still in search results");
                __builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    searchForm.IncludeExternal = false;
                    searchForm.ResourceCollection = ResourceCollection.Page;
                    searchFormQueryHandler = "status: >=400 AND search.impressions: >0";
                }));
                __builder.AddMarkupContent(170, "\r\n                        Search Errors\r\n                    ");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(171, "\r\n                ");
            __builder.OpenElement(172, "div");
            __builder.AddAttribute(173, "class", "content__main__search__canned__group buttons text");
            __builder.OpenElement(174, "button");
            __builder.AddAttribute(175, "class", "buttons__button");
            __builder.AddAttribute(176, "tabindex", "10");
            // Pages only, with a download time of 1000 ms or more.
            __builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                searchForm.IncludeExternal = true;
                searchForm.ResourceCollection = ResourceCollection.Page;
                searchFormQueryHandler = "time: >=1000";
            }));
            __builder.AddMarkupContent(178, "\r\n                        Slow Pages\r\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(179, "\r\n                    ");
            __builder.OpenElement(180, "button");
            __builder.AddAttribute(181, "class", "buttons__button");
            __builder.AddAttribute(182, "tabindex", "11");
            __builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                searchForm.IncludeExternal = false;
                searchForm.ResourceCollection = ResourceCollection.Page;
                // Internal pages whose assets are broken.
                searchFormQueryHandler = "assets: broken";
            }));
            __builder.AddMarkupContent(184, "\r\n                        Missing Media\r\n                    ");
            __builder.CloseElement();
            if (auxiliaryFamilies.hasSearch)
            {
                __builder.OpenElement(185, "button");
                __builder.AddAttribute(186, "class", "buttons__button");
                __builder.AddAttribute(187, "tabindex", "11");
                __builder.AddAttribute(188, "title", "Pages with search clicks, most first");
                // Sort field and direction are set before the query so the triggered search
                // already returns pages ordered by clicks, highest first.
                __builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    searchForm.IncludeExternal = false;
                    searchForm.ResourceCollection = ResourceCollection.Page;
                    searchForm.SortField = ResourceSortField.SearchClicks;
                    searchForm.SortDirection = ResourceSortDirection.Descending;
                    searchFormQueryHandler = "search.clicks: >0";
                }));
                __builder.AddMarkupContent(190, "\r\n                        Search Clicks\r\n                    ");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(191, "\r\n");
            __builder.AddMarkupContent(192, "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>\r\n");
            __builder.OpenElement(193, "div");
            __builder.AddAttribute(194, "class", "content__aside");
            __builder.AddAttribute(195, "id", "results");
            __builder.OpenElement(196, "div");
            __builder.AddAttribute(197, "class", "content__aside__wrap");
            __builder.OpenElement(198, "div");
            __builder.AddAttribute(199, "class", "content__aside__search");
            __builder.OpenElement(200, "div");
            __builder.AddAttribute(201, "class", "pagination");
            __builder.OpenElement(202, "div");
            __builder.AddAttribute(203, "class", "pagination__info");
            // The export button appears only when the last search returned at least one result.
            if (searchResults.Count > 0)
            {
                __builder.OpenElement(204, "div");
                // The hasmouse value is appended as an extra CSS class, empty when no mouse was
                // detected.
                __builder.AddAttribute(205, "class", "pagination__info__export export " + hasmouse);
                __builder.OpenElement(206, "button");
                __builder.AddAttribute(207, "tabindex", "12");
                __builder.AddAttribute(208, "class", "icon");
                __builder.AddEventPreventDefaultAttribute(209, "onclick", true);
                // Prevents the default click action and opens the export modal.
                __builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenExportModal));
                __builder.AddAttribute(211, "aria-label", "Export");
                __builder.AddMarkupContent(212, "<span aria-hidden=\"true\">`</span>");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(213, "span");
            __builder.AddAttribute(214, "class", "pagination__info__paging");
            __builder.AddContent(215, resultsContextLabelPaging);
            __builder.CloseElement();
            __builder.OpenElement(216, "span");
            __builder.AddAttribute(217, "class", "pagination__info__count");
            __builder.AddContent(218, resultsContextLabelCount);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(219, "\r\n                ");
            __builder.OpenElement(220, "div");
            __builder.AddAttribute(221, "class", "pagination__pages");
            __builder.OpenElement(222, "div");
            __builder.AddAttribute(223, "class", "buttons");
            // One button per page entry from the last search; each carries its own limit and
            // offset.
            foreach (SearchPage resultsPage in searchPages)
            {
                __builder.OpenElement(224, "button");
                __builder.AddAttribute(225, "tabindex", "13");
                // CSS classes are built from the page's state; labels "◀◀" and "▶▶" add the rewind
                // and fastforward classes.
                __builder.AddAttribute(226, "class", "buttons__button "
                    + (resultsPage.Current ? "current" : "") + " "
                    + (resultsPage.Extended ? "extended" : "") + " "
                    + (resultsPage.Label == "◀◀" ? "rewind" : "") + " "
                    + (resultsPage.Label == "▶▶" ? "fastforward" : ""));
                // Page buttons pass their own limit and offset, so unlike other controls they keep
                // the current query and options but move the window.
                __builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    await UpdateSearch(resultsPage.Limit, resultsPage.Offset);
                }));
                __builder.AddContent(228, resultsPage.Label);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(229, "\r\n            ");
            __builder.OpenElement(230, "div");
            __builder.AddAttribute(231, "class", "content__aside__search__results");
            // Each row is focusable with role button and can be opened by mouse or keyboard.
            foreach (SearchResult result in searchResults)
            {
                __builder.OpenElement(232, "div");
                __builder.AddAttribute(233, "class", "result");
                __builder.AddAttribute(234, "tabindex", "14");
                __builder.AddAttribute(235, "role", "button");
                // Mousedown records the pointer origin used by the click handler's selection
                // check.
                __builder.AddAttribute(236, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, RecordPressOrigin));
                // A click navigates to the resource detail page unless it turned out to be a text
                // selection.
                __builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) =>
                {
                    if (!IsTextSelectionGesture(e))
                    {
                        NavigateToResource(result.Id);
                    }
                }));
                // Enter or Space on a focused row opens the resource, matching the click behaviour
                // for keyboard users.
                __builder.AddAttribute(238, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async (KeyboardEventArgs e) =>
                {
                    if (e.Key == "Enter" || e.Key == " ")
                    {
                        await Task.Run(() => NavigateToResource(result.Id));
                    }
                }));
                __builder.OpenElement(239, "div");
                __builder.AddAttribute(240, "class", "result__main");
                __builder.OpenElement(241, "div");
                __builder.AddAttribute(242, "class", "result__main__number");
                __builder.OpenElement(243, "span");
                __builder.AddAttribute(244, "class", "result__main__number__label");
                __builder.AddContent(245, result.RowNumber);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(246, "\r\n                        ");
                __builder.OpenElement(247, "div");
                __builder.AddAttribute(248, "class", "result__main__title");
                __builder.OpenElement(249, "span");
                __builder.AddAttribute(250, "class", "result__main__title__label");
                // HighlightField returns markup; casting to MarkupString makes the highlight tags
                // render as elements rather than escaped text.
                __builder.AddContent(251, (MarkupString)Snippets.HighlightField(result.Name, highlightTerms.Title));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(252, "\r\n                        ");
                __builder.OpenElement(253, "div");
                __builder.AddAttribute(254, "class", "result__main__url");
                __builder.OpenElement(255, "span");
                // The link's href is set, but default navigation is prevented and propagation
                // stopped, so the row does not also navigate; the URL is opened through
                // Openers.ExternalUrl instead.
                __builder.OpenElement(256, "a");
                __builder.AddAttribute(257, "target", "_blank");
                __builder.AddAttribute(258, "tabindex", "14");
                __builder.AddAttribute(259, "href", result.Url);
                __builder.AddEventPreventDefaultAttribute(260, "onclick", true);
                __builder.AddEventStopPropagationAttribute(261, "onclick", true);
                __builder.AddAttribute(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async (MouseEventArgs e) =>
                {
                    // The same selection check as the row, so selecting link text does not open
                    // the URL.
                    if (!IsTextSelectionGesture(e))
                    {
                        await Openers.ExternalUrl(result.Url);
                    }
                }));
                __builder.AddContent(263, (MarkupString)Snippets.HighlightField(result.FormattedUrl, highlightTerms.Url));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // Only results reached through a redirect show the source URL, also highlighted
                // with the URL terms.
                if (result.HasRedirectSource)
                {
                    __builder.OpenElement(264, "div");
                    __builder.AddAttribute(265, "class", "result__main__redirect");
                    __builder.OpenElement(266, "span");
                    __builder.AddMarkupContent(267, "<span class=\"icon inline\" aria-hidden=\"true\">R</span> redirected from ");
                    __builder.OpenElement(268, "a");
                    __builder.AddAttribute(269, "target", "_blank");
                    // Same link pattern as the result URL: default prevented, propagation stopped,
                    // opened through Openers.ExternalUrl.
                    __builder.AddAttribute(270, "href", result.Href);
                    __builder.AddEventPreventDefaultAttribute(271, "onclick", true);
                    __builder.AddEventStopPropagationAttribute(272, "onclick", true);
                    __builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async (MouseEventArgs e) =>
                    {
                        if (!IsTextSelectionGesture(e))
                        {
                            await Openers.ExternalUrl(result.Href);
                        }
                    }));
                    __builder.AddContent(274, (MarkupString)Snippets.HighlightField(result.FormattedHref, highlightTerms.Url));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The snippet is shown only when the result has one, converted to highlighted
                // HTML.
                if (result.HasSnippet)
                {
                    __builder.OpenElement(275, "div");
                    __builder.AddAttribute(276, "class", "result__main__snippet");
                    __builder.OpenElement(277, "span");
                    __builder.AddContent(278, (MarkupString)Snippets.ToHighlightedHtml(result.Snippet));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(279, "\r\n                    ");
                __builder.OpenElement(280, "div");
                __builder.AddAttribute(281, "class", "result__aside");
                __builder.OpenElement(282, "div");
                __builder.AddAttribute(283, "class", "result__aside__code");
                __builder.OpenElement(284, "span");
                // Status and time cells take their colour class from the result's CSS class
                // properties.
                __builder.AddAttribute(285, "class", "result__aside__code__status " + result.StatusCssClass);
                __builder.AddAttribute(286, "title", "HTTP Status (" + result.StatusCode + ")");
                __builder.AddContent(287, result.StatusCode);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(288, "\r\n                        ");
                __builder.OpenElement(289, "div");
                __builder.AddAttribute(290, "class", "result__aside__response");
                __builder.OpenElement(291, "span");
                __builder.AddAttribute(292, "class", "result__aside__response__time " + result.TimeInSecondsCssClass);
                __builder.AddAttribute(293, "title", "Download Time (" + result.TimeInSecondsDisplay + ")");
                __builder.AddContent(294, result.TimeInSecondsDisplay);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(295, "\r\n                        ");
                __builder.OpenElement(296, "div");
                __builder.AddAttribute(297, "class", "result__aside__tag");
                __builder.AddMarkupContent(298, "<span class=\"result__aside__tag__bracket\">&lt;</span>");
                __builder.OpenElement(299, "span");
                __builder.AddAttribute(300, "class", "result__aside__tag__value");
                __builder.AddContent(301, result.ResourceType);
                __builder.CloseElement();
                __builder.AddMarkupContent(302, "<span class=\"result__aside__tag__bracket\">&gt;</span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(303, "\r\n                        ");
                __builder.OpenElement(304, "div");
                __builder.AddAttribute(305, "class", "result__aside__links");
                __builder.OpenElement(306, "span");
                // The links health class doubles as the title text.
                __builder.AddAttribute(307, "class", "result__aside__links__health " + result.FormattedLinksHealthCssClass);
                __builder.AddAttribute(308, "title", "Link Status (" + result.FormattedLinksHealthCssClass + ")");
                __builder.AddMarkupContent(309, "<span aria-hidden=\"true\">8</span>");
                __builder.AddMarkupContent(310, "<span class=\"reader\">Link Status</span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(311, "\r\n                        ");
                __builder.OpenElement(312, "div");
                __builder.AddAttribute(313, "class", "result__aside__media");
                __builder.OpenElement(314, "span");
                __builder.AddAttribute(315, "class", "result__aside__media__health " + result.FormattedAssetsHealthCssClass);
                __builder.AddAttribute(316, "title", "Assets Status (" + result.FormattedAssetsHealthCssClass + ")");
                __builder.AddMarkupContent(317, "<span aria-hidden=\"true\">i</span>");
                __builder.AddMarkupContent(318, "<span class=\"reader\">Assets Status</span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        /// <summary>
        /// Opens the export modal for the current query. Does nothing when there is no overlay;
        /// otherwise it reloads the project, builds an export source from the form and families,
        /// and shows ExportForm inside the overlay.
        /// </summary>
        private async Task OpenExportModal()
        {
            Overlay? overlay = mainLayout?.overlay;
            if (overlay is null)
            {
                return;
            }

            Models.Projects projects = new Models.Projects();
            // The project is fetched again by id; when the field is null the id falls back to 0.
            Project project = await projects.GetById(this.project?.Id ?? 0);

            // The source receives the live SearchForm, so the export reflects the query, options
            // and sort in effect when the modal opens.
            QueryExportSource exportSource = new QueryExportSource(
                project,
                searchForm,
                auxiliaryFamilies.hasSearch,
                auxiliaryFamilies.hasAnalytics
            );
            // A per-project key passed to the export form as RecallKey.
            string recallKey = ExportSessions.SearchKey(project.Id);

            RenderFragment body = __builder2 =>
            {
                __builder2.OpenComponent<ExportForm>(319);
                __builder2.AddComponentParameter(320, "Source", exportSource);
                __builder2.AddComponentParameter(321, "RecallKey", recallKey);
                // The export form closes the modal through the overlay captured above.
                __builder2.AddComponentParameter(322, "OnRequestClose", EventCallback.Factory.Create(this, async () => await overlay.CloseContentModal()));
                // Keying on the freshly created source makes each opening render a new ExportForm
                // instance instead of reusing one from a previous opening.
                __builder2.SetKey(exportSource);
                __builder2.CloseComponent();
            };
            overlay.OpenContentModal("Export Data", body);
        }
    }
}
