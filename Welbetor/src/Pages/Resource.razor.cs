/*
 * Drives a Blazor page that shows one resource of a project, together with its assets, outgoing
 * links and incoming links. Those three lists are observable orbital collections owned by a
 * ViewModels.Resource instance. Initialization builds the models and the view model, then calls
 * OnParametersSetAsync, which reloads the project and resource only when the routed ResourceId
 * differs from RenderedResourceId. Clicking an orbital changes the selection state behind the CSS
 * classes and the aside panel. The navigation helpers either open another resource or preload the
 * shared search form, and marking a resource fixed forces a reload by invalidating
 * RenderedResourceId.
 */
using Microsoft.AspNetCore.Components;
using System.Collections.Generic;
using System;
using Microsoft.AspNetCore.Components.Routing;
using System.Collections.Specialized;
using System.Timers;
using Microsoft.JSInterop;
using System.Threading.Tasks;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Net.Http;
using Welbetor.Utils;
using System.Collections.Concurrent;
using Welbetor.ViewModels;
using Welbetor.Models;

namespace Welbetor.Pages
{
    [Route("/search/{ProjectId:int}/resource/{ResourceId:int}/")]
    public partial class Resource : ComponentBase
    {
        /// <summary>
        /// Id of the resource whose data the view holds; it starts at 0 and is compared with
        /// ResourceId to decide whether a parameter change needs a reload.
        /// </summary>
        private int RenderedResourceId;
        private Models.Project? project;
        private ViewModels.Resource? view;
        private Models.Projects? projects;
        private Models.Resources? resources;
        private Models.Resource? resource;
        private List<RangeObservableCollection<ResourceOrbital>>? orbitCollections;
        private Dictionary<string, RangeObservableCollection<ResourceOrbital>>? asidePanels;
        /// <summary>
        /// Id of the selected orbital, or null when nothing is selected.
        /// </summary>
        private int? currentResourceId;
        /// <summary>
        /// These collections are replaced by the view model's own during initialization, so the
        /// event handlers end up on the view model's instances.
        /// </summary>
        private RangeObservableCollection<ResourceOrbital> assetOrbitalList = new RangeObservableCollection<ResourceOrbital>();
        private RangeObservableCollection<ResourceOrbital> outlinksOrbitalList = new RangeObservableCollection<ResourceOrbital>();
        private RangeObservableCollection<ResourceOrbital> inlinksOrbitalList = new RangeObservableCollection<ResourceOrbital>();
        /// <summary>
        /// Same order as orbitCollections: index 0 is assets, 1 outlinks, 2 inlinks.
        /// </summary>
        private string[] orbitCollectionClasses = new string[] { "assets", "outlinks", "inlinks" };
        private string currentAsidePanel = "details";
        private string currentResourceRing = "";
        private string currentResourceInteraction = "";

        /// <summary>
        /// Set to "hide" while a new resource loads and cleared once its orbitals are updated.
        /// </summary>
        private string orbitalCanvasClass = "";

        private Random random = new Random();
        private string appDir = Welbetor.Utils.Settings.ApplicationDataDirectory;

        [CascadingParameter] Shared.MainLayout mainLayout { get; set; }

        [Parameter]
        public int ProjectId
        {
            get; set;
        }

        [Parameter]
        public int ResourceId
        {
            get; set;
        }


        /// <summary>
        /// Being async void, this hands control back to the framework at its first await, so the
        /// framework's own parameter pass can run before view exists.
        /// </summary>
        protected override async void OnInitialized()
        {
            currentResourceId = null;

            mainLayout.SetMainClass("resource");

            projects = new Models.Projects();
            resources = new Models.Resources();
            project = await projects.GetById((uint)ProjectId);
            resource = await resources.GetById((uint)ResourceId);

            // Set up view

            view = new ViewModels.Resource();

            assetOrbitalList = view.AssetOrbitals;
            outlinksOrbitalList = view.OutlinksOrbitals;
            inlinksOrbitalList = view.InlinksOrbitals;
            
            asidePanels = new Dictionary<string, RangeObservableCollection<ResourceOrbital>>()
            {
                { "Details", null },
                { "Assets", assetOrbitalList },
                { "Outlinks", outlinksOrbitalList },
                { "Inlinks", inlinksOrbitalList },
            };

            orbitCollections = new List<RangeObservableCollection<ResourceOrbital>>()
            {
                assetOrbitalList,
                outlinksOrbitalList,
                inlinksOrbitalList,
            };

            // Finish initialization
            base.OnInitialized();

            // These subscriptions are removed again in LocationChanged.
            assetOrbitalList.CollectionChanged += new NotifyCollectionChangedEventHandler(OrbitalsChanged);
            outlinksOrbitalList.CollectionChanged += new NotifyCollectionChangedEventHandler(OrbitalsChanged);
            inlinksOrbitalList.CollectionChanged += new NotifyCollectionChangedEventHandler(OrbitalsChanged);
            navigationManager.LocationChanged += LocationChanged;   

            // Loads the data if the first parameter set ran before the fields above existed.
            await OnParametersSetAsync();
            await InvokeAsync(StateHasChanged);
        }

