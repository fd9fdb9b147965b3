/*
 * Renders the site-root page: a project list with a create form and an inline edit form per row,
 * next to a feed column of news stories and promotions. Initialization builds the create form's
 * EditContext and reads the license level and origin. After the first render, news and projects
 * load in parallel, and then an upgrade dialog may open. Create, save and delete run through the
 * layout overlay (throbber or confirm dialog), and each successful change clears the projects view
 * cache before refetching the list. All markup is emitted by hand through RenderTreeBuilder, with
 * helper methods wrapped in regions so each helper can number its own sequence from zero.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Welbetor.Models;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;

namespace Welbetor.Pages
{
    /// <summary>
    /// Routed at the site root; the whole UI comes from BuildRenderTree below rather than from
    /// Razor markup.
    /// </summary>
    [Route("/")]
    public class Index : ComponentBase
    {
        /// <summary>
        /// GetNews truncates activePromos to this count after the review filter, so the feed column
        /// shows at most one promotion card.
        /// </summary>
        private const int MaxPromos = 1;
        /// <summary>
        /// 30 * 1024 * 1024 = 31,457,280 bytes; HandleIconUpload uses it both to reject oversized
        /// files up front and as the maxAllowedSize passed to OpenReadStream.
        /// </summary>
        private const long IconUploadMaxBytes = 30 * 1024 * 1024;
        
        /// <summary>
        /// Set only when a refetch finishes, so the "no projects yet" message can't appear before
        /// the first load has actually returned an empty list.
        /// </summary>
        private bool projectListLoaded = false;
        /// <summary>
        /// Cascaded layout whose overlay supplies the throbber, confirm and upgrade dialogs; every
        /// use goes through a null check or null-conditional access.
        /// </summary>
        [CascadingParameter] private MainLayout mainLayout { get; set; } = default!;
        /// <summary>
        /// Receives exceptions from saving, creating and icon upload; save and create rethrow after
        /// reporting, while upload swallows them.
        /// </summary>
        [CascadingParameter] public GlobalError error { get; set; } = default!;
        /// <summary>
        /// MIME types HandleIconUpload accepts; they match the accept attribute given to InputFile
        /// in BuildEditForm.
        /// </summary>
        private readonly string[] allowedIconTypes = [ "image/png", "image/jpeg" ];

        /// <summary>
        /// Model for the create form, bound by BuildCreateForm and read by CreateProject and
        /// WrappedCreateProject. Its EditContext and message store are created once in
        /// OnInitializedAsync and reused for every attempt.
        /// </summary>
        private ProjectCreateForm newProjectForm = new();
        private EditContext? projectFormEditContext;
        /// <summary>
        /// Holds messages added in code, such as ProjectCreateException text, which the
        /// ValidationMessage for the Url field then displays.
        /// </summary>
        private ValidationMessageStore? projectFormMessages;

        /// <summary>
        /// Replaced wholesale with projectsView.List on each refresh rather than edited in place.
        /// </summary>
        private List<ProjectListable> projectList = new() { };
        private List<NewsItem> stories = new() { };
        private List<NewsItem> activePromos = new() { };

        /// <summary>
        /// Id of the row whose edit form is open, or null; BuildProjectRow compares every row's Id
        /// with it, so at most one row shows the form at a time.
        /// </summary>
        private uint? editingProjectId = null;
        /// <summary>
        /// OpenProjectEditForm rebuilds this from the chosen project together with a fresh
        /// EditContext and message store, so validation messages from one edit don't carry into the
        /// next.
        /// </summary>
        private ProjectEditForm editProjectForm = new();
        private EditContext? editProjectFormEditContext;
        private ValidationMessageStore? editProjectFormMessages;

        [Inject] private ViewModels.Projects projectsView { get; set; } = default!;
        [Inject] private ViewModels.News news { get; set; } = default!;
        [Inject] private IUserLicense userLicense { get; set; } = default!;
        [Inject] private SearchForm searchForm { get; set; } = default!;
        [Inject] private NavigationManager navigationManager { get; set; } = default!;

        /// <summary>
        /// Set true once news and projects have loaded after the first render.
        /// </summary>
        private bool isLoaded { get; set; }

        /// <summary>
        /// Read in OnInitializedAsync; GetNews passes level and origin to GetActivePromotions and
        /// also uses the level for the review rule.
        /// </summary>
        private UserLicenseLevel licenseLevel;
        private UserLicenseOrigin licenseOrigin;
        private string licenseText = string.Empty;
        
        /// <summary>
        /// The EditContext and its message store must exist before rendering, since BuildRenderTree
        /// hands projectFormEditContext to the create EditForm. Binding the store to that context
        /// is what lets messages added later show under the create form's inputs.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            projectFormEditContext = new EditContext(newProjectForm);
            projectFormMessages = new ValidationMessageStore(projectFormEditContext);

            // Gives the layout this page's CSS class; skipped when no layout is cascaded.
            mainLayout?.SetMainClass("projects");
            
            licenseLevel = await userLicense.GetLevel();
            licenseOrigin = await userLicense.GetOrigin();
            // Interpolation yields the enum member's name for the level.
            licenseText = $"{licenseLevel}";
        }

        /// <summary>
        /// Data loading waits for the first render so the page shell and create form show at once.
        /// News and projects are fetched concurrently with Task.WhenAll. The explicit
        /// StateHasChanged is needed because finishing OnAfterRenderAsync doesn't trigger another
        /// render by itself.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await Task.WhenAll(
                    GetNews(),
                    RefreshProjects(true)
                );

                isLoaded = true;
                StateHasChanged();
                
                // The upgrade check starts only after the data has loaded and the page has been
                // asked to re-render.
                InitializeNagScreen();
            }
        }

        /// <summary>
        /// With forceRetrieval false it returns early whenever a list object exists. Every call in
        /// this file passes true, so each one asks projectsView to update and then takes its List.
        /// </summary>
        protected async Task RefreshProjects(bool forceRetrieval)
        {
            if (projectList != null && !forceRetrieval)
            {
                return;
            }

            await projectsView.UpdateProjectsList();
            projectList = projectsView.List;
            projectListLoaded = true;

            StateHasChanged();
        }

        /// <summary>
        /// Loads the full Project by id first, so the confirm text can show its name. Without an
        /// overlay nothing is deleted. The confirm callback deletes the project, clears the view
        /// cache and then forces a refetch, the same order used after save and create.
        /// </summary>
        protected async Task DeleteProject(uint projectId)
        {
            Models.Projects projects = new();
            Project project = await projects.GetById(projectId);

            if (mainLayout?.overlay == null)
            {
                return;
            }

            mainLayout.overlay.OpenConfirmDialog
            (
                $"Delete all project data for {project.Name}?",
                "deleting project",
                async () =>
                {
                    await project.Delete();
                    projectsView.ClearCache();
                    await RefreshProjects(true);
                }
            );
        }

        /// <summary>
        /// Acts as a toggle: clicking Edit on the row already open closes it through
        /// CancelProjectEdit. Example: with project 4 open, clicking 4 closes the form, while
        /// clicking 7 switches the form to project 7. An id missing from the current list is
        /// ignored, and no form opens.
        /// </summary>
        protected void OpenProjectEditForm(uint projectId)
        {
            if (editingProjectId == projectId)
            {
                CancelProjectEdit();
                return;
            }

            // GetProject turns the list entry into a Project that ProjectEditForm is built from.
            var project = projectList.FirstOrDefault(p => p.Id == projectId)?.GetProject();
            if (project is null)
            {
                return;
            }
            editingProjectId = projectId;

            editProjectForm = new ProjectEditForm(project);
            editProjectFormEditContext = new EditContext(editProjectForm);
            editProjectFormMessages = new ValidationMessageStore(editProjectFormEditContext);

            StateHasChanged();
        }

        /// <summary>
        /// Clears the open row and resets the form's fields; the EditContext is left alone because
        /// the next OpenProjectEditForm creates a new one.
        /// </summary>
        protected void CancelProjectEdit()
        {
            editingProjectId = null;
            editProjectForm.Reset();
            StateHasChanged();
        }

        /// <summary>
        /// Returns false without touching storage when the edit contexts are missing or validation
        /// fails. ValidateEdit receives the current project list along with the message store.
        /// NotifyValidationStateChanged makes the ValidationMessage components show what it added.
        /// Only changed or supplied fields are written: Name if it differs, Urls only for list
        /// projects, and Icon only when new bytes were uploaded. Any failure is reported and
        /// rethrown to the ThrobberAction caller.
        /// </summary>
        protected async Task<bool> SaveProjectEditWrapped()
        {
            if (editProjectFormMessages == null || editProjectFormEditContext == null)
            {
                return false;
            }
            if (!editProjectForm.ValidateEdit(projectList, editProjectFormMessages))
            {
                editProjectFormEditContext.NotifyValidationStateChanged();
                return false;
            }

            Models.Projects projects = new();
            Project project = await projects.GetById(editProjectForm.ProjectId);

            try {
                if (project.Name != editProjectForm.Name)
                {
                    await project.UpdateField("Name", editProjectForm.Name);
                }

                // Urls are written only for CrawledList projects; in the edit form, the single URL
                // of a CrawledUrl project is a disabled input.
                if (editProjectForm.Type == ProjectType.CrawledList)
                {
                    var newUrls = editProjectForm.UrlList;
                    if (project.Urls != newUrls)
                    {
                        await project.UpdateField("Urls", newUrls);
                    }
                }

                // HandleIconUpload fills NewIconBytes; null or empty means no new icon was picked,
                // so the stored icon stays.
                if (editProjectForm.NewIconBytes != null && editProjectForm.NewIconBytes.Length > 0)
                {
                    await project.UpdateField("Icon", editProjectForm.NewIconBytes);
                }

                projectsView.ClearCache();
                await RefreshProjects(true);
                // The edit form closes only after a successful save. On a validation failure
                // editingProjectId keeps its value, so the form stays open showing its messages.
                editingProjectId = null;
                return true;
            } catch (Exception ex)
            {
                await error.ProcessError(ex);
                throw;
            }
        }

        /// <summary>
        /// Submit handler for the edit form. It runs the save under the overlay throbber labelled
        /// "saving project", then re-renders so the closed form or the new messages appear. Without
        /// an overlay the save never runs.
        /// </summary>
        protected async void SaveEdit()
        {
            if (mainLayout?.overlay != null)
            {
                await mainLayout.overlay.ThrobberAction(
                    "saving project",
                    SaveProjectEditWrapped
                );
                StateHasChanged();
            }
        }

        /// <summary>
        /// Site/Directory projects use the single Url and take their name from it; Custom List
        /// projects use the UrlList text and a name from the next id. On success it clears the
        /// cache, refreshes the list and navigates to the crawler page. Example: id 12 with Autorun
        /// unchecked gives "/crawler/12/?autorun=0", and with Autorun checked gives "/crawler/12/".
        /// </summary>
        private async Task<bool> WrappedCreateProject()
        {
            var isList = newProjectForm.Type == ProjectType.CrawledList;
            var urls = isList ? newProjectForm.UrlList : newProjectForm.Url;
            var projectName = isList
                ? await Project.GetNameFromNextId()
                : Project.GetNameFromUrls(urls);

            try {
                Project? newProject = await projectsView.CreateProject(projectName, newProjectForm.Type, urls);

                // A null result returns false quietly, leaving the form and its input as they
                // were.
                if (newProject is null)
                {
                    return false;
                }

                projectsView.ClearCache();
                await RefreshProjects(true);
                string noAutorun = newProjectForm.Autorun ? "" : "?autorun=0";
                var href = $"/crawler/{newProject.Id}/{noAutorun}";
                navigationManager.NavigateTo(href, forceLoad: false, replace: false);
                return true;
            }
            catch (ProjectCreateException ex)
            {
                // ProjectCreateException is shown to the user: old messages are cleared and the
                // text is attached to the Url field. BuildCreateForm renders the Url and UrlList
                // messages in the same container, so this text appears in list mode too.
                projectFormMessages!.Clear();
                
                string message = ex.Message;
                // Error text that names 'ProtocolVersion' gets a hint about installing TLS 1.3
                // appended before it is shown.
                if (message.Contains("'ProtocolVersion'"))
                {
                    message += " Windows 10 users may need to install TLS 1.3.";
                }
                projectFormMessages!.Add(() => newProjectForm.Url, message);
                projectFormEditContext!.NotifyValidationStateChanged();
                return false;
            }
            catch (Exception ex)
            {
                // Other exceptions are reported, then rethrown as a ProjectCreateException with
                // the type name and message prefixed and the original kept as the inner exception.
                // The clause above doesn't catch this new exception, because sibling catch clauses
                // don't handle each other's throws.
                await error.ProcessError(ex);
                throw new ProjectCreateException("Project not created. " + ex.GetType().Name + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Submit handler for the create form. URL validation runs first and receives the message
        /// store; if it fails, no overlay appears. Creation runs under the throbber labelled
        /// "creating project", followed by a re-render.
        /// </summary>
        private async void CreateProject()
        {
            if (projectFormMessages == null)
            {
                return;
            }
            if (!newProjectForm.ValidateProjectUrls(projectFormMessages))
            {
                return;
            }
            if (mainLayout?.overlay != null)
            {
                await mainLayout.overlay.ThrobberAction(
                    "creating project",
                    WrappedCreateProject
                );
                StateHasChanged();
            }
        }

        /// <summary>
        /// Resets the injected search form before navigating, so the search page opens without the
        /// previous query.
        /// </summary>
        private void NavigateToSearch(uint projectId)
        {
            searchForm.Reset();
            var href = $"/search/{projectId}/";
            navigationManager.NavigateTo(href, forceLoad: false, replace: false);
        }

        /// <summary>
        /// Keeps only the first three stories. Promotions come pre-filtered by license level and
        /// origin, and then go through the review rule and the MaxPromos cap.
        /// </summary>
        private async Task GetNews()
        {
            await news.RetrieveNews();
            stories = news.GetNewsItems(NewsItemType.Story).Take(3).ToList();

            activePromos = news.GetActivePromotions(licenseLevel, licenseOrigin);
            // Remove Leave Review call-to-action if no free/trial/recently purchased user.
            // We nag this slightly to maximize the chance people see it,
            // but we don't want to annoy long-time customers.
            var recentlyPurchased =
                LocalLicense.PurchasedOn.HasValue &&
                DateTimeOffset.UtcNow - LocalLicense.PurchasedOn.Value < TimeSpan.FromHours(24);
            // The review promo survives only when the user hasn't reviewed and either ranks below
            // Professional with fewer than 5 trial days left, or is Standard and purchased within
            // the last 24 hours. Example: a Standard user who bought 3 hours ago and hasn't
            // reviewed keeps it. A user with 10 trial days left and no recent purchase loses it.
            if (
                !((licenseLevel < UserLicenseLevel.Professional && LocalLicense.TrialDaysLeft < 5) ||
                (licenseLevel == UserLicenseLevel.Standard && recentlyPurchased)) ||
                userLicense.HasReviewed()
            ) {
                activePromos.RemoveAll(p => p.Url == Settings.ReviewForwarderUrl);
            }
            // The cap comes after the review filter, so when the review promo is removed, the next
            // promotion can take the single slot.
            activePromos = activePromos.Take(MaxPromos).ToList();
        }

        /// <summary>
        /// Dates are taken in UTC. Expires is treated as the first day past the offer, so one day
        /// is subtracted for display. Example: Active June 3 with Expires July 1 00:00 shows "June
        /// 3–30". Active June 28 with Expires July 5 shows "June 28 – July 4". When only one date
        /// is set it shows alone; with neither set the result is empty, and BuildPromo then omits
        /// the offer span.
        /// </summary>
        private string PromoDateRange(NewsItem promo)
        {
            DateTime? start =
                promo.Active is null ?
                    null :
                    promo.Active.Value.UtcDateTime.Date;
            DateTime? end =
                promo.Expires is null ?
                    null :
                    promo.Expires.Value.UtcDateTime.AddDays(-1).Date;
            if (
                start is not null &&
                end is not null &&
                start.Value.Year == end.Value.Year &&
                start.Value.Month == end.Value.Month
            ) {
                // Same month and year: the month is written once, with an en dash and no spaces
                // between the days.
                return $"{start.Value:MMMM} {start.Value.Day}\u2013{end.Value.Day}";
            }
            if (start is not null && end is not null)
            {
                return $"{start.Value:MMMM d} \u2013 {end.Value:MMMM d}";
            }
            if (start is not null || end is not null)
            {
                // Only one of the two dates is set here, and ?? picks whichever it is.
                return $"{(start ?? end)!.Value:MMMM d}";
            }
            return string.Empty;
        }

        /// <summary>
        /// A promotion without its own URL links to the license's buy page instead.
        /// </summary>
        private string PromoCtaUrl(NewsItem promo)
        {
            return (
                string.IsNullOrEmpty(promo.Url) ?
                    userLicense.GetBuyUri() :
                    promo.Url
            );
        }

        /// <summary>
        /// The start check comes first, so a promotion that hasn't begun shows "Starts in" even
        /// when it also has an expiry. Once active it counts down to Expires, and after expiry, or
        /// with no dates, it returns empty and the countdown line is hidden. Ceiling rounds partial
        /// days up: 1.2 days left gives "Ends in 2 days", and 0.5 gives "Ends in 1 day".
        /// </summary>
        private string PromoCountdown(NewsItem promo)
        {
            var now = DateTimeOffset.UtcNow;
            if (
                promo.Active is not null &&
                now < promo.Active.Value
            ) {
                var daysUntilStart = (int)Math.Ceiling((promo.Active.Value - now).TotalDays);
                return $"Starts in {daysUntilStart} day{(daysUntilStart == 1 ? "" : "s")}";
            }
            if (
                promo.Expires is not null &&
                now < promo.Expires.Value
            ) {
                var daysUntilEnd = (int)Math.Ceiling((promo.Expires.Value - now).TotalDays);
                return $"Ends in {daysUntilEnd} day{(daysUntilEnd == 1 ? "" : "s")}";
            }
            return string.Empty;
        }

        private async Task InitializeNagScreen()
        {
            // All three conditions must hold; the edition is only awaited when the feature and
            // naggable checks already pass.
            bool doNagScreen = userLicense.Supports(AppFeature.UpgradeNag) && userLicense.IsUpgradeNaggable();
            if (doNagScreen)
            {
                doNagScreen = await userLicense.GetEdition() == UserLicenseEdition.Desktop;
            }

            if (doNagScreen)
            {
                // With no layout or overlay, the dialog is skipped silently.
                mainLayout?.overlay?.OpenUpgradeDialog("upgrade");
            }

            await Task.Yield();
        }

        /// <summary>
        /// Files over the size limit or not PNG/JPEG are dropped without a message. The upload is
        /// read fully into memory and run through Project.ProcessIconBytes. The result becomes both
        /// NewIconBytes, which SaveProjectEditWrapped writes as "Icon", and a preview. Nothing is
        /// stored until the user saves.
        /// </summary>
        private async Task HandleIconUpload(InputFileChangeEventArgs e)
        {
            if (e?.File == null)
            {
                return;
            }

            IBrowserFile file = e.File;

            bool hasTooManyFiles =
                file == null;
            bool isTooBig = !hasTooManyFiles &&
                file!.Size > IconUploadMaxBytes;
            bool hasInvalidType = !hasTooManyFiles &&
                !allowedIconTypes.Contains(file!.ContentType);

            // Any failed check returns early, leaving the earlier NewIconBytes and preview
            // unchanged.
            if (hasTooManyFiles || hasInvalidType || isTooBig)
            {
                return;
            }

            try {
                using MemoryStream ms = new();
                // Passing the same limit to OpenReadStream makes the stream throw if more bytes
                // arrive than allowed; the catch below reports that.
                await using Stream fs = file!.OpenReadStream(IconUploadMaxBytes);

                await fs.CopyToAsync(ms);
                if (editProjectForm is null)
                {
                    return;
                }

                byte[] bytes = ms.ToArray();
                editProjectForm.NewIconBytes = Project.ProcessIconBytes(bytes);

                // Show icon preview
                var base64 = Convert.ToBase64String(editProjectForm.NewIconBytes);
                // The preview is built from the processed bytes rather than the raw upload, and is
                // labelled as PNG whatever type was uploaded.
                editProjectForm.IconPreviewUri = $"data:image/png;base64,{base64}";
                StateHasChanged();
            } catch (Exception ex)
            {
                // Errors are reported only when a GlobalError is cascaded; otherwise they are
                // dropped.
                if (error != null)
                {
                    await error.ProcessError(ex);
                }
            }
        }

        /// <summary>
        /// Emits the main column (heading, empty-state message, create form, then a project list or
        /// loading throbber), followed by a resize handle and the feed column. Sequence numbers are
        /// fixed literals per source position, which Blazor's diffing relies on. Each helper call
        /// sits inside OpenRegion, giving it its own sequence space, so helpers can start at 0 and
        /// every loop iteration can reuse one region number.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__main__wrap");
            builder.AddMarkupContent(4, "<h1>Projects</h1>");

            // Shown only after a completed load that returned no projects, never during the
            // initial wait.
            if (projectListLoaded && projectList.Count == 0)
            {
                builder.AddMarkupContent(5, "<p class=\"content__main__message\">You don't have any projects yet. Add a new project to get started.</p>");
            }

            builder.OpenComponent<EditForm>(6);
            builder.AddComponentParameter(7, "class", "content__main__form");
            builder.AddComponentParameter(8, "name", "projectCreate");
            builder.AddComponentParameter(9, "EditContext", projectFormEditContext);
            builder.AddComponentParameter(10, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, CreateProject));
            // The EditContext argument is ignored; the fragment just renders BuildCreateForm
            // against the page's own fields.
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment<EditContext>)(context => BuildCreateForm));
            builder.CloseComponent();

            // A null list shows a loading throbber; an empty list renders nothing here, leaving
            // the message above as the only hint.
            if (projectList == null)
            {
                builder.AddMarkupContent(12, "<div class=\"content__main__projects\"><div class=\"content__main__projects__loading\"><span class=\"throbber\" role=\"status\" aria-label=\"Loading\"></span></div></div>");
            }
            else if (projectList.Count > 0)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "content__main__projects");
                foreach (var project in projectList)
                {
                    builder.OpenRegion(15);
                    BuildProjectRow(builder, project);
                    builder.CloseRegion();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(16, "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>");

            builder.OpenRegion(17);
            BuildNewsColumn(builder);
            builder.CloseRegion();
        }

        /// <summary>
        /// Both URL inputs are always rendered, and the project type only switches their display
        /// style. Switching the radio therefore keeps whatever was typed in either field.
        /// DataAnnotationsValidator applies the model's attribute rules alongside the messages
        /// added in code.
        /// </summary>
        private void BuildCreateForm(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "field__text");

            builder.OpenComponent<InputText>(3);
            builder.AddComponentParameter(4, "type", "text");
            builder.AddComponentParameter(5, "inputmode", "url");
            builder.AddComponentParameter(6, "autocomplete", "off");
            builder.AddComponentParameter(7, "placeholder", "https://example.com");
            builder.AddComponentParameter(8, "autocorrect", "off");
            builder.AddComponentParameter(9, "autocapitalize", "off");
            builder.AddComponentParameter(10, "spellcheck", "false");
            builder.AddComponentParameter(11, "style", newProjectForm.Type == ProjectType.CrawledUrl ? "display: block;" : "display: none;");
            // AddStringBinding uses three sequence numbers, 12 to 14 here, so the next component
            // starts at 15; the textarea's binding likewise takes 23 to 25.
            AddStringBinding(builder, 12, newProjectForm.Url, value => newProjectForm.Url = value, () => newProjectForm.Url);
            builder.CloseComponent();

            builder.OpenComponent<InputTextArea>(15);
            builder.AddComponentParameter(16, "placeholder", "One page/URL per line, wildcards supported, e.g.\nhttps://www.example.com/about/\nhttps://www2.example.com/help/*");
            builder.AddComponentParameter(17, "rows", "5");
            builder.AddComponentParameter(18, "autocomplete", "off");
            builder.AddComponentParameter(19, "autocorrect", "off");
            builder.AddComponentParameter(20, "autocapitalize", "off");
            builder.AddComponentParameter(21, "spellcheck", "false");
            builder.AddComponentParameter(22, "style", newProjectForm.Type == ProjectType.CrawledUrl ? "display: none;" : "display: block;");
            AddStringBinding(builder, 23, newProjectForm.UrlList, value => newProjectForm.UrlList = value, () => newProjectForm.UrlList);
            builder.CloseComponent();

            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "field__messages field__messages--error");
            // Each message takes two sequence numbers: 28 and 29 for Url, then 30 and 31 for
            // UrlList.
            AddValidationMessage(builder, 28, () => newProjectForm.Url);
            AddValidationMessage(builder, 30, () => newProjectForm.UrlList);
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "field__options");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "content__main__form__body__options");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "content__main__form__body__options__collection");
            builder.OpenRegion(38);
            AddProjectTypeRadio(builder, ProjectType.CrawledUrl, "Site/Directory");
            builder.CloseRegion();
            builder.AddMarkupContent(39, " ");
            builder.OpenRegion(40);
            AddProjectTypeRadio(builder, ProjectType.CrawledList, "Custom List");
            builder.CloseRegion();
            builder.CloseElement();

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "content__main__form__body__options__autorun");
            builder.OpenElement(43, "label");
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "checkbox");
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "type", "checkbox");
            // A hand-written checkbox binding: FormatValue renders the bool, CreateBinder writes
            // it back on change, and SetUpdatesAttributeName tells the renderer that the handler
            // updates "checked". That keeps the renderer's view in step with the browser's.
            builder.AddAttribute(48, "checked", BindConverter.FormatValue(newProjectForm.Autorun));
            builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => newProjectForm.Autorun = value, newProjectForm.Autorun));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(50, "<span class=\"checkbox__tick\"></span>");
            builder.CloseElement();
            builder.AddContent(51, " Run with Defaults");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(52, "<div class=\"content__main__form__body__options__submit field__submit\"><div><button class=\"content__main__form__body__options__buttons__button\" type=\"submit\"><span class=\"icon\" aria-hidden=\"true\">+</span> <span>Create Project</span></button></div></div>");

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Both radios share the name "projecttype", so the browser treats them as one group.
        /// Changing one sets the form's Type, and the re-render then flips which URL input is
        /// visible. Its sequence numbers run from 0 because every caller wraps it in a region.
        /// </summary>
        private void AddProjectTypeRadio(RenderTreeBuilder builder, ProjectType type, string label)
        {
            builder.OpenElement(0, "label");
            builder.OpenElement(1, "span");
            builder.AddAttribute(2, "class", "radio");
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "name", "projecttype");
            builder.AddAttribute(5, "type", "radio");
            builder.AddAttribute(6, "value", type);
            builder.AddAttribute(7, "checked", newProjectForm.Type == type);
            builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => newProjectForm.Type = type));
            builder.CloseElement();
            builder.AddMarkupContent(9, "<span class=\"radio__tick\"></span>");
            builder.CloseElement();
            builder.AddContent(10, " " + label);
            builder.CloseElement();
        }

        /// <summary>
        /// Emits one project row: icon and title, an edit toggle, the crawl/reports/search links,
        /// the update time and counts, and the inline edit form when this row is the one being
        /// edited. "N0" formats counts with group separators and no decimals, for example 12345 as
        /// "12,345" in an en-US culture.
        /// </summary>
        private void BuildProjectRow(RenderTreeBuilder builder, ProjectListable project)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main__projects__project");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__main__projects__project__name");
            builder.OpenElement(4, "img");
            builder.AddAttribute(5, "class", "content__main__projects__project__name__icon");
            builder.AddAttribute(6, "src", project.IconDataURI);
            builder.AddAttribute(7, "alt", "Icon for project");
            builder.CloseElement();
            builder.AddMarkupContent(8, " ");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "content__main__projects__project__name__text");
            builder.AddContent(11, project.Title);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "content__main__projects__project__mgmt");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "buttons");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "title", "Edit project");
            builder.AddAttribute(18, "class", "buttons__button icon");
            // Each foreach iteration has its own project variable, so every row's handler opens
            // the form for that row. StopPropagation keeps the click from reaching enclosing
            // elements.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenProjectEditForm(project.Id)));
            builder.AddEventStopPropagationAttribute(20, "onclick", true);
            builder.AddMarkupContent(21, "<span class=\"reader\">Edit</span><span aria-hidden=\"true\">*</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "content__main__projects__project__actions");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "buttons");
            builder.OpenRegion(26);
            // The crawl and search links also reset the search form on click; the reports link
            // doesn't.
            AddProjectLink(builder, "Crawl project", "/crawler/" + project.Id + "/", "Crawl", ")", true);
            builder.CloseRegion();
            builder.AddMarkupContent(27, " ");
            builder.OpenRegion(28);
            AddProjectLink(builder, "Project reports", "/reports/" + project.Id + "/", "Reports", "g", false);
            builder.CloseRegion();
            builder.AddMarkupContent(29, " ");
            builder.OpenRegion(30);
            AddProjectLink(builder, "Search project", "/search/" + project.Id + "/", "Search", "%", true);
            builder.CloseRegion();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "content__main__projects__project__meta");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "content__main__projects__project__meta__updated");
            builder.AddContent(35, "updated ");
            builder.OpenElement(36, "strong");
            builder.AddContent(37, project.HistoricalTime);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "content__main__projects__project__meta__index");
            builder.OpenElement(40, "strong");
            builder.AddContent(41, project.IndexCount.ToString("N0"));
            builder.CloseElement();
            builder.AddContent(42, " indexed, ");
            builder.OpenElement(43, "strong");
            builder.AddContent(44, project.QueueCount.ToString("N0"));
            builder.CloseElement();
            builder.AddContent(45, " queued");
            builder.CloseElement();
            builder.CloseElement();

            if (editingProjectId == project.Id)
            {
                builder.OpenComponent<EditForm>(46);
                builder.AddComponentParameter(47, "EditContext", editProjectFormEditContext);
                builder.AddComponentParameter(48, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, SaveEdit));
                builder.AddComponentParameter(49, "name", "projectEdit");
                builder.AddComponentParameter(50, "class", "content__main__projects__project__edit");
                // The child content captures this row's project, so the edit form can fall back to
                // its current icon.
                builder.AddComponentParameter(51, "ChildContent", (RenderFragment<EditContext>)(context => editBuilder => BuildEditForm(editBuilder, project)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Emits a plain anchor, so navigation comes from href. When resetsSearch is true an
        /// onclick is added that runs searchForm.Reset as well; the label and glyph go into the
        /// markup as given.
        /// </summary>
        private void AddProjectLink(RenderTreeBuilder builder, string title, string href, string label, string glyph, bool resetsSearch)
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "title", title);
            builder.AddAttribute(2, "class", "buttons__button icon");
            builder.AddAttribute(3, "href", href);
            if (resetsSearch)
            {
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, searchForm.Reset));
            }
            builder.AddMarkupContent(5, $"<span class=\"reader\">{label}</span><span aria-hidden=\"true\">{glyph}</span>");
            builder.CloseElement();
        }

        /// <summary>
        /// The label's for and the InputFile's id are the same string, so clicking the figure opens
        /// the file picker. The preview shows the uploaded icon once IconPreviewUri is set, and the
        /// row's current icon before that. Type and single URL are disabled; only the name and, for
        /// list projects, the URL list can be edited, matching the fields SaveProjectEditWrapped
        /// writes.
        /// </summary>
        private void BuildEditForm(RenderTreeBuilder builder, ProjectListable project)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "content__main__projects__project__edit__icon");
            builder.OpenElement(3, "label");
            builder.AddAttribute(4, "for", "iconP@project.Id");
            builder.AddAttribute(5, "style", "cursor: pointer;");
            builder.OpenElement(6, "figure");
            builder.OpenElement(7, "img");
            builder.AddAttribute(8, "src", string.IsNullOrEmpty(editProjectForm.IconPreviewUri) ? project.IconDataURI : editProjectForm.IconPreviewUri);
            builder.AddAttribute(9, "alt", "Project icon");
            builder.CloseElement();
            builder.AddMarkupContent(10, "<figcaption>click to<br>update icon</figcaption>");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenComponent<InputFile>(11);
            builder.AddComponentParameter(12, "id", "iconP@project.Id");
            builder.AddComponentParameter(13, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleIconUpload));
            builder.AddComponentParameter(14, "accept", "image/png,image/jpeg");
            builder.AddComponentParameter(15, "class", "reader");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<InputText>(16);
            builder.AddComponentParameter(17, "type", "text");
            builder.AddComponentParameter(18, "class", "content__main__projects__project__edit__type");
            builder.AddComponentParameter(19, "disabled", true);
            AddStringBinding(builder, 20, editProjectForm.TypeDisplay, value => editProjectForm.TypeDisplay = value, () => editProjectForm.TypeDisplay);
            builder.CloseComponent();

            builder.OpenComponent<InputText>(23);
            builder.AddComponentParameter(24, "type", "text");
            builder.AddComponentParameter(25, "class", "content__main__projects__project__edit__name");
            builder.AddComponentParameter(26, "placeholder", "Project name, e.g. example.com");
            builder.AddComponentParameter(27, "spellcheck", "false");
            builder.AddComponentParameter(28, "autocomplete", "off");
            builder.AddComponentParameter(29, "autocorrect", "off");
            builder.AddComponentParameter(30, "autocapitalize", "off");
            AddStringBinding(builder, 31, editProjectForm.Name, value => editProjectForm.Name = value, () => editProjectForm.Name);
            builder.CloseComponent();

            // CrawledUrl projects show their URL read-only; any other type gets an editable
            // multi-line list.
            if (editProjectForm.Type == ProjectType.CrawledUrl)
            {
                builder.OpenComponent<InputText>(34);
                builder.AddComponentParameter(35, "type", "text");
                builder.AddComponentParameter(36, "class", "content__main__projects__project__edit__url");
                builder.AddComponentParameter(37, "disabled", true);
                AddStringBinding(builder, 38, editProjectForm.Url, value => editProjectForm.Url = value, () => editProjectForm.Url);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<InputTextArea>(41);
                builder.AddComponentParameter(42, "class", "content__main__projects__project__edit__urls");
                builder.AddComponentParameter(43, "rows", "3");
                builder.AddComponentParameter(44, "placeholder", "One URL per line");
                AddStringBinding(builder, 45, editProjectForm.UrlList, value => editProjectForm.UrlList = value, () => editProjectForm.UrlList);
                builder.CloseComponent();
            }

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "content__main__projects__project__edit__errors field__messages field__messages--error");
            AddValidationMessage(builder, 50, () => editProjectForm.Name);
            AddValidationMessage(builder, 52, () => editProjectForm.UrlList);
            builder.CloseElement();

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "content__main__projects__project__edit__actions");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "buttons text");
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "class", "buttons__button");
            // Cancel and Delete are type "button" so they don't submit the form; Save is the only
            // submit button, and submitting runs SaveEdit.
            builder.AddAttribute(60, "type", "button");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelProjectEdit));
            builder.AddContent(62, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(63, " <button class=\"buttons__button\" type=\"submit\">Save</button> ");
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "title", "Delete project");
            builder.AddAttribute(67, "class", "buttons__button icon delete");
            // Delete uses the form's ProjectId and goes through the confirm dialog in
            // DeleteProject. StopPropagation keeps the click from reaching enclosing elements.
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await DeleteProject(editProjectForm.ProjectId)));
            builder.AddEventStopPropagationAttribute(69, "onclick", true);
            builder.AddMarkupContent(70, "<span class=\"reader\">Delete</span><span aria-hidden=\"true\">#</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Stories come first, then promotions, each rendered by its own helper inside a region.
        /// </summary>
        private void BuildNewsColumn(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__aside");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__aside__wrap");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "content__aside__projects");
            builder.AddMarkupContent(6, "<h2>WelbeTor Feed</h2>");

            foreach (var item in stories)
            {
                builder.OpenRegion(7);
                BuildStory(builder, item);
                builder.CloseRegion();
            }

            foreach (var promo in activePromos)
            {
                builder.OpenRegion(8);
                BuildPromo(builder, promo);
                builder.CloseRegion();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The "More" link appears only when Url is non-empty. Default navigation is prevented, and
        /// the URL is opened through Openers.ExternalUrl instead.
        /// </summary>
        private void BuildStory(RenderTreeBuilder builder, NewsItem item)
        {
            builder.OpenElement(0, "article");
            builder.OpenElement(1, "h3");
            builder.AddContent(2, item.Title);
            builder.CloseElement();
            builder.OpenElement(3, "p");
            builder.AddContent(4, item.Description);
            builder.AddMarkupContent(5, "&nbsp; ");
            if (item.Url != "")
            {
                builder.OpenElement(6, "a");
                builder.AddAttribute(7, "href", item.Url);
                builder.AddAttribute(8, "target", "_blank");
                builder.AddEventPreventDefaultAttribute(9, "onclick", true);
                builder.AddEventStopPropagationAttribute(10, "onclick", true);
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Openers.ExternalUrl(item.Url)));
                builder.AddContent(12, "More ");
                builder.AddMarkupContent(13, "<span class=\"content__aside__projects__promo__actions__cta__arrow\" aria-hidden=\"true\">&rarr;</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The date range, countdown and call-to-action URL are each computed once, before any
        /// markup is emitted. A broken promo image hides itself through onerror. The review
        /// promotion's link calls RequestStoreReview instead of opening a URL, and its href is "#"
        /// with the default action prevented.
        /// </summary>
        private void BuildPromo(RenderTreeBuilder builder, NewsItem promo)
        {
            var dateRange = PromoDateRange(promo);
            var countdown = PromoCountdown(promo);
            var promoCtaUrl = PromoCtaUrl(promo);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__aside__projects__promo");

            if (!string.IsNullOrEmpty(promo.ImageUrl))
            {
                builder.OpenElement(2, "img");
                builder.AddAttribute(3, "class", "content__aside__projects__promo__image");
                builder.AddAttribute(4, "src", promo.ImageUrl);
                builder.AddAttribute(5, "alt", promo.Title);
                builder.AddAttribute(6, "onerror", "this.style.display='none'");
                builder.CloseElement();
            }

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "content__aside__projects__promo__body");

            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "content__aside__projects__promo__title");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "content__aside__projects__promo__title__name");
            builder.AddContent(13, promo.Title);
            builder.CloseElement();
            // The separator and offer span appear only when PromoDateRange returned text.
            if (!string.IsNullOrEmpty(dateRange))
            {
                builder.AddMarkupContent(14, "<span class=\"content__aside__projects__promo__title__sep\"> &middot;</span> ");
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "content__aside__projects__promo__title__offer");
                builder.AddContent(17, dateRange);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "content__aside__projects__promo__description");
            builder.AddContent(20, promo.Description);
            builder.AddMarkupContent(21, " &nbsp; ");
            if (promo.Url == Settings.ReviewForwarderUrl)
            {
                builder.OpenElement(22, "a");
                builder.AddAttribute(23, "class", "content__aside__projects__promo__actions__cta");
                builder.AddAttribute(24, "href", "#");
                builder.AddEventPreventDefaultAttribute(25, "onclick", true);
                builder.AddEventStopPropagationAttribute(26, "onclick", true);
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await userLicense.RequestStoreReview()));
                builder.AddMarkupContent(28, " Leave Review <span class=\"content__aside__projects__promo__actions__cta__arrow\" aria-hidden=\"true\">&rarr;</span>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(29, "a");
                builder.AddAttribute(30, "class", "content__aside__projects__promo__actions__cta");
                builder.AddAttribute(31, "href", promoCtaUrl);
                builder.AddEventPreventDefaultAttribute(32, "onclick", true);
                builder.AddEventStopPropagationAttribute(33, "onclick", true);
                // The captured promoCtaUrl is the same value used for href, so the opened link
                // matches the one shown.
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Openers.ExternalUrl(promoCtaUrl)));
                builder.AddMarkupContent(35, " More <span class=\"content__aside__projects__promo__actions__cta__arrow\" aria-hidden=\"true\">&rarr;</span>");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrEmpty(countdown))
            {
                builder.OpenElement(36, "p");
                builder.AddAttribute(37, "class", "content__aside__projects__promo__actions");
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "content__aside__projects__promo__actions__countdown");
                builder.AddMarkupContent(40, "<span class=\"icon content__aside__projects__promo__actions__countdown__icon\" aria-hidden=\"true\">D</span> ");
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "content__aside__projects__promo__actions__countdown__text");
                builder.AddContent(43, countdown);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// A hand-written equivalent of binding Value on an input component. It sets Value,
        /// ValueChanged and ValueExpression on three consecutive sequence numbers starting at
        /// sequence, so callers must skip ahead by three. ValueExpression lets the EditContext
        /// identify the field, which is how validation messages find their input.
        /// </summary>
        private void AddStringBinding(RenderTreeBuilder builder, int sequence, string value, Action<string> setValue, Expression<Func<string>> valueExpression)
        {
            builder.AddComponentParameter(sequence, "Value", value);
            builder.AddComponentParameter(sequence + 1, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddComponentParameter(sequence + 2, "ValueExpression", valueExpression);
        }

        /// <summary>
        /// Takes two sequence numbers. The For expression must name the same field as the input's
        /// ValueExpression, or as a message added in code, for its messages to appear. Example:
        /// text added with projectFormMessages.Add(() =&gt; newProjectForm.Url, ...) shows in the
        /// message rendered for () =&gt; newProjectForm.Url.
        /// </summary>
        private static void AddValidationMessage(RenderTreeBuilder builder, int sequence, Expression<Func<string>> field)
        {
            builder.OpenComponent<ValidationMessage<string>>(sequence);
            builder.AddComponentParameter(sequence + 1, "For", field);
            builder.CloseComponent();
        }
    }
}
