/*
 * Renders the home page at "/". It has three parts: a form that creates a project from a URL, the
 * user's projects with status icons and action links, and a side column with an Android trial
 * prompt and a news feed. Initialization binds an EditContext to the form model and reads the
 * license level. After the first render, news and projects load concurrently, the page re-renders,
 * and the upgrade nag starts without being awaited. Every render may also redirect a mobile user
 * below Subscriber who has internet to the subscribe page. Creating or deleting a project clears
 * the Projects cache and forces the list to reload.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

using Welbetor.Utils;
using Welbetor.Pages.Shared;
using Welbetor.ViewModels;

namespace Welbetor.Pages;

[Route("/")]
public class Index : ComponentBase
{
    /// <summary>
    /// Form model. Its Url is bound to the InputText and read by HandleProjectUrlInput and
    /// WrappedCreateProject.
    /// </summary>
    private ProjectForm newProjectModel = new();
    /// <summary>
    /// Starts empty and is replaced by projectsView.List each time RefreshProjects completes.
    /// </summary>
    private List<ProjectListable> projectList = new();
    private List<NewsItem> newsListing = new();
    private string licenseText = string.Empty;
    /// <summary>
    /// Separates "not loaded yet" from "loaded and empty", so the empty-list message cannot flash
    /// before the first load finishes.
    /// </summary>
    private bool projectListLoaded;
    /// <summary>
    /// Created in OnInitializedAsync around newProjectModel and handed to the EditForm, so
    /// DataAnnotationsValidator and ValidationMessage work on that model.
    /// </summary>
    private EditContext? projectForm;
    private UserLicenseLevel licenseLevel;
    private UserLicenseOrigin licenseOrigin;
    /// <summary>
    /// Minimum gap between subscription checks in OnAfterRenderAsync, which is eight hours.
    /// </summary>
    private TimeSpan subscribeLastCheckedRelief = new(hours: 8, minutes: 0, seconds: 0);
    /// <summary>
    /// Null means no check has passed yet, so the first render always runs the subscription check.
    /// </summary>
    private DateTime? subscribeLastChecked = null;

    /// <summary>
    /// Every use below null-checks this layout before reaching its overlay.
    /// </summary>
    [CascadingParameter]
    private MainLayout? mainLayout { get; set; }
    [CascadingParameter]
    public GlobalError? error { get; set; }
    [Inject]
    private INetworkStatus networkStatus { get; set; } = default!;
    [Inject]
    private IUserLicense userLicense { get; set; } = default!;
    [Inject]
    private SearchForm searchForm { get; set; } = default!;
    [Inject]
    private NavigationManager navigationManager { get; set; } = default!;
    [Inject]
    private News news { get; set; } = default!;
    [Inject]
    private Projects projectsView { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content__main");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "content__main__wrap");
        builder.AddMarkupContent(4, "<h1>Projects</h1>");
        // Both conditions are needed: an empty list alone is also the state before loading.
        if (projectListLoaded && projectList.Count == 0)
        {
            builder.AddMarkupContent(5, "<p class=\"content__main__message\">You don't have any projects yet. Add a new project to get started.</p>");
        }

        builder.OpenComponent<EditForm>(6);
        builder.AddAttribute(7, "class", "content__main__form");
        builder.AddAttribute(8, "EditContext", projectForm);
        // EditForm's OnSubmit fires whether or not the model validates, so CreateProject runs its
        // own URL check before doing any work.
        builder.AddAttribute(9, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, CreateProject));
        builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
        {
            formBuilder.OpenElement(11, "div");
            formBuilder.AddAttribute(12, "class", "field__text");
            formBuilder.OpenComponent<DataAnnotationsValidator>(13);
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(14, "\r\n                ");
            formBuilder.OpenComponent<InputText>(15);
            formBuilder.AddAttribute(16, "type", "text");
            formBuilder.AddAttribute(17, "autocomplete", "off");
            formBuilder.AddAttribute(18, "placeholder", "https://example.com");
            formBuilder.AddAttribute(19, "autocorrect", "off");
            formBuilder.AddAttribute(20, "autocapitalize", "off");
            formBuilder.AddAttribute(21, "spellcheck", "false");
            formBuilder.AddAttribute(22, "Value", newProjectModel.Url);
            // The two-way binding is written out by hand: ValueChanged stores each edit back into
            // the model.
            formBuilder.AddAttribute(23, "ValueChanged", EventCallback.Factory.Create<string>(this, value => newProjectModel.Url = value));
            // InputText needs ValueExpression to identify the model field inside the EditContext.
            // The ValidationMessage below uses the same expression, so its errors match this
            // input.
            formBuilder.AddAttribute(24, "ValueExpression", (Expression<Func<string>>)(() => newProjectModel.Url));
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(25, "\r\n                ");
            formBuilder.AddMarkupContent(26, "<button type=\"submit\"><span class=\"reader\">Create Project</span><span class=\"icon\">+</span></button>");
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(27, "\r\n            ");
            formBuilder.OpenElement(28, "div");
            formBuilder.AddAttribute(29, "class", "field__errors");
            formBuilder.OpenComponent<ValidationMessage<string>>(30);
            formBuilder.AddAttribute(31, "For", (Expression<Func<string>>)(() => newProjectModel.Url));
            formBuilder.CloseComponent();
            formBuilder.CloseElement();
        }));
        builder.CloseComponent();

        if (projectList == null)
        {
            builder.AddMarkupContent(32, "<div class=\"content__main__projects\"><div class=\"content__main__projects__loading\"><div class=\"content__main__projects__loading__animation\">Loading…</div></div></div>");
        }
        else if (projectList.Count > 0)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "content__main__projects");
            foreach (var project in projectList)
            {
                // Lower-cased enum names become CSS modifier classes. For example, a LinkStatus
                // whose name is Disabled yields the class "disabled" and the title "Link Status
                // (incomplete)".
                var linkStatus = project.LinkStatus.ToString().ToLower();
                var crawlerStatus = project.CrawlerStatus.ToString().ToLower();

                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "content__main__projects__project");
                // Double-clicking a project row resets the search form and opens that project's
                // search page, the same as the search link.
                builder.AddAttribute(37, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToSearch(project.Id)));

                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "content__main__projects__project__details");
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "content__main__projects__project__details__host");
                builder.OpenElement(42, "img");
                builder.AddAttribute(43, "class", "content__main__projects__project__details__host__icon");
                builder.AddAttribute(44, "src", project.IconDataURI);
                builder.AddAttribute(45, "alt", "Icon for project");
                builder.CloseElement();
                builder.AddMarkupContent(46, "\r\n                                ");
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "content__main__projects__project__details__host__text");
                builder.AddContent(49, project.Title);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(50, "\r\n                            ");
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "content__main__projects__project__details__updated");
                builder.AddContent(53, "updated ");
                builder.OpenElement(54, "strong");
                builder.AddContent(55, project.HistoricalTime);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(56, "\r\n                            ");
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "content__main__projects__project__details__index");
                builder.OpenElement(59, "strong");
                // "N0" adds group separators and no decimals, so 12345 shows as "12,345" under an
                // en-US culture.
                builder.AddContent(60, project.IndexCount.ToString("N0"));
                builder.CloseElement();
                builder.AddContent(61, " indexed, ");
                builder.OpenElement(62, "strong");
                builder.AddContent(63, project.QueueCount.ToString("N0"));
                builder.CloseElement();
                builder.AddContent(64, " queued");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(65, "\r\n                        ");

                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "content__main__projects__project__actions");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "content__main__projects__project__actions__status");
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "content__main__projects__project__actions__status__icon " + linkStatus);
                builder.AddAttribute(72, "aria-label", "Link Status");
                builder.AddAttribute(73, "title", $"Link Status ({ (linkStatus == "disabled" ? "incomplete" : linkStatus) })");
                builder.AddContent(74, "8");
                builder.AddMarkupContent(75, "<span class=\"reader\">Link status</span>");
                builder.CloseElement();
                builder.AddMarkupContent(76, "\r\n                                ");
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "content__main__projects__project__actions__status__icon " + crawlerStatus);
                builder.AddAttribute(79, "aria-label", "Robots Index Status");
                builder.AddAttribute(80, "title", $"Robots Index Status ({ crawlerStatus })");
                builder.AddContent(81, "r");
                builder.AddMarkupContent(82, "<span class=\"reader\">Robots.txt status</span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(83, "\r\n                            ");

                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "content__main__projects__project__actions__buttons");
                builder.OpenElement(86, "button");
                builder.AddAttribute(87, "title", "Delete project");
                builder.AddAttribute(88, "class", "content__main__projects__project__actions__buttons__button icon");
                // Since C# 5 each foreach iteration has its own project variable, so every row's
                // closure deletes its own project id.
                builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await DeleteProject(project.Id)));
                builder.AddMarkupContent(90, "<span class=\"reader\">Delete</span>");
                builder.AddMarkupContent(91, "<span aria-hidden=\"true\">#</span>");
                builder.CloseElement();
                builder.AddMarkupContent(92, "                                \r\n                                ");
                builder.OpenElement(93, "a");
                builder.AddAttribute(94, "title", "Project crawler");
                builder.AddAttribute(95, "class", "content__main__projects__project__actions__buttons__button");
                builder.AddAttribute(96, "href", $"/crawler/{ project.Id }/");
                // Clears the shared SearchForm before the link navigates, so the crawler page does
                // not inherit earlier search state.
                builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, searchForm.Reset));
                builder.AddMarkupContent(98, "<span class=\"reader\">Crawl</span>");
                builder.AddMarkupContent(99, "<span aria-hidden=\"true\">)</span>");
                builder.CloseElement();
                builder.AddMarkupContent(100, "\r\n                                ");
                builder.OpenElement(101, "a");
                builder.AddAttribute(102, "title", "Project reports");
                builder.AddAttribute(103, "class", "content__main__projects__project__actions__buttons__button");
                builder.AddAttribute(104, "href", $"/reports/{ project.Id }/");
                builder.AddMarkupContent(105, "<span class=\"reader\">Reports</span>");
                builder.AddMarkupContent(106, "<span aria-hidden=\"true\">g</span>");
                builder.CloseElement();
                builder.AddMarkupContent(107, "\r\n                                ");
                builder.OpenElement(108, "a");
                builder.AddAttribute(109, "title", "Project search/analysis");
                builder.AddAttribute(110, "class", "content__main__projects__project__actions__buttons__button");
                builder.AddAttribute(111, "href", $"/search/{ project.Id }/");
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, searchForm.Reset));
                builder.AddMarkupContent(113, "<span class=\"reader\">Search</span>");
                builder.AddMarkupContent(114, "<span aria-hidden=\"true\">%</span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(115, "\r\n");
        builder.AddMarkupContent(116, "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>\r\n");

        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "content__aside");
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "content__aside__wrap");
        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "content__aside__projects");
        // The trial box shows only when all three conditions hold: at least one project exists,
        // the app runs on Android, and the license level read at initialization is Trial.
        if (projectList?.Count > 0 && OperatingSystem.IsAndroid() && licenseLevel == UserLicenseLevel.Trial)
        {
            var daysLeft = LocalLicense.TrialDaysLeft;
            // Pluralizes by count: 1 gives "1 day remain" and 3 gives "3 days remain".
            var trialStatus = $"{ daysLeft } day{ (daysLeft == 1 ? "" : "s") } remain";
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "content__aside__projects__subscribe");
            builder.AddMarkupContent(125, "<h2>WelbeTor Trial</h2>\r\n                    ");
            builder.OpenElement(126, "p");
            builder.AddContent(127, "Trial Status: ");
            builder.AddContent(128, trialStatus);
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n                    ");
            builder.OpenElement(130, "p");
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "title", "Subscribe Now");
            builder.AddAttribute(133, "class", "");
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await SubscribeNow()));
            builder.AddMarkupContent(135, "\r\n                        Subscribe Now ($24/year)\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(136, "<h2>WelbeTor Feed</h2>");
        foreach (var item in newsListing)
        {
            builder.OpenElement(137, "article");
            builder.OpenElement(138, "h3");
            builder.AddContent(139, item.Title);
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n                    ");
            builder.OpenElement(141, "p");
            builder.AddContent(142, item.Description);
            builder.AddMarkupContent(143, "&nbsp;\r\n");
            // Items with an empty Url get no "More" link.
            if (item.Url != "")
            {
                builder.OpenElement(144, "a");
                builder.AddAttribute(145, "href", item.Url);
                builder.AddAttribute(146, "target", "_blank");
                // Default navigation and bubbling are suppressed, so the href does not load inside
                // the app. The click handler passes the URL to Openers.ExternalUrl instead.
                builder.AddEventPreventDefaultAttribute(147, "onclick", true);
                builder.AddEventStopPropagationAttribute(148, "onclick", true);
                builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Openers.ExternalUrl(item.Url)));
                builder.AddContent(150, "More");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Must exist before the first render, because the EditForm receives this EditContext and
        // no Model.
        projectForm = new EditContext(newProjectModel);
        mainLayout?.SetMainClass("projects");
    
        licenseLevel = await userLicense.GetLevel();
        licenseOrigin = await userLicense.GetOrigin();
        // licenseText is derived only here, from the enum name of the level.
        licenseText = $"{ licenseLevel }";
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender == true)
        {
            // News and projects are started together and awaited as a pair. One StateHasChanged
            // after both finish then shows them in a single re-render.
            var getNews = GetNews();
            var refreshProjects = RefreshProjects(true);
            await Task.WhenAll(getNews, refreshProjects);
            StateHasChanged();
            // The nag dialog is started and not awaited, so the rest of this render pass is not
            // blocked by it.
            _ = InitializeNagScreen();
        }

        var currentTime = DateTime.UtcNow;
        // Runs on every render, not only the first. It proceeds when no check has passed yet or
        // when more than eight hours have passed since the last one.
        if (subscribeLastChecked == null || currentTime > subscribeLastChecked + subscribeLastCheckedRelief)
        {
            var currentLicense = await userLicense.GetLevel();
            var isTrial = OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
            // Relies on the enum's order: any level below Subscriber on Android or iOS counts as
            // trial.
            isTrial = isTrial && currentLicense < UserLicenseLevel.Subscriber;
            if (isTrial == true)
            {
                // The network is queried only for trial users, so desktop users and subscribers
                // never wait on it.
                isTrial = await networkStatus.HasInternet();
            }
            if (isTrial == true)
            {
                // Returns before recording the time, so the check repeats on the next render until
                // it passes without a redirect.
                navigationManager.NavigateTo("/subscribe/", forceLoad: false, replace: false);
                return;
            }

            subscribeLastChecked = currentTime;
        }
    }

    private void LocationChanged(object? sender, LocationChangedEventArgs e)
    {
        projectList.Clear();
    }

    protected async Task RefreshProjects(bool forceRetrieval)
    {
        // Without forceRetrieval the call returns at once whenever a list object already exists.
        // Every call in this class passes true.
        if (projectList != null && forceRetrieval == false)
        {
            return;
        }

        await projectsView.UpdateProjectsList();
        // Takes the list held by the injected Projects view after its update, then marks loading
        // done for the empty-list message.
        projectList = projectsView.List;
        projectListLoaded = true;

        StateHasChanged();
    }

    protected async Task DeleteProject(uint projectId)
    {
        // Loads the project by id through a fresh Models.Projects instance. The null-forgiving
        // operators below assume the id exists.
        var projects = new Models.Projects();
        var project = await projects.GetById(projectId);
    
        // If the layout or its overlay is missing, nothing is deleted and no prompt appears.
        if (mainLayout != null && mainLayout.overlay != null)
        {
            var url = project!.Url;
            var prompt = $"Delete all project data for { url.Host }?";
            // The dialog task is discarded, so DeleteProject returns as soon as the dialog opens.
            // The callback deletes the project, clears the cache so the refresh cannot reuse stale
            // data, and reloads the list.
            _ = mainLayout.overlay.OpenConfirmDialog(prompt, "deleting project", async() => {
                await project!.Delete();
                projectsView.ClearCache();
                await RefreshProjects(true);
            });
        }
    }
    
    /// <summary>
    /// Returns false when CreateProject yields null. On success it refreshes the list and opens the
    /// crawler page for the new project. Any exception is first reported to the cascaded
    /// GlobalError and then rethrown to the caller.
    /// </summary>
    private async Task<bool> WrappedCreateProject()
    {
        try
        {
            var newProject = await projectsView.CreateProject(newProjectModel.Url);
            if (newProject == null)
            {
                return false;
            }
            // The cache is cleared before the forced refresh, so the new project appears in the
            // list.
            projectsView.ClearCache();
            await RefreshProjects(true);
    
            var navigateUrl = $"/crawler/{ newProject.Id }/";
            navigationManager.NavigateTo(navigateUrl, forceLoad: false, replace: false);
            return true;
        }
        catch (Exception e)
        {
            await error!.ProcessError(e);
            throw e;
        }
    }

    /// <summary>
    /// Checks the URL first and then runs the creation through the overlay's ThrobberAction with a
    /// "creating project" label. Without a layout overlay, a valid URL creates nothing.
    /// </summary>
    private async void CreateProject()
    {
        var success = HandleProjectUrlInput();
        if (success == false)
        {
            return;
        }

        if (mainLayout != null && mainLayout.overlay != null)
        {
            await mainLayout.overlay.ThrobberAction("creating project", WrappedCreateProject);
        }
    }

    private bool HandleProjectUrlInput()
    {
        var processed = Uri.IsWellFormedUriString(newProjectModel.Url, UriKind.Absolute);

        return processed;
    }

    private void NavigateToSearch(uint projectId)
    {
        // Resets before navigating, matching the search link's click handler in the list.
        searchForm.Reset();

        var navigateUrl = $"/search/{ projectId }/";
        navigationManager.NavigateTo(navigateUrl, forceLoad: false, replace: false);
    }

    private async Task<List<NewsItem>> GetNews()
    {
        // Stores the result in newsListing for the feed loop and also returns it to the caller.
        newsListing = await news.RetrieveNews();

        return newsListing;
    }

    private async Task InitializeNagScreen()
    {
        // Opens the advertisement dialog only when the license reports it as naggable. The
        // dialog's action opens the buy URI from IUserLicense externally.
        if (userLicense.IsUpgradeNaggable() == true)
        {
            var uri = new Uri("https://vendor.example/inapp/upgrade/");
            var _ = mainLayout?.overlay?.OpenAdvertisementDialog(uri, "Buy License", async() =>
            {
                await Openers.ExternalUrl(userLicense.GetBuyUri());
            });
        }
        // Makes the method yield at least once, so the fire-and-forget call in OnAfterRenderAsync
        // returns a task instead of finishing synchronously.
        await Task.Yield();
    }

    private async Task SubscribeNow()
    {
        // On a true result the app navigates back to "/" without a forced reload. On false the
        // page stays as it is.
        var trialed = await userLicense.PurchaseInAppSubscription();
        if (trialed)
        {
            navigationManager.NavigateTo("/", forceLoad: false, replace: false);
        }
    }
}