        // Forced re-rendering for new data
        protected async override Task OnParametersSetAsync() {
            // After resource 7 is shown, setting parameters with resource 7 again returns here,
            // while resource 9 triggers a reload.
            if (RenderedResourceId == ResourceId)
            {
                return;
            }

            orbitalCanvasClass = "hide";

            await InvokeAsync(async () =>
            {
                // Returns without recording the id as rendered, so a later call can still load it.
                if (projects == null || resources == null || view == null)
                {
                    return;
                }

                project = await projects.GetById((uint)ProjectId);
                resource = await resources.GetById((uint)ResourceId);

                await this.view.InitializeResource(project, resource);

                RenderedResourceId = ResourceId;

                currentAsidePanel = "details";
                // Lets pending work on the dispatcher run before the orbital update starts.
                await Task.Yield();
                await view.UpdateOrbitals();

                orbitalCanvasClass = "";
            });
        }

        private void OrbitalsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        private string OrbitalSelectedClass(ResourceOrbital orbital)
        {
            // Only the id is compared, so an orbital with the selected id is marked selected in
            // whichever ring it appears.
            if (currentResourceId == orbital.Id)
            {
                return "selected";
            }
            return "";
        }

        private void LocationChanged(object? sender, LocationChangedEventArgs e)
        {
            // All handlers are detached on the first location change, including a move to another
            // resource that reuses this page.
            navigationManager.LocationChanged -= LocationChanged;
            assetOrbitalList.CollectionChanged -= OrbitalsChanged;
            outlinksOrbitalList.CollectionChanged -= OrbitalsChanged;
            inlinksOrbitalList.CollectionChanged -= OrbitalsChanged;
        }

        private void NavigateToResource(uint resourceId)
        {
            // Project 3 and resource 12 give "/search/3/resource/12", which matches this page's
            // route.
            string path = string.Format("/search/{0}/resource/{1}", this.ProjectId, resourceId);
            this.navigationManager.NavigateTo(path, forceLoad: false, replace: false);
        }

        private void ToggleOrbitalSelection(ResourceOrbital orbital, string source)
        {
            // A different orbital, or the same id in another ring, becomes selected and opens that
            // ring's panel; clicking the selected one again clears only the id, leaving ring and
            // panel as they were.
            if (currentResourceId != orbital.Id || currentResourceRing != orbital.RingCollection.ToLower())
            {
                currentResourceId = (int)orbital.Id;
                currentResourceRing = orbital.RingCollection.ToLower();
                currentAsidePanel = orbital.RingCollection.ToLower();
                currentResourceInteraction = source;
            }
            else
            {
                currentResourceId = null;
            }
        }

        private void NavigateToSearch(string panel)
        {
            // The shared form is reset to pages only without external resources; outlinks widen
            // this to any collection with external links, and other panels such as assets keep the
            // reset query.
            this.searchForm.Reset();
            this.searchForm.ResourceCollection = Models.ResourceCollection.Page;
            this.searchForm.IncludeExternal = false;

            switch (panel)
            {
                case "outlinks":
                    this.searchForm.Query = string.Format("from: {0}", resource.Href);
                    this.searchForm.IncludeExternal = true;
                    this.searchForm.ResourceCollection = Models.ResourceCollection.Any;
                    break;

                case "inlinks":
                    this.searchForm.Query = string.Format("to: {0}", resource.Href);
                    break;
            }

            // Has no leading slash, so NavigationManager resolves it against the application's
            // base URI.
            string path = string.Format("search/{0}/", this.ProjectId);
            this.navigationManager.NavigateTo(path, forceLoad: false);
        }
       
        private string GetSearchNoteFromPanel(string panel)
        {
            switch (panel)
            {
                case "assets": return view.DisplayPivotAssetsNote;
                case "inlinks": return view.DisplayPivotInlinksNote;
                case "outlinks": return view.DisplayPivotOutlinksNote;
            }
            // Panels without a note, such as details, give an empty string.
            return string.Empty;
        }

        private uint GetSearchCountFromPanel(string panel)
        {
            // Stays 0 for any panel other than the three orbital panels.
            uint count = 0;
            switch (panel)
            {
                case "assets": count = view.AssetOrbitalsTotal; break;
                case "inlinks": count = view.InlinksOrbitalsTotal; break;
                case "outlinks": count = view.OutlinksOrbitalsTotal; break;
            }
            return count;
        }

        private async void FixCurrentResource()
        {
            await mainLayout.overlay.ThrobberAction("marking fixed", async () =>
            {
                await Task.Yield();
                await this.view.MarkFixed();
                // For any non-negative routed id, -1 makes the guard in OnParametersSetAsync see a
                // mismatch, so the marked resource is reloaded.
                this.RenderedResourceId = -1;
                await OnParametersSetAsync();

                // Cached project and search data are cleared after the mark so those views do not
                // hold data from before it.
                this.projectsView.ClearCache();
                this.searchView.ClearCache();
                StateHasChanged();
            });
        }
    }
}
