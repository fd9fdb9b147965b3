/*
 * Renders a project's search page: a heading, a query form with a field guide, canned searches,
 * pagination, an export menu and the result rows. Any change to the query, the collection or the
 * external flag calls UpdateSearch, which sets limits on the view model and runs GetResults on a
 * background task. Results are not read from that call: they arrive through the
 * SearchResults.Instance.Updated event in UpdateResults, which stores rows and page buttons and
 * re-renders. The searchIsRunning flag lets only one search run at a time, and requests made
 * meanwhile cause a single rerun. Both subscriptions are removed on the first location change.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welbetor.Events;
using Welbetor.Models;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;

#pragma warning disable IDE1006

namespace Welbetor.Pages
{
    /// <summary>
    /// The int route constraint means a non-numeric project segment does not match this page at
    /// all.
    /// </summary>
    [Route("/search/{ProjectId:int}/")]
    public class Search : ComponentBase
    {
        /// <summary>
        /// Supplied by the enclosing layout, so it can be null when the page is rendered outside
        /// it; OnInitialized uses a null-conditional call for that reason.
        /// </summary>
        [CascadingParameter]
        private MainLayout mainLayout { get; set; }

        [Parameter]        
        public int ProjectId { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Holds the query, resource collection, external flag and offset that every search, export
        /// URL and canned button reads and writes.
        /// </summary>
        [Inject]
        private ViewModels.SearchForm SearchForm { get; set; }

        [Inject]
        private ViewModels.Search SearchView { get; set; }

        [Inject]
        private ViewModels.Crawl CrawlView { get; set; }

        private string appDir = Settings.ApplicationDataDirectory;

        /// <summary>
        /// Replaced wholesale by UpdateResults with the event's items; BuildResults renders one row
        /// per entry, and BuildPagination shows the export menu only while it is non-empty.
        /// </summary>
        private List<SearchResult> searchResults = new();

        /// <summary>
        /// Page buttons from the last result set, each carrying the limit and offset that its click
        /// passes back to UpdateSearch.
        /// </summary>
        private List<SearchPage> searchPages = new();

        /// <summary>
        /// Only its count is used: a non-zero count after results arrive triggers one rerun with
        /// the current form state, not one search per entry.
        /// </summary>
        private List<string> searchQueryBackLog = new();

        private Project project;

        /// <summary>
        /// The page's own search view model, created in OnInitialized; UpdateSearch sets limits and
        /// calls GetResults on this instance, not on the injected SearchView.
        /// </summary>
        private ViewModels.Search view;

        private Projects projects;

        /// <summary>
        /// Set when a search starts and cleared only in UpdateResults, so a search whose results
        /// never arrive through the event keeps later requests queued.
        /// </summary>
        private bool searchIsRunning;

        private bool exportIsRunning;

        /// <summary>
        /// Texts taken from the result set and rendered as-is in the pagination header; empty until
        /// the first results arrive.
        /// </summary>
        private string resultsContextLabelCount = string.Empty;

        private string resultsContextLabelPaging = string.Empty;

        /// <summary>
        /// Rows of the query guide shown under the search box; Name is inserted as raw markup so it
        /// may carry span tags, while Example is HTML-encoded by GuideFieldMarkup and a null Field
        /// marks the plain full-text row.
        /// </summary>
        private static readonly (string DataType, string Icon, string Name, string? Field, string Example)[] queryGuideFields =
        {
            ("String", "q", "Fulltext", null, "(any text)"),
            ("String", "q", "<span class=\"nonessential\">HTTP </span>Headers", "headers:", "application/pdf"),
            ("String", "q", "URL", "url:", "/path/of/interest/"),
            ("Integer", "1", "Status", "status:", ">=400"),
            ("Integer", "1", "Size (bytes)", "size:", ">1000000"),
            ("Integer", "1", "Download<span class=\"nonessential\"> Time</span> (ms)", "time:", ">=1000"),
            ("Boolean", "2", "Redirect", "redirect:", "true"),
            ("Boolean", "2", "Norobots", "norobots:", "true"),
        };

        /// <summary>
        /// Builds the CSV export link from the current form state, e.g. ProjectId 3, query "status:
        /// &gt;=400", collection Any and external on give
        /// "/api/sheet/csv/projects/3?query=status%3a+%3e%3d400&amp;type=any&amp;external=1".
        /// </summary>
        private string csvDownloadUrl
        {
            get
            {
                return string.Format("/api/sheet/csv/projects/{0}?query={1}&type={2}&external={3}",
                    ProjectId,
                    HttpUtility.UrlEncode(SearchForm.Query),
                    SearchForm.ResourceCollection.ToString().ToLower(),
                    SearchForm.IncludeExternal ? "1" : "0"
                );
            }
        }

        /// <summary>
        /// Same parameters as csvDownloadUrl, pointing at the Excel endpoint instead.
        /// </summary>
        private string excelDownloadUrl
        {
            get
            {
                return string.Format("/api/sheet/excel/projects/{0}?query={1}&type={2}&external={3}",
                    ProjectId,
                    HttpUtility.UrlEncode(SearchForm.Query),
                    SearchForm.ResourceCollection.ToString().ToLower(),
                    SearchForm.IncludeExternal ? "1" : "0"
                );
            }
        }

        /// <summary>
        /// Stored in a field so the same delegate instance can be unsubscribed in LocationChanged;
        /// a new delegate would not match the one added.
        /// </summary>
        private Events.SearchResultsUpdatedEventHandler SearchHandler;

        /// <summary>
        /// Either empty or "hasmouse"; it becomes a CSS class on the export menu and decides
        /// whether the keyboard hint is shown in the query guide.
        /// </summary>
        private string hasmouse = "";

        /// <summary>
        /// Either empty or "visible", appended to the export menu's class list.
        /// </summary>
        private string toggleExportOptionsClass = string.Empty;

        /// <summary>
        /// Binding target for the query input; writing it stores the query and immediately starts a
        /// search, whose Task is not awaited.
        /// </summary>
        private string searchFormQueryHandler
        {
            get
            {
                return SearchForm.Query;
            }
            set
            {
                SearchForm.Query = value;
                UpdateSearch();
            }
        }

        /// <summary>
        /// Binding target for the Include External checkbox; like the query handler, each write
        /// starts a new search.
        /// </summary>
        private bool searchFormExternalHandler
        {
            get
            {
                return SearchForm.IncludeExternal;
            }
            set
            {
                SearchForm.IncludeExternal = value;
                UpdateSearch();
            }
        }

        /// <summary>
        /// Flips the export menu between hidden and visible by swapping the class between empty and
        /// "visible".
        /// </summary>
        private void ToggleExportOptionsVisibility(MouseEventArgs eva)
        {
            this.toggleExportOptionsClass = this.toggleExportOptionsClass == string.Empty ? "visible" : string.Empty;
        }

        /// <summary>
        /// Builds an export file from the current form state and hands it to the platform save
        /// dialogue, if one is registered.
        /// </summary>
        private async Task ExportSearchResults(ExportFileType fileType)
        {
            var apiView = new ViewModels.Api();
            var query = SearchForm.Query;
            var includeExternal = SearchForm.IncludeExternal;
            var projects = new Welbetor.Models.Projects();
            // Reloads the project by id, falling back to id 0 when the page's project has not been
            // loaded.
            var project = await projects.GetById(this.project?.Id ?? 0);
            var resourceFilter = SearchForm.ResourceCollection;
            var export = new Welbetor.Utils.Export();
            var fileName = await export.GenerateResults(project, query, resourceFilter, includeExternal, fileType);
            // The save dialogue is resolved from the service helper at call time; when it or the
            // generated file name is null the export ends silently.
            var fileSaveDialogue = ServiceHelper.Default?.GetService<IFileSaveDialogue>();
            if (fileSaveDialogue != null && fileName != null)
            {
                await fileSaveDialogue.Save(fileName);
            }
        }

        /// <summary>
        /// Runs as async void, so the first render can happen before the project is loaded; the
        /// rendering helpers use null-conditional access to cope with that.
        /// </summary>
        protected override async void OnInitialized()
        {
            this.mainLayout?.SetMainClass("search");
            this.view = new ViewModels.Search();
            this.projects = new Models.Projects();
            // The route's int parameter is cast to the uint id the model expects.
            this.project = await this.projects.GetById((uint)this.ProjectId);

            // Any failure of the JavaScript interop call is swallowed, leaving hasmouse empty so
            // the page still initialises.
            try
            {
                if (await JS.InvokeAsync<bool>("hasMouse"))
                {
                    this.hasmouse = "hasmouse";
                }
            }
            catch (Exception)
            {
            }

            // The view needs the project before any search, so this comes before the first
            // UpdateSearch below.
            this.view.SetProject(this.project);
            // Both subscriptions are added here and removed together in LocationChanged.
            this.NavigationManager.LocationChanged += this.LocationChanged;
            this.SearchHandler = new Welbetor.Events.SearchResultsUpdatedEventHandler(this.UpdateResults);
            Events.SearchResults.Instance.Updated += this.SearchHandler;
            base.OnInitialized();
            // Starts at the offset saved by the last completed UpdateSearch, with a page size of
            // 20, so the form's stored offset decides which page shows first.
            await UpdateSearch(20, SearchForm.Offset);
        }

        /// <summary>
        /// Detaches both handlers on the first navigation, e.g. when NavigateToResource leaves for
        /// a resource page, so a later result event does not update this page.
        /// </summary>
        private void LocationChanged(object sender, LocationChangedEventArgs e)
        {
            NavigationManager.LocationChanged -= this.LocationChanged;
            Events.SearchResults.Instance.Updated -= SearchHandler;
        }

        /// <summary>
        /// Handler for the shared results event; it copies items, pages and the two labels into
        /// fields, ends the running state and re-renders.
        /// </summary>
        public async void UpdateResults(object? sender, SearchResultsEventArgs eva)
        {
            if (this.exportIsRunning == true)
            {
                return;
            }
            // The event's result supplies both the rows and the page buttons, so the list and the
            // pagination always come from the same search.
            var res = eva.Result;
            searchResults = res.Items;
            searchPages = res.Pages;
            resultsContextLabelCount = res.GetContextLabelCount();
            resultsContextLabelPaging = res.GetContextLabelPaging();
            // Cleared before the backlog check so the UpdateSearch below is not queued again.
            this.searchIsRunning = false;
            // InvokeAsync moves the re-render onto the component's dispatcher, since the event can
            // be raised from the background task started in UpdateSearch.
            await InvokeAsync(() => StateHasChanged());
            // A non-empty backlog means the form changed while the last search ran; one
            // UpdateSearch with the default limit 20 and offset 0 picks up the latest form state.
            // Three changes during one search still cause only this single rerun.
            if (searchQueryBackLog.Count > 0)
            {
                await InvokeAsync(() => UpdateSearch());
            }
        }

        /// <summary>
        /// Starts a search unless one is running; the default limit is 20 and offset 0, while page
        /// buttons pass their own values.
        /// </summary>
        public async Task UpdateSearch(uint limit = 20, uint offset = 0)
        {
            this.exportIsRunning = false;
            // While a search is running the request is only recorded; its limit and offset are
            // dropped, so a page click made now is replayed by UpdateResults as offset 0.
            if (this.searchIsRunning == true)
            {
                searchQueryBackLog.Add(SearchForm.Query);
                return;
            }
            
            // Clearing the backlog here ensures that requests queued before this search began do
            // not trigger another rerun once its results arrive.
            searchQueryBackLog.Clear();
            this.searchIsRunning = true;
            searchResults.Clear();
            searchPages.Clear();

            // Limits must be set before GetResults, which runs on the task below and reads them
            // from the same view instance.
            this.view?.SetSearchLimits(limit, offset);
            // The value returned by GetResults is discarded; the rows reach this page only through
            // the Updated event handled by UpdateResults.
            await Task.Run(() =>
            {
                return this.view?.GetResults(SearchForm.Query, SearchForm.ResourceCollection, SearchForm.IncludeExternal);
            });
            // Saved only after the background call returns, so OnInitialized can resume from this
            // offset next time.
            SearchForm.Offset = offset;
        }

        /// <summary>
        /// Navigates within the app to a resource's detail route, e.g. project 3 and resource 42
        /// give "search/3/resource/42/", which fires LocationChanged and detaches this page's
        /// handlers.
        /// </summary>
        private void NavigateToResource(uint resourceId)
        {
            var url = $"search/{ProjectId}/resource/{resourceId}/";
            NavigationManager.NavigateTo(url, forceLoad: false);
        }

        /// <summary>
        /// Builds the page in two columns, with the form side and the results side separated by a
        /// resize handle; each helper opens its own region, so its internal sequence numbers can
        /// restart at 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__main__wrap");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "content__main__search");
            BuildHeading(builder, 6);
            BuildSearchForm(builder, 7);
            BuildCannedSearches(builder, 8);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Static markup with the ids and classes that page styles and scripts can hook onto;
            // no .NET handler is attached to it.
            builder.AddMarkupContent(9, "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "content__aside");
            builder.AddAttribute(12, "id", "results");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "content__aside__wrap");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "content__aside__search");
            BuildPagination(builder, 17);
            BuildResults(builder, 18);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the project icon, title and URL; all three tolerate a project or view that is
        /// still null during the first render.
        /// </summary>
        private void BuildHeading(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main__heading");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__main__heading__icon");
            builder.OpenElement(4, "img");
            // The icon is embedded as a data URI produced by the project, so no separate image
            // request is needed.
            builder.AddAttribute(5, "src", project?.GetProjectIconDataURI());
            builder.AddAttribute(6, "alt", "Icon for " + view?.DisplayTitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "content__main__heading__title");
            builder.OpenElement(9, "h1");
            builder.OpenElement(10, "span");
            builder.AddContent(11, view?.DisplayTitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(12, "div");
            builder.OpenElement(13, "span");
            builder.AddContent(14, view?.DisplayUrl);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Wraps the form body in an EditForm bound to SearchForm; no submit handler is set, so
        /// searches come only from the change bindings.
        /// </summary>
        private void BuildSearchForm(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main__search__form");
            builder.OpenComponent<EditForm>(2);
            builder.AddAttribute(3, "class", "content__main__form");
            builder.AddAttribute(4, "Model", (object)SearchForm);
            // The EditForm's child content takes an EditContext; the lambda ignores it and returns
            // BuildSearchFormBody as the fragment.
            builder.AddAttribute(5, "ChildContent", (RenderFragment<EditContext>)(context => BuildSearchFormBody));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders the query input, the field guide, the collection radios and the external
        /// checkbox; each control's change handler writes SearchForm and starts a search.
        /// </summary>
        private void BuildSearchFormBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "field__text");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "id", "queryInput");
            builder.AddAttribute(4, "class", "field__text__query__input");
            builder.AddAttribute(5, "type", "text");
            // Binding through searchFormQueryHandler instead of SearchForm.Query means each change
            // event both stores the text and starts UpdateSearch.
            builder.AddAttribute(6, "value", BindConverter.FormatValue(searchFormQueryHandler));
            builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, value => searchFormQueryHandler = value, searchFormQueryHandler));
            // Tells the renderer that the onchange binder updates "value", so the DOM value and
            // the rendered attribute stay in sync.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "id", "queryEditable");
            builder.AddAttribute(10, "class", "field__text__query");
            builder.AddAttribute(11, "contenteditable", "true");
            builder.AddAttribute(12, "autocomplete", "off");
            builder.AddAttribute(13, "placeholder", "Search");
            builder.AddAttribute(14, "autocorrect", "off");
            builder.AddAttribute(15, "autocapitalize", "off");
            builder.AddAttribute(16, "spellcheck", "false");
            // The editable div gets the current query as a data attribute; it has no .NET binding
            // of its own.
            builder.AddAttribute(17, "data-query", searchFormQueryHandler);
            builder.CloseElement();
            builder.AddMarkupContent(18, "<button type=\"submit\"><span class=\"reader\">Search Project</span><span class=\"icon\">%</span></button>");
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "id", "querySuggest");
            builder.AddAttribute(21, "class", "content__main__form__suggest");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "content__main__form__suggest__guide");
            // Every guide row reuses sequence 24, which is valid here because the rows are plain
            // markup emitted in a fixed order from a static array.
            foreach (var guideField in queryGuideFields)
            {
                builder.AddMarkupContent(24, GuideFieldMarkup(guideField.DataType, guideField.Icon, guideField.Name, guideField.Field, guideField.Example));
            }
            builder.OpenElement(25, "p");
            builder.AddMarkupContent(26, "Fields can be combined with (case-sensitive) <strong>AND</strong>.\n");
            // The keyboard-closing hint appears only when the hasMouse check succeeded during
            // initialisation.
            if (hasmouse == "hasmouse")
            {
                builder.AddMarkupContent(27, "<span>Esc</span> or <span>🠕</span> to close.");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(28, "<div class=\"content__main__form__suggest__canned\"></div>");
            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "content__main__form__body__options");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "content__main__form__body__options__collection");
            // One radio button per resource collection, all sharing the name "collection" so the
            // browser allows only one selection.
            foreach (var collection in SearchForm.GetResourceCollections())
            {
                builder.OpenElement(33, "label");
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "field__clickable field__clickable__radio");
                builder.OpenElement(36, "input");
                builder.AddAttribute(37, "name", "collection");
                builder.AddAttribute(38, "type", "radio");
                builder.AddAttribute(39, "value", collection.ToString());
                // A bool value lets the renderer add or omit the checked attribute depending on
                // the current collection.
                builder.AddAttribute(40, "checked", SearchForm.ResourceCollection == collection);
                // The loop variable is captured per iteration, so each radio sets its own
                // collection before awaiting a fresh search.
                builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async () =>
                {
                    SearchForm.ResourceCollection = collection;
                    await UpdateSearch();
                }));
                builder.CloseElement();
                builder.AddMarkupContent(42, "<span class=\"field__clickable__radio__tick\"></span>");
                builder.CloseElement();
                builder.AddContent(43, " " + collection.ToString());
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "content__main__form__body__options__external");
            builder.OpenElement(46, "label");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "field__clickable field__clickable__checkbox");
            builder.OpenElement(49, "input");
            builder.AddAttribute(50, "type", "checkbox");
            // Uses the same binder pattern as the query input, here updating "checked", so
            // toggling the box both stores the flag and searches.
            builder.AddAttribute(51, "checked", BindConverter.FormatValue(searchFormExternalHandler));
            builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, value => searchFormExternalHandler = value, searchFormExternalHandler));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(53, "<span class=\"field__clickable__checkbox__tick\"></span>");
            builder.CloseElement();
            builder.AddContent(54, " Include External");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds one guide row as raw HTML; only the example is HTML-encoded, while the data type,
        /// icon, name and field are inserted as given.
        /// </summary>
        private static string GuideFieldMarkup(string dataType, string icon, string name, string? field, string example)
        {
            // A null field gives just the encoded example, as in the full-text row; otherwise the
            // field prefix is wrapped in its own span, e.g. "status:" followed by "&gt;=400".
            var exampleMarkup = field == null
                ? WebUtility.HtmlEncode(example)
                : $"<span class=\"content__main__form__suggest__guide__field__eg__field\">{field}</span> {WebUtility.HtmlEncode(example)}";
            // The data type goes into an aria-label while the icon glyph is hidden from screen
            // readers.
            return $"<a class=\"content__main__form__suggest__guide__field\"><div class=\"content__main__form__suggest__guide__field__type\" aria-label=\"{dataType} Datatype\"><span class=\"icon\" aria-hidden=\"true\">{icon}</span></div>"
                + $"<div class=\"content__main__form__suggest__guide__field__name\">{name}</div>"
                + $"<div class=\"content__main__form__suggest__guide__field__eg\">{exampleMarkup}</div></a>";
        }

        /// <summary>
        /// Adds two groups of preset searches: status-based ones over any collection, and page-only
        /// ones for slow pages and missing media.
        /// </summary>
        private void BuildCannedSearches(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main__search__canned");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__main__search__canned__group");
            AddCannedSearchButton(builder, 4, "Client Errors", true, ResourceCollection.Any, "status: >=400 AND status: <500");
            builder.AddMarkupContent(5, " ");
            AddCannedSearchButton(builder, 6, "Server Errors", true, ResourceCollection.Any, "status: >=500");
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "content__main__search__canned__group");
            AddCannedSearchButton(builder, 9, "Slow Pages", true, ResourceCollection.Page, "time: >=1000");
            builder.AddMarkupContent(10, " ");
            AddCannedSearchButton(builder, 11, "Missing Media", false, ResourceCollection.Page, "assets: broken");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a button that applies a preset external flag, collection and query in one click.
        /// </summary>
        private void AddCannedSearchButton(RenderTreeBuilder builder, int sequence, string label, bool includeExternal, ResourceCollection collection, string query)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "content__main__search__canned__buttons__button");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // The flag and collection are written straight to SearchForm without starting a
                // search, so they are in place before the query write below.
                SearchForm.IncludeExternal = includeExternal;
                SearchForm.ResourceCollection = collection;
                // Assigning through the handler property is what starts the search, and because it
                // comes last that single search already uses the preset filters.
                searchFormQueryHandler = query;
            }));
            builder.AddContent(3, label);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders the export menu (only when there are results), the paging and count labels, and
        /// one button per page from the last result set.
        /// </summary>
        private void BuildPagination(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__aside__search__pagination");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__aside__search__pagination__info");
            // With no rows on screen the export menu is left out entirely.
            if (searchResults.Count > 0)
            {
                BuildExportMenu(builder, 4);
            }
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "content__aside__search__pagination__info__paging");
            builder.AddContent(7, resultsContextLabelPaging);
            builder.CloseElement();
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "content__aside__search__pagination__info__count");
            builder.AddContent(10, resultsContextLabelCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "content__aside__search__pagination__pages");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "content__aside__search__pagination__pages__buttons");
            // Buttons are rebuilt from searchPages on every render, so they change only after
            // UpdateResults stores a new page list.
            foreach (var resultsPage in searchPages)
            {
                // Classes are joined with spaces, and unused flags become empty strings; a current
                // plain page gives "...button current   " while "◀◀" and "▶▶" labels add rewind
                // and fastforward.
                var pageClass = "content__aside__search__pagination__pages__buttons__button "
                    + (resultsPage.Current ? "current" : "") + " "
                    + (resultsPage.Extended ? "extended" : "") + " "
                    + (resultsPage.Label == "◀◀" ? "rewind" : "") + " "
                    + (resultsPage.Label == "▶▶" ? "fastforward" : "");
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "class", pageClass);
                // Each button re-runs the search with its own limit and offset; while another
                // search runs this is only queued, as UpdateSearch explains.
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    await UpdateSearch(resultsPage.Limit, resultsPage.Offset);
                }));
                builder.AddContent(18, resultsPage.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders the export toggle button and the CSV and Excel links; visibility comes from the
        /// class string, not from conditional rendering.
        /// </summary>
        private void BuildExportMenu(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            // Combines the hasmouse flag and the visible toggle into the menu's class list, e.g.
            // "... export hasmouse visible".
            builder.AddAttribute(1, "class", "content__aside__search__pagination__info__export export " + hasmouse + " " + toggleExportOptionsClass);
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "icon");
            // Preventing the browser default keeps the button from submitting or navigating, so
            // the click only toggles the menu.
            builder.AddEventPreventDefaultAttribute(4, "onclick", true);
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExportOptionsVisibility));
            builder.AddAttribute(6, "aria-label", "Export Menu");
            builder.AddMarkupContent(7, "<span aria-hidden=\"true\">`</span>");
            builder.CloseElement();
            builder.OpenElement(8, "ul");
            builder.AddAttribute(9, "class", "export__ulink");
            AddExportLink(builder, 10, csvDownloadUrl, ExportFileType.Csv, "Export CSV");
            AddExportLink(builder, 11, excelDownloadUrl, ExportFileType.Excel, "Export Excel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders one export link whose href points at the sheet API while its click also runs
        /// ExportSearchResults for the same file type.
        /// </summary>
        private void AddExportLink(RenderTreeBuilder builder, int sequence, string href, ExportFileType fileType, string label)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "li");
            builder.OpenElement(1, "a");
            builder.AddAttribute(2, "class", "ulink");
            builder.AddAttribute(3, "href", href);
            // The menu is hidden before the export starts, so it closes even if saving takes a
            // while or no save dialogue is available.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                toggleExportOptionsClass = string.Empty;
                await ExportSearchResults(fileType);
            }));
            builder.AddAttribute(5, "download", "download");
            builder.AddContent(6, label);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders one row per stored result; with an empty list only the empty container remains.
        /// </summary>
        private void BuildResults(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__aside__search__results");
            // Every row uses sequence 2; each call opens its own region, so the rows' internal
            // numbering does not clash.
            foreach (var result in searchResults)
            {
                BuildResult(builder, 2, result);
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a result row with its number, name, URL, resource type, status, download time,
        /// and link and asset health markers.
        /// </summary>
        private void BuildResult(RenderTreeBuilder builder, int sequence, SearchResult result)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "result");
            // Clicking anywhere on the row opens the resource's detail page inside the app.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToResource(result.Id)));

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "result__main");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "result__main__title");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "result__main__title__name");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "result__main__title__number");
            builder.AddContent(11, result.RowNumber);
            builder.CloseElement();
            builder.AddContent(12, result.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "result__main__url");
            builder.OpenElement(15, "span");
            builder.OpenElement(16, "a");
            builder.AddAttribute(17, "target", "_blank");
            builder.AddAttribute(18, "href", result.Href);
            // Prevent default and stop propagation together mean a URL click neither follows the
            // href in the app view nor reaches the row's handler, so it does not also open the
            // detail page.
            builder.AddEventPreventDefaultAttribute(19, "onclick", true);
            builder.AddEventStopPropagationAttribute(20, "onclick", true);
            // The URL is opened through the Openers helper instead of by the anchor itself.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await Openers.ExternalUrl(result.Href);
            }));
            builder.AddContent(22, result.Href);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "result__aside");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "result__aside__tag");
            builder.AddMarkupContent(27, "<span class=\"result__aside__tag__bracket\">&lt;</span>");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "result__aside__tag__value");
            builder.AddContent(30, result.ResourceType);
            builder.CloseElement();
            builder.AddMarkupContent(31, "<span class=\"result__aside__tag__bracket\">&gt;</span>");
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "result__aside__code");
            builder.OpenElement(34, "span");
            // The status code's CSS class comes from the result, so colouring rules live in the
            // result model, not here.
            builder.AddAttribute(35, "class", "result__aside__code__status " + result.StatusCssClass);
            builder.AddAttribute(36, "title", "HTTP Status (" + result.StatusCode + ")");
            builder.AddContent(37, result.StatusCode);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "result__aside__response");
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "result__aside__response__time " + result.TimeInSecondsCssClass);
            builder.AddAttribute(42, "title", "Download Time (" + result.TimeInSecondsDisplay + ")");
            builder.AddContent(43, result.TimeInSecondsDisplay);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "result__aside__links");
            builder.OpenElement(46, "span");
            // The tooltip reuses the CSS class text as its description, as does the assets marker
            // below.
            builder.AddAttribute(47, "class", "result__aside__links__health " + result.FormattedLinksHealthCssClass);
            builder.AddAttribute(48, "title", "Link Status (" + result.FormattedLinksHealthCssClass + ")");
            builder.AddContent(49, "8");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "result__aside__media");
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "result__aside__media__health " + result.FormattedAssetsHealthCssClass);
            builder.AddAttribute(54, "title", "Assets Status (" + result.FormattedAssetsHealthCssClass + ")");
            builder.AddContent(55, "i");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
