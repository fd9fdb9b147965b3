/*
 * Shows one crawled resource of a project as a Blazor page with a heading, an orbit view of
 * related resources in three rings (assets, outlinks, inlinks), and an aside holding a details
 * panel plus one tab per ring. OnInitializedAsync creates the model and view-model objects and
 * wires the view model's three orbital collections into both the main orbit view and the aside
 * tabs. OnParametersSetAsync then loads the project and resource named by the route, asks the view
 * model to fill them, and re-renders. The markup is built by hand in BuildRenderTree from
 * selection state that click handlers change. That state is also exposed as data- attributes.
 * Handlers also navigate to another resource, open a prefilled search, mark the resource fixed, or
 * save its stored document.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Specialized;
using Welbetor.Models;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;
using System.Text;

namespace Welbetor.Pages;

[Route("/search/{ProjectId:int}/resource/{ResourceId:int}/")]
public class Resource : ComponentBase, IDisposable {

	/// <summary>
	/// Dereferenced without a null check in OnInitializedAsync and FixCurrentResource, so this page
	/// needs an enclosing layout that cascades a MainLayout.
	/// </summary>
	[CascadingParameter] private MainLayout mainLayout { get; set; }

	/// <summary>
	/// These two view models are touched only in FixCurrentResource, where their caches are cleared
	/// so they reload after a resource is marked fixed.
	/// </summary>
	[Inject] private ViewModels.Projects projectsView { get; set; } = null!;
	[Inject] private ViewModels.Search searchView { get; set; } = null!;
	[Inject] private ViewModels.Crawl crawlView { get; set; } = null!;
	/// <summary>
	/// Shared search form state: NavigateToSearch fills it before navigating, so the search page
	/// opens with the query already set.
	/// </summary>
	[Inject] private ViewModels.SearchForm searchForm { get; set; } = null!;
	[Inject] private NavigationManager navigationManager { get; set; } = null!;

	[Parameter] public int ProjectId { get; set; }
	[Parameter] public int ResourceId { get; set; }

	/// <summary>
	/// Route id of the resource last loaded, with -1 meaning none. OnParametersSetAsync compares
	/// against it to skip reloading when parameters are set again with the same id, and
	/// FixCurrentResource resets it to -1 to force a reload.
	/// </summary>
	private int RenderedResourceId = -1;

	private Project project;
	private ViewModels.Resource view;
	private Models.Projects projects;
	private Models.Resources resources;
	private Models.Resource resource;
	/// <summary>
	/// The initial empty instances keep these fields non-null until OnInitializedAsync swaps in the
	/// view model's own collections, so Dispose can unsubscribe without a null check.
	/// </summary>
	private RangeObservableCollection<ResourceOrbital> assetOrbitalList = new RangeObservableCollection<ResourceOrbital>();
	private RangeObservableCollection<ResourceOrbital> outlinksOrbitalList = new RangeObservableCollection<ResourceOrbital>();
	private RangeObservableCollection<ResourceOrbital> inlinksOrbitalList = new RangeObservableCollection<ResourceOrbital>();
	/// <summary>
	/// Index order matters: RenderMain pairs each collection with orbitCollectionClasses at the
	/// same index, so the first gets "assets", the second "outlinks" and the third "inlinks".
	/// </summary>
	private List<RangeObservableCollection<ResourceOrbital>> orbitCollections;
	private string[] orbitCollectionClasses = ["assets", "outlinks", "inlinks"];
	/// <summary>
	/// Lower-case key of the aside tab on show, written to data-selected-panel. It is set to
	/// "details" on each load, to a tab key on tab click, and to the ring name when an orbital is
	/// selected.
	/// </summary>
	private string currentAsidePanel = "details";
	/// <summary>
	/// Selected orbital id, or null for none. It is paired with currentResourceRing because the
	/// same resource can sit in more than one ring and selection is per ring.
	/// </summary>
	private int? currentResourceId = null;
	private string currentResourceRing = "";
	/// <summary>
	/// Where the last selection came from, "main" for the orbit view or "aside" for a panel row.
	/// </summary>
	private string currentResourceInteraction = "";
	/// <summary>
	/// Maps each tab title to its collection. "Details" maps to null, which gives that tab no count
	/// badge and keeps it out of RenderOrbitalPanels.
	/// </summary>
	private Dictionary<string, RangeObservableCollection<ResourceOrbital>> asidePanels;
	/// <summary>
	/// Set to "hide" while a resource loads and cleared once the orbitals are updated, so the
	/// canvas stays hidden during the swap.
	/// </summary>
	private string orbitalCanvasClass = "";

	// Tracks which resource (by Id) has its redirect chain panel expanded, so
	// showing another resource returns the panel to its collapsed state
	// without needing an explicit reset.
	private uint? redirectChainOpenFor = null;

	/// <summary>
	/// True only while the stored id matches the resource now shown, so moving to another resource
	/// collapses the chain without any reset.
	/// </summary>
	private bool RedirectChainOpen =>
		view?.CurrentResource != null && redirectChainOpenFor == view.CurrentResource.Id;

	/// <summary>
	/// Closing stores null. Opening stores the current id, which stays null when no resource is
	/// loaded, so the panel stays closed.
	/// </summary>
	private void ToggleRedirectChain() {
		redirectChainOpenFor = RedirectChainOpen ? null : view?.CurrentResource?.Id;
	}

	/// <summary>
	/// Splits the name on comma, hyphen, dot and space and reports whether any piece is longer than
	/// 30 characters. For example, "report.pdf" gives "report" and "pdf", so false. A 31-character
	/// run with none of those separators gives true, and the details panel then adds the "breakall"
	/// class so the text can break anywhere.
	/// </summary>
	private bool UnwrappableName(Models.Resource resource) {
		var name_tokens = resource.Name.Split(',', '-', '.', ' ');
		foreach(var t in name_tokens) {
			if(t.Length > 30) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// ComponentBase awaits this before calling OnParametersSetAsync, so the objects created here
	/// exist by the time the first load runs. The project and resource fetched here are fetched
	/// again there.
	/// </summary>
	protected override async Task OnInitializedAsync() {
		currentResourceId = null;
		mainLayout.SetMainClass("resource");
		projects = new Models.Projects();
		resources = new Models.Resources();
		project = await projects.GetById((uint) ProjectId);
		resource = await resources.GetById((uint) ResourceId);
		view = new ViewModels.Resource();
		// Adopts the view model's own collections so that UpdateOrbitals, which fills them, shows
		// up directly in both the orbit view and the tabs.
		assetOrbitalList = view.AssetOrbitals;
		outlinksOrbitalList = view.OutlinksOrbitals;
		inlinksOrbitalList = view.InlinksOrbitals;
		asidePanels = new Dictionary<string, RangeObservableCollection<ResourceOrbital>>() {
			{"Details", null},
			{"Assets", assetOrbitalList},
			{"Outlinks", outlinksOrbitalList},
			{"Inlinks", inlinksOrbitalList}
		};
		orbitCollections = [assetOrbitalList, outlinksOrbitalList, inlinksOrbitalList];
		// Each subscription here is matched by an unsubscribe in Dispose.
		assetOrbitalList.CollectionChanged += OrbitalsChanged;
		outlinksOrbitalList.CollectionChanged += OrbitalsChanged;
		inlinksOrbitalList.CollectionChanged += OrbitalsChanged;
	}

	/// <summary>
	/// Loads only when the route's ResourceId differs from the one last rendered. The steps are:
	/// hide the canvas, fetch project and resource, initialise the view model, record the id, reset
	/// the aside to details, yield, fill the orbitals, then unhide and re-render.
	/// </summary>
	protected override async Task OnParametersSetAsync() {
		if(RenderedResourceId == ResourceId) {
			return;
		}
		orbitalCanvasClass = "hide";
		// Runs the loading work through the component's dispatcher. It returns without loading if
		// the model or view objects have not been created yet.
		await InvokeAsync(async () => {
			if (projects == null || resources == null || view == null) {
				return;
			}

			project = await projects.GetById((uint) ProjectId);
			resource = await resources.GetById((uint) ResourceId);
			await view.InitializeResource(project, resource);

			// The id is recorded before the orbitals load. A parameter set with the same id that
			// arrives while UpdateOrbitals is still running therefore returns early instead of
			// starting a second load.
			RenderedResourceId = ResourceId;
			currentAsidePanel = "details";
			// Makes the method's task incomplete, so ComponentBase renders once with the canvas
			// hidden and the details panel selected before UpdateOrbitals refills the collections.
			await Task.Yield();
			await view.UpdateOrbitals();
			orbitalCanvasClass = "";
			StateHasChanged();
		});
	}

	private void OrbitalsChanged(object sender, NotifyCollectionChangedEventArgs e) {
	}

	private string OrbitalSelectedClass(ResourceOrbital orbital) {
		if(currentResourceId == orbital.Id ) {
			return "selected";
		}
		return "";
	}

	/// <summary>
	/// Detaches the handler from the collections, which belong to the view model rather than to
	/// this page.
	/// </summary>
	public void Dispose() {
		assetOrbitalList.CollectionChanged -= OrbitalsChanged;
		outlinksOrbitalList.CollectionChanged -= OrbitalsChanged;
		inlinksOrbitalList.CollectionChanged -= OrbitalsChanged;
	}

	/// <summary>
	/// Navigates inside the app without a forced reload or history replacement. The router can then
	/// reuse this page with a new ResourceId, which OnParametersSetAsync detects and loads.
	/// </summary>
	private void NavigateToResource(uint resourceId) {
		var navigateTo = $"/search/{ProjectId}/resource/{resourceId}";
		navigationManager.NavigateTo(navigateTo, false, false);
	}

	/// <summary>
	/// A click on a different id, or on the same id in another ring, selects it and switches the
	/// aside to that ring's panel. A click on the current selection clears only the id. For
	/// example, clicking asset 12 selects 12 in "assets" and clicking it again deselects it, while
	/// clicking 12 in "outlinks" moves the selection there.
	/// </summary>
	private void ToggleOrbitalSelection(ResourceOrbital orbital, string source) {
		if (currentResourceId != orbital.Id || currentResourceRing != orbital.RingCollection.ToLower()) {
			currentResourceId = (int)orbital.Id;
			currentResourceRing = orbital.RingCollection.ToLower();
			currentAsidePanel = orbital.RingCollection.ToLower();
			currentResourceInteraction = source;
		} else {
			currentResourceId = null;
		}
	}

	/// <summary>
	/// Every case first resets the form to pages only, with external links excluded. "outlinks"
	/// searches for links from this resource's Href and includes external ones. "inlinks" searches
	/// for links to it, internal only. Both widen the collection to Any, while any other panel,
	/// such as "assets", leaves just the reset form. The relative path resolves against the app's
	/// base URI.
	/// </summary>
	private void NavigateToSearch(string panel) {
		searchForm.Reset();		
		searchForm.ResourceCollection = ResourceCollection.Page;
		searchForm.IncludeExternal = false;
		switch (panel) {
			case "outlinks" :
				searchForm.Query = $"from: \"{resource.Href}\"";
				searchForm.IncludeExternal = true;
				searchForm.ResourceCollection = ResourceCollection.Any;
				break;
			case "inlinks" :
				searchForm.Query = $"to: \"{resource.Href}\"";
				searchForm.ResourceCollection = ResourceCollection.Any;
				break;
			default :
				break;
		}

		var navigateTo = $"search/{ProjectId}/";
		navigationManager.NavigateTo(navigateTo, false);
	}

	/// <summary>
	/// Expects the lower-case panel keys used by RenderOrbitalPanels. "details" or any unknown key
	/// gives an empty note.
	/// </summary>
	private string GetSearchNoteFromPanel(string panel) {
		switch (panel) {
			case "assets" :
				return view.DisplayPivotAssetsNote;
			case "inlinks" :
				return view.DisplayPivotInlinksNote;
			case "outlinks" :
				return view.DisplayPivotOutlinksNote;
			default :
				return string.Empty;
		}
	}

	/// <summary>
	/// Returns the view model's total for the ring, not the number of loaded orbitals.
	/// RenderOrbitalPanels compares this total with MaxOrbitalCount to decide whether to offer a
	/// full search. Unknown keys give 0, which never exceeds that limit.
	/// </summary>
	private uint GetSearchCountFromPanel (string panel) {
		uint count = 0;
		switch (panel) {
			case "assets" :
				count = view.AssetOrbitalsTotal;
				break;
			case "inlinks" :
				count = view.InlinksOrbitalsTotal;
				break;
			case "outlinks" :
				count = view.OutlinksOrbitalsTotal;
				break;
			default :
				count = 0;
				break;
		}
		return count;
	}

	/// <summary>
	/// Used both as the button text and in its "Save as" tooltip.
	/// </summary>
	private string StoredDocumentLabel =>
		"Source";

	// Save the raw stored document exactly as it is stored, under its stored
	// extension, or as text when it has none.
	private async Task DownloadStoredDocument() {
		var extension = view.StoredDocumentExtension ?? "txt";
		await SaveStoredDocument(view.FulltextBody, extension);
	}

	// For an HTML document only: save the same content converted to Markdown,
	// rather than the raw HTML source.
	private async Task DownloadStoredMarkdown() {
		await SaveStoredDocument(Markdown.FromHtml(view.FulltextBody), "md");
	}

	// Write the given contents to a temporary file with the given extension,
	// then hand that file to the OS save dialogue.
	private async Task SaveStoredDocument(string contents, string extension) {
		// Does nothing when no file-save dialogue service is registered or the content is null or
		// empty, so no temporary file is written in those cases.
		var fsd = ServiceHelper.Default?.GetService<IFileSaveDialogue>();
		if(fsd == null || string.IsNullOrEmpty(contents)) {
			return;
		}
		// The name carries a local timestamp down to the second. Two saves with the same extension
		// within one second reuse the same temporary path, and the second overwrites the first
		// because append is false.
		var fileName = $"welbetor.{DateTime.Now.ToString("yyyyMMddHHmmss")}.{extension}";
		var tempFilePath = Path.Combine(Path.GetTempPath(), fileName);
		// Written as UTF-8 without a byte-order mark. The writer is disposed before the dialogue
		// is shown, so the file is complete and closed when handed over.
		await using(var writer = new StreamWriter(tempFilePath, false, new UTF8Encoding(false))) {
			await writer.WriteAsync(contents);
		}
		await fsd.Save(tempFilePath);
	}

	/// <summary>
	/// Runs inside the layout overlay's throbber. After the view model marks the resource fixed, it
	/// reloads this page by resetting RenderedResourceId, then drops the other views' caches.
	/// </summary>
	private async void FixCurrentResource() {
		await mainLayout.overlay.ThrobberAction("marking fixed", async () => {
			await view.MarkFixed();

			// refresh resource page - do this by faking a resource parameter set.
			RenderedResourceId = -1;
			await OnParametersSetAsync();
			// clear cache on other affected views so they get updated when viewed next
			projectsView.ClearCache();
			searchView.ClearCache();
			StateHasChanged();
		});
	}

	/// <summary>
	/// Blazor's diff matches frames by these literal sequence numbers. RenderMain uses 0–53, the
	/// handle 54–55, and RenderAside with its helpers 56 and above. When editing, give each call
	/// site its own fixed number rather than computing one. Loops reuse the same numbers on every
	/// iteration.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder) {
		RenderMain(builder);
		builder.AddMarkupContent(54, "\n");
		builder.AddMarkupContent(55, "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>\n");
		RenderAside(builder);
	}

	/// <summary>
	/// Builds the heading (project icon, resource name and URL) and the orbits area: a canvas, a
	/// hub showing the resource type in angle brackets, and one span per orbital.
	/// </summary>
	private void RenderMain(RenderTreeBuilder builder) {
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "content__main");
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "content__main__wrap");
		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "content__main__resource");

		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "heading");
		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "heading__icon");
		builder.OpenElement(10, "img");
		// The project and resource are null until loading finishes, hence the null-conditional
		// reads in this method.
		builder.AddAttribute(11, "src", project?.GetProjectIconDataURI());
		builder.AddAttribute(12, "alt", "Icon for " + resource?.Name);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(13, "\n                ");
		builder.OpenElement(14, "div");
		builder.AddAttribute(15, "class", "heading__title");
		builder.OpenElement(16, "h1");
		builder.OpenElement(17, "span");
		builder.AddContent(18, resource?.Name);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(19, "\n                    ");
		builder.OpenElement(20, "div");
		builder.OpenElement(21, "span");
		builder.AddContent(22, resource?.FormattedUrl);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(23, "\n\n            ");

		builder.OpenElement(24, "div");
		builder.AddAttribute(25, "id", "orbitalsContainer");
		builder.AddAttribute(26, "class", "content__main__resource__orbitals");
		builder.OpenElement(27, "canvas");
		builder.AddAttribute(28, "id", "orbitalsCanvas");
		// orbitalCanvasClass appends "hide" during a load.
		builder.AddAttribute(29, "class", "content__main__resource__orbitals__canvas " + orbitalCanvasClass);
		builder.CloseElement();
		builder.AddMarkupContent(30, "\n                ");
		builder.OpenElement(31, "div");
		builder.AddAttribute(32, "class", "content__main__resource__orbitals__hub");
		builder.AddMarkupContent(33, "<span class=\"content__main__resource__orbitals__hub__bracket\">&lt;</span>");
		builder.OpenElement(34, "span");
		builder.AddAttribute(35, "class", "content__main__resource__orbitals__hub__value");
		builder.AddContent(36, resource?.ResourceTypeLabel);
		builder.CloseElement();
		builder.AddMarkupContent(37, "<span class=\"content__main__resource__orbitals__hub__bracket\">&gt;</span>");
		builder.CloseElement();
		builder.AddMarkupContent(38, "\n                ");
		builder.OpenElement(39, "div");
		builder.AddAttribute(40, "id", "orbitalsPlanets");
		builder.AddAttribute(41, "class", "content__main__resource__orbitals__planets");
		// Mirrors the selection state onto the markup. When nothing is selected the value is null
		// and Blazor leaves the attribute off.
		builder.AddAttribute(42, "data-selected-resource", (object?)currentResourceId);
		builder.AddAttribute(43, "data-selected-ring-collection", currentResourceRing);
		builder.AddAttribute(44, "data-selected-interaction", currentResourceInteraction);
		var collectionIndex = 0;
		// collectionIndex advances once per collection, even an empty one, so ring class names
		// stay aligned with orbitCollections. The fallback empty list covers renders that happen
		// before initialisation.
		foreach (var collection in orbitCollections ?? new List<RangeObservableCollection<ResourceOrbital>>()) {
			foreach (var orbital in collection) {
				builder.OpenElement(45, "span");
				// Every item starts with the "hidden" class, combined with its status class and
				// its ring name, for example "outlinks" for items from the second collection.
				builder.AddAttribute(46, "class", "content__main__resource__orbitals__item " + orbital.StatusCssClass + " hidden " + orbitCollectionClasses[collectionIndex]);
				builder.AddAttribute(47, "title", orbital.Name);
				builder.AddAttribute(48, "data-resource-id", orbital.Id.ToString().ToLower());
				builder.AddAttribute(49, "data-ring", orbital.Ring.ToString().ToLower());
				builder.AddAttribute(50, "data-ring-collection", orbital.RingCollection.ToLower());
				// A single click selects the orbital with source "main", and a double click opens
				// that resource's page.
				builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOrbitalSelection(orbital, "main")));
				builder.AddAttribute(52, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToResource(orbital.Id)));
				builder.AddContent(53, orbital.IconLetter);
				builder.CloseElement();
			}
			collectionIndex++;
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Renders one tab per asidePanels entry, each setting currentAsidePanel to its lower-case key.
	/// The panels themselves render only once the view model has a current resource.
	/// </summary>
	private void RenderAside(RenderTreeBuilder builder) {
		builder.OpenElement(56, "div");
		builder.AddAttribute(57, "class", "content__aside");
		builder.AddAttribute(58, "id", "results");
		builder.OpenElement(59, "div");
		builder.AddAttribute(60, "class", "content__aside__wrap");
		builder.OpenElement(61, "div");
		builder.AddAttribute(62, "id", "orbitalsPanels");
		builder.AddAttribute(63, "class", "content__aside__resource");
		builder.AddAttribute(64, "data-selected-panel", currentAsidePanel);

		builder.OpenElement(65, "div");
		builder.AddAttribute(66, "class", "content__aside__resource__pagination");
		foreach (var tab in asidePanels ?? new Dictionary<string, RangeObservableCollection<ResourceOrbital>>()) {
			var panelName = tab.Key;
			var panelKeyLower = panelName.ToLower();
			builder.OpenElement(67, "a");
			builder.AddAttribute(68, "href", "#");
			builder.AddAttribute(69, "class", "content__aside__resource__pagination__tab content__aside__resource__pagination__" + panelKeyLower);
			builder.AddAttribute(70, "title", "");
			builder.AddAttribute(71, "tabindex", "2");
			builder.AddAttribute(72, "data-ring-collection", panelKeyLower);
			// Default is prevented so the "#" href does not trigger navigation when a tab is
			// clicked.
			builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => currentAsidePanel = panelKeyLower));
			builder.AddEventPreventDefaultAttribute(74, "onclick", true);
			builder.OpenElement(75, "span");
			builder.AddAttribute(76, "class", "content__aside__resource__pagination__tab__label");
			builder.OpenElement(77, "span");
			builder.AddContent(78, panelName);
			builder.CloseElement();
			builder.CloseElement();
			if (tab.Value != null) {
				builder.OpenElement(79, "span");
				// The count is also encoded in the class, for example "c0" for an empty ring, so
				// styling can tell empty rings apart.
				builder.AddAttribute(80, "class", "content__aside__resource__pagination__tab__count c" + tab.Value.Count.ToString());
				builder.AddContent(81, tab.Value.Count);
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		builder.CloseElement();

		if (view?.CurrentResource != null) {
			builder.OpenElement(82, "div");
			builder.AddAttribute(83, "class", "content__aside__resource__panels");
			RenderDetailsPanel(builder);
			RenderOrbitalPanels(builder);
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Renders the details rows in this order: name and URL, optional redirect chain, action
	/// buttons, status, type, response time, optional download, size, optional stored-document
	/// buttons, auxiliary services, then headers.
	/// </summary>
	private void RenderDetailsPanel(RenderTreeBuilder builder) {
		builder.OpenElement(84, "div");
		builder.AddAttribute(85, "class", "content__aside__resource__panels__panel content__aside__resource__panels__details");

		var current = view.CurrentResource;
		if (current != null) {
			var breakClass = UnwrappableName(current) ? "breakall" : "";
			builder.OpenElement(86, "div");
			builder.AddAttribute(87, "class", "content__aside__resource__panels__details__row content__aside__resource__panels__details__row__mobile");
			builder.OpenElement(88, "span");
			builder.AddAttribute(89, "class", "content__aside__resource__panels__details__row__icon");
			builder.AddAttribute(90, "aria-hidden", "true");
			builder.AddContent(91, ResourceOrbital.GetResourceIcon(current.NoRobots, current.Type));
			builder.CloseElement();
			builder.AddMarkupContent(92, "\n                                ");
			builder.OpenElement(93, "span");
			builder.AddAttribute(94, "class", "content__aside__resource__panels__details__row__extended " + breakClass);
			builder.AddContent(95, current.Name);
			builder.AddMarkupContent(96, " <br>\n                                    ");
			builder.OpenElement(97, "span");
			builder.AddAttribute(98, "class", "content__aside__resource__panels__details__row__url " + breakClass);
			builder.AddContent(99, current.FormattedUrl);
			builder.CloseElement();
			// The "redirected from" line appears only when the fetched URL differs from the Href
			// and its absolute URI does not start with "error".
			if (current.Url.AbsoluteUri != current.Href && !current.Url.AbsoluteUri.StartsWith("error")) {
				builder.AddMarkupContent(100, "<br>\n                                        ");
				builder.OpenElement(101, "span");
				builder.AddAttribute(102, "class", "content__aside__resource__panels__details__row__url " + breakClass);
				builder.AddMarkupContent(103, "<span class=\"icon inline\" aria-hidden=\"true\">R</span> redirected from ");
				builder.AddContent(104, current.Href);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		// The toggle row shows the chain length. The table itself renders only while
		// RedirectChainOpen is true for the current resource.
		if (view.DisplayRedirectChain.Count > 0) {
			builder.OpenElement(105, "div");
			builder.AddAttribute(106, "class", "content__aside__resource__panels__details__row");
			builder.AddMarkupContent(107, "<span class=\"content__aside__resource__panels__details__row__icon\" style=\"visibility:hidden\" aria-hidden=\"true\">R</span>\n                                ");
			builder.OpenElement(108, "a");
			builder.AddAttribute(109, "tabindex", "3");
			builder.AddAttribute(110, "href", "#");
			builder.AddAttribute(111, "class", "content__aside__resource__panels__details__row__toggle");
			builder.AddAttribute(112, "role", "button");
			builder.AddAttribute(113, "aria-expanded", RedirectChainOpen ? "true" : "false");
			builder.AddAttribute(114, "aria-controls", "redirectChain");
			builder.AddEventPreventDefaultAttribute(115, "onclick", true);
			builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRedirectChain));
			builder.AddContent(117, "Redirect Chain (");
			builder.AddContent(118, view.DisplayRedirectChain.Count);
			builder.AddContent(119, ")");
			builder.CloseElement();
			builder.CloseElement();
			if (RedirectChainOpen) {
				builder.OpenElement(120, "div");
				builder.AddAttribute(121, "class", "content__aside__resource__panels__details__row");
				builder.AddMarkupContent(122, "<span class=\"content__aside__resource__panels__details__row__icon\" style=\"visibility:hidden\" aria-hidden=\"true\">R</span>\n                                    ");
				builder.OpenElement(123, "table");
				builder.AddAttribute(124, "id", "redirectChain");
				builder.AddAttribute(125, "class", "content__aside__resource__panels__details__row__chain");
				builder.AddMarkupContent(126, "<thead><tr><th scope=\"col\">Step</th>\n                                                <th scope=\"col\">URL</th></tr></thead>\n                                        ");
				builder.OpenElement(127, "tbody");
				for (var step = 0; step < view.DisplayRedirectChain.Count; step++) {
					builder.OpenElement(128, "tr");
					builder.OpenElement(129, "td");
					// Steps are shown starting from 1, so index 0 is listed as step 1.
					builder.AddContent(130, step + 1);
					builder.CloseElement();
					builder.AddMarkupContent(131, "\n                                                    ");
					builder.OpenElement(132, "td");
					builder.AddContent(133, view.DisplayRedirectChain[step]);
					builder.CloseElement();
					builder.CloseElement();
				}
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
			}
		}

		builder.OpenElement(134, "div");
		builder.AddAttribute(135, "class", "content__aside__resource__panels__details__row");
		builder.AddMarkupContent(136, "<span class=\"content__aside__resource__panels__details__row__icon\" style=\"visibility:hidden\" aria-hidden=\"true\">p</span>\n                            ");
		builder.OpenElement(137, "span");
		builder.AddAttribute(138, "class", "content__aside__resource__panels__details__row__value buttons text");
		builder.OpenElement(139, "a");
		builder.AddAttribute(140, "tabindex", "3");
		builder.AddAttribute(141, "class", "buttons__button");
		builder.AddAttribute(142, "href", view.NavigableUrl);
		builder.AddAttribute(143, "target", "_blank");
		builder.AddEventPreventDefaultAttribute(144, "onclick", true);
		builder.AddEventStopPropagationAttribute(145, "onclick", true);
		// Default and propagation are both stopped, so the link opens through Openers.ExternalUrl
		// rather than through the browser's own handling of target _blank.
		builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Openers.ExternalUrl(view.NavigableUrl)));
		builder.AddContent(147, "View in Browser");
		builder.CloseElement();
		builder.AddMarkupContent(148, "\n                                ");
		builder.OpenElement(149, "button");
		builder.AddAttribute(150, "tabindex", "3");
		builder.AddAttribute(151, "class", "buttons__button");
		// Enabled only when the view model reports a non-success resource. A false value makes
		// Blazor omit the disabled attribute.
		builder.AddAttribute(152, "disabled", !view.NonSuccess);
		builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FixCurrentResource));
		builder.AddContent(154, "Mark as Fixed");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(155, "\n                        ");

		builder.OpenElement(156, "div");
		builder.AddAttribute(157, "class", "content__aside__resource__panels__details__row");
		// Statuses starting with "2", such as "200", get one icon and all others, such as "404",
		// get another.
		if (view.DisplayStatus.StartsWith("2")) {
			builder.AddMarkupContent(158, "<span class=\"content__aside__resource__panels__details__row__icon\" aria-hidden=\"true\">^</span>");
		} else {
			builder.AddMarkupContent(159, "<span class=\"content__aside__resource__panels__details__row__icon\" aria-hidden=\"true\">1</span>");
		}
		builder.AddMarkupContent(160, "<span class=\"content__aside__resource__panels__details__row__label\">Status</span>\n                            ");
		builder.OpenElement(161, "span");
		builder.AddAttribute(162, "class", "content__aside__resource__panels__details__row__value");
		builder.AddContent(163, view.DisplayStatus);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(164, "\n                        ");

		builder.OpenElement(165, "div");
		builder.AddAttribute(166, "class", "content__aside__resource__panels__details__row");
		builder.AddMarkupContent(167, "<span class=\"content__aside__resource__panels__details__row__icon\" aria-hidden=\"true\">o</span>\n                            ");
		builder.AddMarkupContent(168, "<span class=\"content__aside__resource__panels__details__row__label\">Resource</span>\n                            ");
		builder.OpenElement(169, "span");
		builder.AddAttribute(170, "class", "content__aside__resource__panels__details__row__value");
		builder.AddContent(171, view.DisplayType);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(172, "\n                        ");

		builder.OpenElement(173, "div");
		builder.AddAttribute(174, "class", "content__aside__resource__panels__details__row");
		builder.AddMarkupContent(175, "<span class=\"content__aside__resource__panels__details__row__icon\" aria-hidden=\"true\">e</span>\n                            ");
		builder.AddMarkupContent(176, "<span class=\"content__aside__resource__panels__details__row__label\">Response</span>\n                            ");
		builder.OpenElement(177, "span");
		builder.AddAttribute(178, "class", "content__aside__resource__panels__details__row__value");
		builder.AddContent(179, view.DisplayTime);
		builder.CloseElement();
		builder.CloseElement();

		// The download row is skipped when the view model gives an empty string.
		if (view.DisplayTransferred != "") {
			builder.OpenElement(180, "div");
			builder.AddAttribute(181, "class", "content__aside__resource__panels__details__row");
			builder.AddMarkupContent(182, "<span class=\"content__aside__resource__panels__details__row__icon\" aria-hidden=\"true\">-</span>\n                                ");
			builder.AddMarkupContent(183, "<span class=\"content__aside__resource__panels__details__row__label\">Download</span>\n                                ");
			builder.OpenElement(184, "span");
			builder.AddAttribute(185, "class", "content__aside__resource__panels__details__row__value");
			builder.AddContent(186, view.DisplayTransferred);
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.OpenElement(187, "div");
		builder.AddAttribute(188, "class", "content__aside__resource__panels__details__row");
		builder.AddMarkupContent(189, "<span class=\"content__aside__resource__panels__details__row__icon\" style=\"visibility:hidden\" aria-hidden=\"true\">-</span>\n                            ");
		builder.AddMarkupContent(190, "<span class=\"content__aside__resource__panels__details__row__label\">Size</span>\n                            ");
		builder.OpenElement(191, "span");
		builder.AddAttribute(192, "class", "content__aside__resource__panels__details__row__value");
		builder.AddContent(193, view.DisplaySize);
		builder.CloseElement();
		builder.CloseElement();

		if (view.HasStoredDocument) {
			builder.OpenElement(194, "div");
			builder.AddAttribute(195, "class", "content__aside__resource__panels__details__row");
			builder.AddMarkupContent(196, "<span class=\"content__aside__resource__panels__details__row__icon\" style=\"visibility:hidden\" aria-hidden=\"true\">p</span>\n                                ");
			builder.OpenElement(197, "span");
			builder.AddAttribute(198, "class", "content__aside__resource__panels__details__row__value buttons text");
			builder.OpenElement(199, "button");
			builder.AddAttribute(200, "tabindex", "3");
			builder.AddAttribute(201, "class", "buttons__button");
			builder.AddAttribute(202, "title", "Save as " + StoredDocumentLabel);
			builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadStoredDocument));
			builder.AddContent(204, StoredDocumentLabel);
			builder.CloseElement();
			// The Markdown option appears only for HTML documents, matching
			// DownloadStoredMarkdown, which converts from HTML.
			if (view.StoredDocumentIsHtml) {
				builder.OpenElement(205, "button");
				builder.AddAttribute(206, "tabindex", "3");
				builder.AddAttribute(207, "class", "buttons__button");
				builder.AddAttribute(208, "title", "Save as Markdown");
				builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadStoredMarkdown));
				builder.AddContent(210, "Markdown");
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		foreach (AuxiliaryDisplayService service in view.DisplayAuxiliary) {
			builder.OpenElement(211, "div");
			builder.AddAttribute(212, "class", "content__aside__resource__panels__details__row content__aside__resource__panels__details__row--auxiliary");
			builder.OpenElement(213, "span");
			builder.AddAttribute(214, "class", "content__aside__resource__panels__details__row__icon");
			builder.AddAttribute(215, "aria-hidden", "true");
			builder.AddContent(216, Ui.ServiceGlyph(service.Glyph));
			builder.CloseElement();
			builder.AddMarkupContent(217, "\n                                ");
			builder.OpenElement(218, "div");
			builder.AddAttribute(219, "class", "content__aside__resource__panels__details__row__value");
			builder.OpenElement(220, "div");
			builder.AddAttribute(221, "class", "content__aside__resource__panels__details__row__value__service");
			builder.AddContent(222, service.Name);
			builder.CloseElement();
			foreach (KeyValuePair<string, string> row in service.Rows) {
				builder.OpenElement(223, "div");
				builder.AddAttribute(224, "class", "content__aside__resource__panels__details__row__value__header");
				// An empty key shows the value alone, so ("", "note") shows "note", while
				// ("Score", "5") shows "Score: 5".
				builder.AddContent(225, row.Key == string.Empty ? row.Value : row.Key + ": " + row.Value);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.OpenElement(226, "div");
		builder.AddAttribute(227, "class", "content__aside__resource__panels__details__row");
		builder.AddMarkupContent(228, "<span class=\"content__aside__resource__panels__details__row__icon\" aria-hidden=\"true\">z</span>\n                            ");
		builder.OpenElement(229, "div");
		builder.AddAttribute(230, "class", "content__aside__resource__panels__details__row__value");
		// The null check is on DisplayHeaders, while the lines come from DisplayHeadersLines.
		if (view.DisplayHeaders != null) {
			foreach (string headerLine in view.DisplayHeadersLines) {
				builder.OpenElement(231, "div");
				builder.AddAttribute(232, "class", "content__aside__resource__panels__details__row__value__header");
				builder.AddContent(233, headerLine);
				builder.CloseElement();
			}
		}
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	/// <summary>
	/// Skips the Details entry, which has no collection. A ring whose total exceeds MaxOrbitalCount
	/// gets its note and a "Search All" button, for example a total of 250 against a limit of 100.
	/// An empty ring gets "No results." Then one result row is added per loaded orbital.
	/// </summary>
	private void RenderOrbitalPanels(RenderTreeBuilder builder) {
		foreach (var panel in asidePanels) {
			if (panel.Value == null) {
				continue;
			}
			var panelKeyLower = panel.Key.ToLower();
			builder.OpenElement(234, "div");
			builder.AddAttribute(235, "class", "content__aside__resource__panels__panel content__aside__resource__panels__" + panelKeyLower);
			if (GetSearchCountFromPanel(panelKeyLower) > view.MaxOrbitalCount) {
				builder.OpenElement(236, "div");
				builder.AddAttribute(237, "class", "content__aside__resource__panels__panel__more");
				builder.OpenElement(238, "div");
				builder.AddAttribute(239, "class", "content__aside__resource__panels__panel__more__message");
				builder.OpenElement(240, "p");
				builder.AddContent(241, GetSearchNoteFromPanel(panelKeyLower));
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(242, "\n                                        ");
				builder.OpenElement(243, "div");
				builder.AddAttribute(244, "class", "content__aside__resource__panels__panel__more__link content__aside__resource__panels__buttons");
				builder.OpenElement(245, "button");
				builder.AddAttribute(246, "class", "buttons__button");
				builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToSearch(panelKeyLower)));
				builder.AddContent(248, "Search All");
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
			}
			if (panel.Value.Count == 0) {
				builder.AddMarkupContent(249, "<div class=\"content__aside__resource__panels__panel__more\"><div class=\"content__aside__resource__panels__panel__more__message\"><p>No results.</p></div></div>");
			}
			foreach (var orbital in panel.Value) {
				builder.OpenElement(250, "div");
				builder.AddAttribute(251, "class", "content__aside__resource__panels__panel__result result");
				builder.AddAttribute(252, "tabindex", "4");
				builder.AddAttribute(253, "data-resource-id", orbital.Id.ToString().ToLower());
				builder.AddAttribute(254, "data-ring-collection", panelKeyLower);
				// Clicking a row selects the orbital with source "aside", which also highlights it
				// in the orbit view through the data attributes.
				builder.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOrbitalSelection(orbital, "aside")));

				builder.OpenElement(256, "div");
				builder.AddAttribute(257, "class", "content__aside__resource__panels__panel__result__main");
				builder.OpenElement(258, "div");
				builder.AddAttribute(259, "class", "content__aside__resource__panels__panel__result__main__title");
				builder.OpenElement(260, "span");
				builder.OpenElement(261, "span");
				builder.AddAttribute(262, "class", "content__aside__resource__panels__panel__result__main__title__icon " + orbital.StatusCssClass);
				builder.AddContent(263, orbital.IconLetter);
				builder.CloseElement();
				builder.AddMarkupContent(264, "\n                                                    ");
				builder.OpenElement(265, "span");
				builder.AddAttribute(266, "class", "content__aside__resource__panels__panel__result__main__title__status " + orbital.StatusCssClass);
				builder.AddContent(267, orbital.StatusCode);
				builder.CloseElement();
				builder.AddMarkupContent(268, "\n                                                    ");
				builder.OpenElement(269, "span");
				builder.AddAttribute(270, "class", "content__aside__resource__panels__panel__result__main__title__text");
				builder.AddContent(271, orbital.Title);
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(272, "\n                                            ");
				builder.OpenElement(273, "div");
				builder.AddAttribute(274, "class", "content__aside__resource__panels__panel__result__main__url");
				builder.OpenElement(275, "span");
				builder.OpenElement(276, "a");
				builder.AddAttribute(277, "tabindex", "4");
				builder.AddAttribute(278, "target", "_blank");
				builder.AddAttribute(279, "href", orbital.Url);
				builder.AddEventPreventDefaultAttribute(280, "onclick", true);
				builder.AddEventStopPropagationAttribute(281, "onclick", true);
				// Opens the URL externally, with propagation stopped so the click does not also
				// select the row.
				builder.AddAttribute(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Openers.ExternalUrl(orbital.Url)));
				builder.AddAttribute(283, "class", "content__aside__resource__panels__panel__result__main__url__text");
				builder.AddContent(284, orbital.Url);
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(285, "\n                                        ");

				builder.OpenElement(286, "div");
				builder.AddAttribute(287, "class", "content__aside__resource__panels__panel__result__aside");
				builder.OpenElement(288, "div");
				builder.AddAttribute(289, "class", "buttons");
				builder.OpenElement(290, "a");
				// A plain link to the orbital's resource page, built from the loaded project's id
				// rather than the route's ProjectId.
				builder.AddAttribute(291, "href", $"/search/{project?.Id}/resource/{orbital.Id}/");
				builder.AddAttribute(292, "class", "buttons__button");
				builder.AddMarkupContent(293, "<span class=\"reader\">View Resource</span>");
				builder.AddMarkupContent(294, "<span aria-hidden=\"true\">N</span>");
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();

				builder.CloseElement();
			}
			builder.CloseElement();
		}
	}
}
