/*
 * Renders the search and analytics linking sections of a project's options page as a hand-built
 * render tree. Each of the two families keeps its own FamilyState: listed properties, status line,
 * busy flag, key input and the cancellation source of a connection underway. Choosing a service
 * first leaves the old one, then saves the settings, and relists and matches properties when the
 * new service already holds a credential. Connecting checks a credential through Linking, keeps
 * it, and stores the matched property in the crawl settings. Stored figures load after the first
 * render and again when RefreshDisabled drops from true to false, and crawler inspection events
 * redraw the page between subscribe and unsubscribe.
 */
namespace Welbetor.Pages.Shared;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.Auxiliary;
using Welbetor.Crawler;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// <para>
/// The auxiliary data section of the Options page, under Project: a picker
/// each for the search and the analytics service, the credential and sign-in
/// for the one chosen, the property and days, and a Refresh Data button.
/// </para>
/// <para>
/// Refresh loads the data again over the finished crawl, without a recrawl.
/// </para>
/// </summary>
public class LinkedServices : ComponentBase, IDisposable
{
    /// <summary>
    /// The reason given when the project is not a Site/Directory one; the picker adds it in
    /// parentheses to the title of each linkable service and disables that radio.
    /// </summary>
    private const string ListProjectsOnly = "Site/Directory projects only";

    /// <summary>
    /// Placeholder shown in the empty paste field for a service account key.
    /// </summary>
    private const string KeyPastePlaceholder = "{ \"type\": \"service_account\", ... }";

    /// <summary>
    /// Title of the per-project Log Out button; LogOut clears the credential but leaves the stored
    /// data alone.
    /// </summary>
    private const string LogOutTitle = "Forget the key or sign in for this project, the data stays";

    /// <summary>
    /// 64 KiB, passed to OpenReadStream; a larger file makes the read throw, and ChooseGoogleKey
    /// catches that and reports the file as too large.
    /// </summary>
    private const long KeyFileMaxBytes = 65536L;

    /// <summary>
    /// Appended to a status line when properties were listed but none was matched, pointing the
    /// user to the property select.
    /// </summary>
    private const string PropertiesInSelector = "Available properties are provided in the selector above.";

    /// <summary>
    /// Null means nothing renders; most members use the null-forgiving operator and so assume both
    /// parameters are set once the sections are drawn.
    /// </summary>
    [Parameter]
    public Project? Project { get; set; }

    /// <summary>
    /// Changed in place by the handlers below, then written out with SaveConfiguration for the
    /// current project after each change.
    /// </summary>
    [Parameter]
    public ProjectCrawlSettings? CrawlSettings { get; set; }

    /// <summary>A recrawl, launch or import underway elsewhere, which disables Refresh.</summary>
    [Parameter]
    public bool RefreshDisabled { get; set; }

    /// <summary>
    /// Used only by the Log Out All link, which moves to the privacy part of Options inside the
    /// app.
    /// </summary>
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>A Site/Directory project, the only kind the connections load.</summary>
    private bool LinkingSupported =>
        Project?.Type == ProjectType.CrawledUrl;

    /// <summary>Why the connections cannot load here, shown where they cannot be chosen; null when they can.</summary>
    private string? LinkingUnavailable =>
        LinkingSupported
            ? null
            : ListProjectsOnly;

    /// <summary>
    /// Rebuilt on every read, so Selected follows the current SearchType at each render; None is
    /// never made unavailable, while Gsc and Bing carry LinkingUnavailable and are disabled for
    /// other project types.
    /// </summary>
    private List<ServiceChoice> SearchChoices =>
    [
        new(
            Value: "None",
            Name: "None",
            Glyph: '0',
            Selected: CrawlSettings!.SearchType == SearchType.None,
            Unavailable: null,
            Select: async () => await this.SetSearchType(SearchType.None)),

        new(
            Value: nameof(SearchType.Gsc),
            Name: Services.Name(SearchType.Gsc),
            Glyph: Services.Glyph(SearchType.Gsc),
            Selected: CrawlSettings!.SearchType == SearchType.Gsc,
            Unavailable: this.LinkingUnavailable,
            Select: async () => await this.SetSearchType(SearchType.Gsc)),

        new(
            Value: nameof(SearchType.Bing),
            Name: Services.Name(SearchType.Bing),
            Glyph: Services.Glyph(SearchType.Bing),
            Selected: CrawlSettings!.SearchType == SearchType.Bing,
            Unavailable: this.LinkingUnavailable,
            Select: async () => await this.SetSearchType(SearchType.Bing)),
    ];

    /// <summary>
    /// Same shape as SearchChoices for the analytics family: None always stays selectable, Ga and
    /// Matomo are disabled where linking is not supported.
    /// </summary>
    private List<ServiceChoice> AnalyticsChoices =>
    [
        new(
            Value: "None",
            Name: "None",
            Glyph: '0',
            Selected: CrawlSettings!.AnalyticsType == AnalyticsType.None,
            Unavailable: null,
            Select: async () => await this.SetAnalyticsType(AnalyticsType.None)),

        new(
            Value: nameof(AnalyticsType.Ga),
            Name: Services.Name(AnalyticsType.Ga),
            Glyph: Services.Glyph(AnalyticsType.Ga),
            Selected: CrawlSettings!.AnalyticsType == AnalyticsType.Ga,
            Unavailable: this.LinkingUnavailable,
            Select: async () => await this.SetAnalyticsType(AnalyticsType.Ga)),

        new(
            Value: nameof(AnalyticsType.Matomo),
            Name: Services.Name(AnalyticsType.Matomo),
            Glyph: Services.Glyph(AnalyticsType.Matomo),
            Selected: CrawlSettings!.AnalyticsType == AnalyticsType.Matomo,
            Unavailable: this.LinkingUnavailable,
            Select: async () => await this.SetAnalyticsType(AnalyticsType.Matomo)),
    ];

    /// <summary>Whether a linked Google service has a service account address to show.</summary>
    private bool ServiceAccountShown(bool linked, AuxiliaryFamily family) =>
        linked && this.GoogleFor(family).ServiceAccountEmail != string.Empty;

    /// <summary>Whether Google sign-in is supported and configured.</summary>
    private static bool GoogleSignInAvailable =>
        AuthGoogle.IsSupported && AuthGoogle.IsConfigured;

    /// <summary>Whether this family is on Google and not yet linked, so its key actions show.</summary>
    private bool GoogleConnecting(AuxiliaryFamily family) =>
        (family == AuxiliaryFamily.Search
            ? this.CrawlSettings!.SearchType == SearchType.Gsc
            : this.CrawlSettings!.AnalyticsType == AnalyticsType.Ga)
        && !this.GoogleFor(family).IsSignedIn;

    /// <summary>What the Google credential is called, a sign-in or a service account key.</summary>
    private string GoogleCredentialName(AuxiliaryFamily family) =>
        this.GoogleFor(family).ServiceAccountEmail == string.Empty
            ? "sign in"
            : "service account key";

    /// <summary>Whether the connection actions for Matomo show.</summary>
    private bool MatomoConnecting =>
        this.CrawlSettings!.AnalyticsType == AnalyticsType.Matomo && !this.MatomoConnected;

    /// <summary>Whether the connection actions for Bing Webmaster show.</summary>
    private bool BingConnecting =>
        this.CrawlSettings!.SearchType == SearchType.Bing && !this.BingConnected;

    /// <summary>Whether the linked service carries index status per page, so Inspect URLs is offered.</summary>
    private bool SearchCanInspect =>
        Welbetor.Auxiliary.Search.Create(this.Project!)?.CanInspect == true;

    /// <summary>
    /// Matomo counts as connected when a non-empty token is stored for this project under the
    /// analytics family; it is read afresh on each access, so a LogOut that sets the token empty
    /// turns it off at once.
    /// </summary>
    private bool MatomoConnected =>
        Welbetor.Auxiliary.Secrets.Get(
            this.Project!.Id,
            AuxiliaryFamily.Analytics,
            "matomoToken") != string.Empty;

    /// <summary>
    /// Bing counts as connected when a non-empty API key is stored for this project under the
    /// search family; read on each access, like MatomoConnected.
    /// </summary>
    private bool BingConnected =>
        Welbetor.Auxiliary.Secrets.Get(
            this.Project!.Id,
            AuxiliaryFamily.Search,
            "bingApiKey") != string.Empty;

    /// <summary>
    /// The Google credential holder for this project and family; search and analytics each have
    /// their own, so signing out one leaves the other.
    /// </summary>
    private AuthGoogle GoogleFor(AuxiliaryFamily family) =>
        AuthGoogle.For(this.Project!.Id, family);

    /// <summary>The crawler, which runs the inspection.</summary>
    private static Crawler Crawler =>
        Crawler.Instance;

    /// <summary>Whether this project's Inspect URLs run is the one underway, apart from a crawl.</summary>
    private bool Inspecting =>
        this.Project is not null && Crawler.IsInspecting(this.Project.Id);

    /// <summary>The inspection of this project, if one is underway; otherwise its finished run.</summary>
    private InspectionRun? Inspection
    {
        get
        {
            // Only a linked search service shows inspection results; an unlinked one yields no run
            // at all.
            var run = this.SearchLinked ? Crawler.Inspection : null;
            // The crawler holds one inspection at a time, so a run belonging to another project is
            // hidden here rather than shown under the wrong one.
            return run is not null && run.Project == this.Project!.Id ? run : null;
        }
    }

    /// <summary>The line under the search service, what it just did, stopped, or the finished inspection left behind.</summary>
    private string SearchMessage =>
        this.search.Message != string.Empty ? this.search.Message : this.Inspection?.Message ?? string.Empty;

    /// <summary>Whether <see cref="SearchMessage" /> says something gone wrong rather than progress made.</summary>
    private bool SearchMessageIsError =>
        this.search.Message != string.Empty
            ? this.search.MessageIsError
            : this.Inspection?.IsError == true;

    /// <summary>Why Inspect More cannot run here, shown as the button's title; null when it can.</summary>
    private string? InspectUnavailable
    {
        get
        {
            // The stored property if set, otherwise the one matched from the listed properties;
            // null leaves the allowance check out.
            var propertyId = this.SearchPropertyId;
            // A property whose daily allowance is refused blocks Inspect More until it is granted
            // again.
            var blocked = propertyId != null && Allowance.IsRefused(propertyId);
            // Another project's run is underway when the crawler's run is running but this
            // project's id is not the one inspecting.
            var otherProject = Crawler.Inspection is { Running: true } && !this.Inspecting;

            // The decision and the reason text come from InspectMore.Unavailable; this getter only
            // gathers the seven conditions it weighs.
            return ViewModels.InspectMore.Unavailable(new ViewModels.InspectMore.State(
                this.LinkingSupported,
                this.RefreshDisabled,
                this.search.Busy,
                otherProject,
                blocked,
                this.inspectEligible,
                this.inspectDue));
        }
    }

    /// <summary>
    /// The search property Inspect More would use, worked out without saving anything.
    /// </summary>
    private string? SearchPropertyId
    {
        get
        {
            // A property saved in settings wins over any matching.
            if (this.CrawlSettings!.SearchProperty != string.Empty)
            {
                return this.CrawlSettings.SearchProperty;
            }

            // Null when properties have not been listed yet, no search service can be created, or
            // no listed property matches the project's first valid URI.
            return this.search.Properties is { } listed
                ? Welbetor.Auxiliary.Search.Create(this.Project!)
                    ?.MatchProperty(this.Project!.GetFirstValidUri(), listed)?.Id
                : null;
        }
    }

    /// <summary>
    /// Pairs with Dispose; the handler redraws this component whenever the crawler's inspection
    /// moves.
    /// </summary>
    protected override void OnInitialized()
    {
        Crawler.InspectionChanged += this.OnInspectionChanged;
    }

    /// <summary>
    /// Removing the handler stops the crawler from calling into a component that has left the page.
    /// </summary>
    public void Dispose()
    {
        Crawler.InspectionChanged -= this.OnInspectionChanged;
    }

    /// <summary>The background inspection moved; redraw and refresh what it adds.</summary>
    private void OnInspectionChanged()
    {
        // The event can arrive off the renderer's context, so the work is marshalled through
        // InvokeAsync; the returned task is not awaited.
        _ = this.InvokeAsync(async () =>
        {
            if (this.Project is not null)
            {
                // Reloads the synopsis so the inspected and indexed counts in the search summary
                // follow the run.
                this.synopsis = await new ResourcesAuxiliary().GetSynopsis(this.Project.Id);
            }

            // Redraws whether or not a project is set, so button states track the run.
            this.StateHasChanged();
        });
    }

    /// <summary>Inspects the next eligible pages, outside a crawl.</summary>
    private async Task InspectMore()
    {
        // SearchMessage prefers the family's own message, so clearing it lets the inspection's
        // message show through while the run goes on.
        this.search.Say(string.Empty);
        // Runs the inspection of the next eligible pages through the crawler; progress arrives
        // through OnInspectionChanged.
        await Crawler.InspectMore();
        // Reloads the eligible and due counts so Inspect More's enabled state and title reflect
        // what the run left.
        await this.UpdateStored();
        // The await may resume off the renderer's context, so the redraw goes through InvokeAsync.
        await this.InvokeAsync(this.StateHasChanged);
    }

    /// <summary>
    /// Asks the crawler to stop the run underway; the button for it shows only while this project
    /// is inspecting.
    /// </summary>
    private void StopInspecting()
    {
        Crawler.StopInspecting();
    }

    /// <summary>
    /// One state per family, picked by StateFor; both live as long as the component.
    /// </summary>
    private readonly FamilyState search = new();
    /// <summary>
    /// The analytics counterpart of search, holding its own properties, message and key inputs.
    /// </summary>
    private readonly FamilyState analytics = new();

    /// <summary>The state of the search or the analytics family.</summary>
    private FamilyState StateFor(AuxiliaryFamily family) =>
        family == AuxiliaryFamily.Search ? this.search : this.analytics;

    /// <summary>Pages eligible for inspection, from the stored counts, so the label never fetches at render time.</summary>
    private int? inspectEligible;

    /// <summary>
    /// Pages due for inspection as counted by CountDue with Loader.InspectRecentAfter; both counts
    /// feed InspectUnavailable and stay null until UpdateStored first runs.
    /// </summary>
    private int? inspectDue;

    /// <summary>Whether a crawl was underway when the parameters were last set, so its end reloads the stored figures.</summary>
    private bool crawlWasRunning;

    /// <summary>
    /// Matomo instance address, seeded from the saved AnalyticsUrl after the first render and
    /// replaced by the normalized address after a connect.
    /// </summary>
    private string matomoUrlInput = string.Empty;
    /// <summary>
    /// Bound by hand through CreateBinder; cleared after a successful connect and whenever the
    /// analytics family leaves its service.
    /// </summary>
    private string matomoTokenInput = string.Empty;
    /// <summary>
    /// Bing API key input, cleared after a successful connect and whenever the search family leaves
    /// its service.
    /// </summary>
    private string bingKeyInput = string.Empty;

    /// <summary>The stored summary of this project's linked data.</summary>
    private AuxiliarySynopsis? synopsis;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loads only once, on the first render, and only when both parameters are set; until then
        // the sections show no stored figures or property lists.
        if (firstRender && this.Project is not null && this.CrawlSettings is not null)
        {
            // Prefills the Matomo address field with the one already saved for the project.
            this.matomoUrlInput = this.CrawlSettings.AnalyticsUrl;
            await this.UpdateStored();
            // Lists without matching, so a property the user already chose stays as saved.
            await this.ListProperties(AuxiliaryFamily.Search);
            await this.ListProperties(AuxiliaryFamily.Analytics);
            // The loads finish after the first render went out, so a second render is requested to
            // show them.
            this.StateHasChanged();
        }
    }

    /// <summary>Reloads the stored figures once a crawl underway has ended.</summary>
    protected override async Task OnParametersSetAsync()
    {
        // Edge detection on RefreshDisabled: true last time and false now means the crawl or
        // import has ended; a first call never counts, since the first render loads anyway.
        var crawlEnded = this.crawlWasRunning && !this.RefreshDisabled;
        // Remembers the current value for the next parameter set.
        this.crawlWasRunning = this.RefreshDisabled;

        if (crawlEnded && this.Project is not null)
        {
            // Reloads stored flags, inspection counts and synopsis that the finished crawl may
            // have changed.
            await this.UpdateStored();
        }
    }

    private async Task SetSearchType(SearchType service)
    {
        // Clicking the radio already selected does nothing, so no credential or property is
        // dropped.
        if (this.CrawlSettings!.SearchType == service)
        {
            return;
        }

        // Signs out only when moving to None; switching between Gsc and Bing keeps credentials
        // stored for each service.
        await this.LeaveService(AuxiliaryFamily.Search, service == SearchType.None);
        // The type must be set before RelinkService, which reads SearchType through SearchLinked.
        this.CrawlSettings.SearchType = service;
        // A property id from the old service does not belong to the new one, so it is cleared
        // before saving.
        this.CrawlSettings.SearchProperty = string.Empty;
        await this.CrawlSettings.SaveConfiguration(this.Project!);
        // Lists and matches properties only if the new service already holds a credential for this
        // project.
        await this.RelinkService(AuxiliaryFamily.Search);
    }

    private async Task SetAnalyticsType(AnalyticsType service)
    {
        if (this.CrawlSettings!.AnalyticsType == service)
        {
            return;
        }

        // As for search: a switch to None signs out and removes secrets, any other switch only
        // drops the family's state.
        await this.LeaveService(AuxiliaryFamily.Analytics, service == AnalyticsType.None);
        this.CrawlSettings.AnalyticsType = service;
        // Clears the old service's property id before the settings are saved.
        this.CrawlSettings.AnalyticsProperty = string.Empty;
        await this.CrawlSettings.SaveConfiguration(this.Project!);
        // Relinks the new analytics service when it is already connected.
        await this.RelinkService(AuxiliaryFamily.Analytics);
    }

    /// <summary>Lists and matches the properties of a service chosen that is already linked.</summary>
    private async Task RelinkService(AuxiliaryFamily family)
    {
        // Nothing to list when the chosen service has no credential; the connection fields show
        // instead.
        if (!(family == AuxiliaryFamily.Search ? this.SearchLinked : this.AnalyticsLinked))
        {
            return;
        }

        var state = this.StateFor(family);
        // Marks the family busy and gives a token that LeaveService can cancel if the user
        // switches again meanwhile.
        var connecting = state.BeginConnecting();
        // Draws the busy state before the listing awaits.
        this.StateHasChanged();

        try
        {
            // Match is true here, so the settings end up with the matched property or with none.
            await this.ListProperties(family, true, connecting.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Passes this source back, so a connection begun later keeps its busy flag.
            state.EndConnecting(connecting);
        }
    }

    /// <summary>Drops what the family held for the service it leaves, signing out when no service is chosen.</summary>
    private async Task LeaveService(AuxiliaryFamily family, bool signOut)
    {
        var state = this.StateFor(family);
        // Cancels a pending connect or listing, so its results do not land on the service being
        // chosen next.
        state.CancelConnecting();

        if (signOut)
        {
            // Runs only for a move to None; Google sign-out and the family's stored secrets are
            // both removed for this project.
            await this.GoogleFor(family).SignOut();
            Welbetor.Auxiliary.Secrets.Remove(this.Project!.Id, family);
        }

        // Null marks properties as not listed, which also stops SearchPropertyId from matching
        // against the old list.
        state.Properties = null;
        state.Say(string.Empty);
        // Drops any key file or pasted key held for Google.
        state.ForgetKey();

        // Only the credential input of this family is cleared; the Matomo address is kept for a
        // later connect.
        if (family == AuxiliaryFamily.Analytics)
        {
            this.matomoTokenInput = string.Empty;
        }
        else
        {
            this.bingKeyInput = string.Empty;
        }
    }

    /// <summary>Forgets the credential of the family's service for this project; the data stays.</summary>
    private async Task LogOut(AuxiliaryFamily family)
    {
        // LeaveService with no sign-out clears the family's state and inputs but keeps all
        // credentials, which the switch below removes for the current service alone.
        await this.LeaveService(family, false);

        // Linking.ServiceOf reports the service chosen for this family in the settings.
        switch (Linking.ServiceOf(this.CrawlSettings!, family))
        {
            case AuxiliaryService.Bing:
                // An empty key makes BingConnected false, so the section goes back to its
                // connection fields.
                Welbetor.Auxiliary.Secrets.Set(this.Project!.Id, family, "bingApiKey", string.Empty);
                break;
            case AuxiliaryService.Matomo:
                // An empty token makes MatomoConnected false in the same way.
                Welbetor.Auxiliary.Secrets.Set(this.Project!.Id, family, "matomoToken", string.Empty);
                break;
            default:
                // Any other service here is Google, whose sign-out clears the credential held for
                // this family.
                await this.GoogleFor(family).SignOut();
                break;
        }

        // Clears the stored property and saves; nothing cancels this step, hence
        // CancellationToken.None.
        await this.KeepProperty(family, null, CancellationToken.None);
        // Set after LeaveService, which empties the message, so this line survives.
        this.StateFor(family).Say("Logged out.");
    }

    private async Task SignInGoogle(AuxiliaryFamily family)
    {
        var state = this.StateFor(family);
        // Busy while the browser sign-in runs; the token lets a switch of service cancel it.
        var connecting = state.BeginConnecting();
        // Shown while the sign-in waits on the browser.
        state.Say("Continue in your browser to sign in with Google.");
        this.StateHasChanged();

        try
        {
            // Returns whether the credential could be saved beyond this session.
            var kept = await this.GoogleFor(family).SignIn(connecting.Token);
            // Clears the browser prompt, so only a listing or matching message remains.
            state.Say(string.Empty);
            // Lists and matches properties now that the family is signed in.
            await this.ListProperties(family, true, connecting.Token);
            // Runs last, so its note is appended to whatever the listing said.
            SayIfNotKept(state, kept, "sign in");
        }
        catch (AuxiliaryException ex)
        {
            // Auxiliary failures show as an error on the family's status line; a cancellation
            // shows nothing.
            state.Say(ex.Message, true);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Ends this connection only, leaving busy alone if another began meanwhile.
            state.EndConnecting(connecting);
        }
    }

    /// <summary>Reads the chosen key file, refusing one too large to be a service account key.</summary>
    private async Task ChooseGoogleKey(AuxiliaryFamily family, InputFileChangeEventArgs e)
    {
        var state = this.StateFor(family);
        // A file chosen while connecting is ignored, so a key cannot change under a check in
        // progress.
        if (state.Busy)
        {
            return;
        }

        try
        {
            // Reading beyond KeyFileMaxBytes throws, handled below as too large.
            using var stream = e.File.OpenReadStream(KeyFileMaxBytes);
            using var reader = new StreamReader(stream);
            // The whole file text becomes the key; it is not parsed here.
            state.KeyFile = await reader.ReadToEndAsync();
            state.KeyFileName = e.File.Name;
            // A chosen file replaces any pasted key, since Key prefers a non-blank paste.
            state.KeyPasted = string.Empty;
            state.Say(string.Empty);
        }
        catch (IOException)
        {
            // Clears both the file and the paste, so Connect stays disabled after a refused file.
            state.ForgetKey();
            state.Say("That file is too large to be a service account key.", true);
        }
    }

    private void PasteGoogleKey(AuxiliaryFamily family, ChangeEventArgs e)
    {
        var state = this.StateFor(family);
        // A null value counts as an empty paste.
        state.KeyPasted = e.Value?.ToString() ?? string.Empty;

        // Only a non-blank paste clears the chosen file; blanking the paste leaves no key, since
        // the file was cleared when the paste was made.
        if (state.KeyPasted.Trim() != string.Empty)
        {
            state.KeyFile = string.Empty;
            state.KeyFileName = string.Empty;
        }
    }

    /// <summary>
    /// Google uses the family's Key, pasted or from a file, with no instance address.
    /// </summary>
    private Task ConnectGoogleKey(AuxiliaryFamily family) =>
        this.ConnectService(
            family,
            family == AuxiliaryFamily.Search ? AuxiliaryService.Gsc : AuxiliaryService.Ga,
            this.StateFor(family).Key,
            null,
            "Connecting to Google.",
            "service account key");

    /// <summary>
    /// Bing always belongs to the search family and uses the typed API key.
    /// </summary>
    private Task ConnectBing() =>
        this.ConnectService(
            AuxiliaryFamily.Search,
            AuxiliaryService.Bing,
            this.bingKeyInput,
            null,
            "Connecting to Bing Webmaster.",
            "API key");

    /// <summary>
    /// Matomo always belongs to the analytics family and also sends the typed instance address.
    /// </summary>
    private Task ConnectMatomo() =>
        this.ConnectService(
            AuxiliaryFamily.Analytics,
            AuxiliaryService.Matomo,
            this.matomoTokenInput,
            this.matomoUrlInput,
            "Connecting to Matomo.",
            "auth token");

    /// <summary>Checks the credential against the service, keeps it, and matches a property for the project.</summary>
    private async Task ConnectService(
        AuxiliaryFamily family,
        AuxiliaryService service,
        string credential,
        string? matomoUrl,
        string connectingSaid,
        string credentialName)
    {
        var state = this.StateFor(family);
        // Busy with a cancellable token, so a switch of service during the check cancels it.
        var connecting = state.BeginConnecting();
        state.Say(connectingSaid);
        // Draws the busy state and the connecting line before the check awaits.
        this.StateHasChanged();

        try
        {
            // Properties null is the failure case, with Said giving the reason.
            var check = await Linking.Check(this.Project!, service, credential, matomoUrl, "then reopen Options", connecting.Token);
            if (check.Properties is null)
            {
                // The credential is not kept when the check fails.
                state.Say(check.Said, true);
                return;
            }

            // A switch made during the check stops here, before the credential is stored.
            connecting.Token.ThrowIfCancellationRequested();
            // Kept reports whether the credential was saved beyond this session.
            var kept = await Linking.Keep(this.Project!, service, credential, connecting.Token);

            // Properties from the check are reused for the select, without a second listing.
            state.Properties = check.Properties;
            state.ForgetKey();
            state.PasteOpen = false;
            // Both typed credentials are cleared after any successful connect, whichever service
            // it was.
            this.bingKeyInput = string.Empty;
            this.matomoTokenInput = string.Empty;

            if (service == AuxiliaryService.Matomo)
            {
                // The normalized address replaces the typed one in the field and in the saved
                // settings.
                this.matomoUrlInput = AnalyticsMatomo.NormalizeInstanceUrl(matomoUrl);
                this.CrawlSettings!.AnalyticsUrl = this.matomoUrlInput;
                await this.CrawlSettings.SaveConfiguration(this.Project!);
            }

            // Saves the matched property, or clears it when the check matched none.
            await this.KeepProperty(family, check.Matched, connecting.Token);

            // Only a non-empty list without a match gets the selector note; with zero properties
            // nothing could be chosen, so Said stands alone.
            var unmatched = check.Matched == null && check.Properties.Count > 0;
            state.Say(unmatched ? check.Said + " " + PropertiesInSelector : check.Said);
            // Adds the not-saved note after the connect message when the credential is held for
            // this session only.
            SayIfNotKept(state, kept, credentialName);
        }
        catch (AuxiliaryException ex)
        {
            state.Say(ex.Message, true);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            state.EndConnecting(connecting);
        }
    }

    /// <summary>
    /// Null when the failure is not a Google API being off, which lets ListProperties fall back to
    /// its own message.
    /// </summary>
    private static string? GoogleApiOffSaid(AuxiliaryException ex) =>
        Linking.GoogleApiOffSaid(ex);

    /// <summary>Says when the credential could only be held for this session.</summary>
    private static void SayIfNotKept(FamilyState state, bool kept, string credential)
    {
        // A kept credential needs no note.
        if (kept)
        {
            return;
        }

        // With an empty status the note becomes the whole message; otherwise it goes on a new line
        // below the existing one.
        state.Say(state.Message == string.Empty
            ? $"Connected, but the {credential} could not be saved. It will be forgotten when WelbeTor closes."
            : $"{state.Message}\nThe {credential} could not be saved, it will be forgotten when WelbeTor closes.");
    }

    /// <summary>
    /// Lists the family's properties when the chosen service is linked, and with match set also
    /// picks one for the project.
    /// </summary>
    private async Task ListProperties(AuxiliaryFamily family, bool match = false, CancellationToken cancellationToken = default)
    {
        var state = this.StateFor(family);

        try
        {
            List<AuxiliaryProperty> properties;
            if (family == AuxiliaryFamily.Search)
            {
                // No listing when search is not linked or no service can be created for the
                // project; the state keeps what it had.
                var service = this.SearchLinked ? Welbetor.Auxiliary.Search.Create(this.Project!) : null;
                if (service is null)
                {
                    return;
                }

                properties = await service.GetProperties(cancellationToken);
            }
            else
            {
                // Same guard for analytics: no linked service means no listing.
                var service = this.AnalyticsLinked ? Welbetor.Auxiliary.Analytics.Create(this.Project!) : null;
                if (service is null)
                {
                    return;
                }

                properties = await service.GetProperties(cancellationToken);
            }

            // A listing that finished after its connection was cancelled is dropped instead of
            // replacing the new service's state.
            cancellationToken.ThrowIfCancellationRequested();
            state.Properties = properties;
        }
        catch (AuxiliaryException ex)
        {
            // Unauthorized means the stored credential no longer works, so the user is asked to
            // connect again.
            var said = ex.Failure == AuxiliaryFailure.Unauthorized
                ? "The connection expired, connect again."
                : GoogleApiOffSaid(ex) ?? $"Could not list properties ({ex.Message}).";
            state.Say(said, true);
            // Returns before matching, so a failed listing never changes the stored property.
            return;
        }

        // Only reached after a successful listing.
        if (match)
        {
            await this.MatchProperty(family, cancellationToken);
        }
    }

    private async Task MatchProperty(AuxiliaryFamily family, CancellationToken cancellationToken = default)
    {
        var state = this.StateFor(family);
        // The project's first valid URI is what properties are matched against.
        var projectUri = this.Project!.GetFirstValidUri();

        // Nothing to match until properties have been listed.
        if (state.Properties is null)
        {
            return;
        }

        try
        {
            AuxiliaryProperty? matched;
            if (family == AuxiliaryFamily.Search)
            {
                // Search matching uses the listed properties only, without a call out.
                matched = Welbetor.Auxiliary.Search.Create(this.Project)?.MatchProperty(projectUri, state.Properties);
            }
            else
            {
                var service = Welbetor.Auxiliary.Analytics.Create(this.Project);
                // Analytics matching may call the service, so it awaits and honours the token.
                matched = service is null
                    ? null
                    : await service.MatchProperty(projectUri, state.Properties, cancellationToken);
            }

            // Saves the match, or clears the stored property when none matched.
            await this.KeepProperty(family, matched, cancellationToken);

            if (matched == null)
            {
                // Names the project host so the user knows which site found no property.
                state.Say($"No property matches {projectUri.Host}. {PropertiesInSelector}");
            }
        }
        catch (AuxiliaryException ex)
        {
            // The stored property is left unchanged when matching throws.
            state.Say($"Could not match a property ({ex.Message}). {PropertiesInSelector}", true);
        }
    }

    /// <summary>
    /// Writes the property id for one family, empty when none matched, and saves the settings.
    /// </summary>
    private async Task KeepProperty(AuxiliaryFamily family, AuxiliaryProperty? matched, CancellationToken cancellationToken)
    {
        if (family == AuxiliaryFamily.Search)
        {
            // An empty id selects Match project URL in the property select.
            this.CrawlSettings!.SearchProperty = matched?.Id ?? string.Empty;
        }
        else
        {
            this.CrawlSettings!.AnalyticsProperty = matched?.Id ?? string.Empty;
        }

        // Cancellation is checked before the save, so a cancelled connect does not write the
        // configuration file.
        cancellationToken.ThrowIfCancellationRequested();
        await this.CrawlSettings.SaveConfiguration(this.Project!);
    }

    /// <summary>The last on-page summary about this project's data, an instant read once the family has been loaded.</summary>
    private string SearchSynopsis
    {
        // Empty until search data has been loaded at least once.
        get
        {
            if (this.synopsis?.SearchUpdated is not { } updated)
            {
                return string.Empty;
            }

            // An English reading would be "Last update today at 9:30 AM, 1,200 pages, no orphans."
            // with culture-dependent formats.
            var summary = $"Last update {When(updated)}, {Holds(this.synopsis.SearchPages, this.synopsis.SearchOrphans)}.";

            // The index status part shows only when the service can inspect, Inspect URLs is on
            // and an inspection has been stored.
            if (this.SearchCanInspect && this.CrawlSettings!.SearchInspect
                && this.synopsis.InspectedLast is { } inspected)
            {
                // With 120 eligible and 120 inspected this reads "120 crawled pages"; with 80
                // inspected it reads "80 of 120 crawled pages".
                var done = this.synopsis.Inspected == this.synopsis.InspectEligible
                    ? $"{this.synopsis.InspectEligible:N0} crawled {(this.synopsis.InspectEligible == 1 ? "page" : "pages")}"
                    : $"{this.synopsis.Inspected:N0} of {this.synopsis.InspectEligible:N0} crawled pages";
                // An inspection on the same local day as the update gives only its time; another
                // day goes through When.
                var said = inspected.ToLocalTime().Date == updated.ToLocalTime().Date
                    ? $"{inspected.ToLocalTime():t}"
                    : When(inspected);

                summary += $" Inspect URLs adds index status for {done}, {this.synopsis.Indexed:N0} indexed, as of {said}.";
            }

            return summary;
        }
    }

    /// <summary>The last on-page summary about this project's analytics, an instant read once the family has been loaded.</summary>
    private string AnalyticsSynopsis
    {
        // Same shape as the search summary, without any inspection part.
        get
        {
            // Empty until analytics data has been loaded.
            if (this.synopsis?.AnalyticsUpdated is not { } updated)
            {
                return string.Empty;
            }

            return $"Last update {When(updated)}, {Holds(this.synopsis.AnalyticsPages, this.synopsis.AnalyticsOrphans)}.";
        }
    }

    /// <summary>Whether the linked search service is Google, which has a service account to show.</summary>
    private bool SearchGoogleLinked =>
        this.SearchLinked && this.CrawlSettings!.SearchType == SearchType.Gsc;

    /// <summary>
    /// Whether analytics is linked through Google, which decides whether the service account notice
    /// is drawn.
    /// </summary>
    private bool AnalyticsGoogleLinked =>
        this.AnalyticsLinked && this.CrawlSettings!.AnalyticsType == AnalyticsType.Ga;

    /// <summary>
    /// The &amp;&amp; pairs bind before ||: linked means Gsc with a Google sign-in, or Bing with a
    /// stored API key.
    /// </summary>
    private bool SearchLinked =>
        this.CrawlSettings!.SearchType == SearchType.Gsc && this.GoogleFor(AuxiliaryFamily.Search).IsSignedIn
        || this.CrawlSettings.SearchType == SearchType.Bing && this.BingConnected;

    /// <summary>
    /// Linked means Ga with a Google sign-in, or Matomo with a stored token.
    /// </summary>
    private bool AnalyticsLinked =>
        this.CrawlSettings!.AnalyticsType == AnalyticsType.Ga && this.GoogleFor(AuxiliaryFamily.Analytics).IsSignedIn
        || this.CrawlSettings.AnalyticsType == AnalyticsType.Matomo && this.MatomoConnected;

    /// <summary>How many pages and orphans the data holds.</summary>
    private static string Holds(int pages, int orphans)
    {
        // Holds(1, 0) gives "1 page, no orphans"; Holds(1200, 3) gives "1,200 pages and 3 orphans"
        // in an English culture.
        var held = $"{pages:N0} {(pages == 1 ? "page" : "pages")}";
        // Zero orphans gets its own wording rather than "0 orphans".
        return orphans == 0
            ? held + ", no orphans"
            : $"{held} and {orphans:N0} {(orphans == 1 ? "orphan" : "orphans")}";
    }

    /// <summary>A stamp said in local time, as today, yesterday or a date.</summary>
    private static string When(DateTimeOffset stamp)
    {
        // Compares by local calendar day, not by a 24-hour span.
        var local = stamp.ToLocalTime().DateTime;
        var today = DateTime.Today;

        // Today reads as "today at" with the short time format.
        if (local.Date == today)
        {
            return $"today at {local:t}";
        }

        // The day before today reads as "yesterday at" with the time.
        if (local.Date == today.AddDays(-1))
        {
            return $"yesterday at {local:t}";
        }

        // Older stamps drop the time: month and day, with the year added only when it is not the
        // current year.
        return local.ToString(local.Year == today.Year ? "MMM d" : "MMM d, yyyy");
    }

    /// <summary>The listed properties, with the stored one first when it is not among them.</summary>
    private static List<AuxiliaryProperty> GetPropertyOptions(List<AuxiliaryProperty>? listed, string stored)
    {
        // Copies the list, so inserting the stored entry never changes the family's listed
        // properties.
        var options = listed?.ToList() ?? new List<AuxiliaryProperty>();

        // A stored id missing from the list, for example before listing finishes, is added first
        // so the select can still show it as chosen.
        if (stored != string.Empty && !options.Any(option => option.Id == stored))
        {
            // The entry is built from the stored id alone, since no listing gave its details.
            options.Insert(0, new AuxiliaryProperty(stored, stored, ""));
        }

        return options;
    }

    private async Task UpdateSearchProperty(ChangeEventArgs e)
    {
        // The empty value of the Match project URL option clears the stored property.
        this.CrawlSettings!.SearchProperty = e.Value?.ToString() ?? string.Empty;
        await this.CrawlSettings.SaveConfiguration(this.Project!);
    }

    private async Task UpdateAnalyticsProperty(ChangeEventArgs e)
    {
        // As for search, an empty value means match by project URL.
        this.CrawlSettings!.AnalyticsProperty = e.Value?.ToString() ?? string.Empty;
        await this.CrawlSettings.SaveConfiguration(this.Project!);
    }

    private async Task UpdateSearchDays(ChangeEventArgs e)
    {
        // A value that is not a whole number is ignored and nothing is saved.
        if (int.TryParse(e.Value?.ToString(), out var days))
        {
            this.CrawlSettings!.SearchDays = days;
            await this.CrawlSettings.SaveConfiguration(this.Project!);
        }
    }

    private async Task UpdateAnalyticsDays(ChangeEventArgs e)
    {
        // Ignores a value that does not parse, as for search days.
        if (int.TryParse(e.Value?.ToString(), out var days))
        {
            this.CrawlSettings!.AnalyticsDays = days;
            await this.CrawlSettings.SaveConfiguration(this.Project!);
        }
    }

    private async Task ToggleSearchInspect(ChangeEventArgs e)
    {
        // The checkbox change carries a bool; anything else counts as off.
        this.CrawlSettings!.SearchInspect = e.Value is true;
        await this.CrawlSettings.SaveConfiguration(this.Project!);
    }

    private async Task RefreshData(AuxiliaryFamily family)
    {
        var state = this.StateFor(family);
        // Busy disables Refresh, Clear Data and Log Out for this family while loading.
        state.Busy = true;
        state.Say("Loading.");
        this.StateHasChanged();

        // Runs only the chosen family's part over the finished crawl.
        var run = new CrawlMode(
            family == AuxiliaryFamily.Search ? CrawlTarget.Search : CrawlTarget.Analytics,
            false);

        // The outcome carries the status line and whether it is an error.
        var outcome = await run.RunServiceAsync(Welbetor.Crawler.Crawler.Instance);

        // Reloads the stored flags, counts and synopsis the load changed.
        await this.UpdateStored();

        state.Say(outcome.Message, outcome.IsError);
        state.Busy = false;
        // The awaits above may resume off the renderer's context, so the redraw goes through
        // InvokeAsync.
        await this.InvokeAsync(this.StateHasChanged);
    }

    private async Task ClearData(AuxiliaryFamily family)
    {
        var state = this.StateFor(family);
        state.Busy = true;
        // Draws the busy state before the delete awaits.
        this.StateHasChanged();

        // Deletes only this family's auxiliary data for the project.
        await new Api().DeleteAuxiliary(this.Project!.Id, [family]);
        await this.UpdateStored();

        state.Say("Cleared.");
        // No explicit redraw follows; the component's EventCallback redraws once this handler's
        // task completes.
        state.Busy = false;
    }

    /// <summary>Reads the stored figures: which families hold data, the inspection counts and the synopsis.</summary>
    private async Task UpdateStored()
    {
        // Stored tells per family whether data exists, which enables Clear Data.
        var (search, analytics) = await new ResourcesAuxiliary().GetStored(this.Project!.Id);

        this.search.Stored = search;
        this.analytics.Stored = analytics;

        // Counts pages eligible for inspection and those due, with Loader.InspectRecentAfter
        // deciding when a page is recent enough to skip.
        var (eligible, due) = await new ResourcesInspections()
            .CountDue(this.Project.Id, Loader.InspectRecentAfter);
        this.inspectEligible = eligible;
        this.inspectDue = due;

        // The synopsis behind both summary lines.
        this.synopsis = await new ResourcesAuxiliary().GetSynopsis(this.Project!.Id);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders until both parameters are set.
        if (this.Project is not null && this.CrawlSettings is not null)
        {
            builder.AddContent(0, this.SearchSection());
            builder.AddContent(1, this.AnalyticsSection());
        }
    }

    /// <summary>The search family: its picker, description, connection fields, property and actions.</summary>
    private RenderFragment SearchSection() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content__main__options__setting content__main__options__auxiliary");
        builder.OpenElement(2, "form");
        builder.AddAttribute(3, "class", "content__main__options__auxiliary__family");
        // Prevents the form's default submit, so pressing Enter in a field does not reload the
        // page.
        builder.AddEventPreventDefaultAttribute(4, "onsubmit", true);
        // The radio group for the search services, drawn by Picker from SearchChoices.
        builder.AddContent(5, this.Picker("searchType", "Linked Search", this.SearchChoices));
        builder.AddMarkupContent(6, "\n");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "content__main__options__setting__description");
        builder.AddMarkupContent(
            9,
            "<p>Connect your Google Search Console (GSC) or Bing Webmaster data to the crawl to "
            + "access SERP data, such as clicks and search position. <em>Inspect URLs</em> "
            + "gathers per-page index status at the end of a crawl, at the expense of slower crawling. "
            + "<em>Inspect More</em> continues, up to 2,000 a day. Only supported with Site/Directory "
            + "projects. Default is <em>None</em>.</p>");

        // Help for Bing shows while Bing lacks a key; Google help shows while Gsc is chosen but
        // not signed in.
        if (this.BingConnecting)
        {
            builder.OpenElement(10, "p");
            builder.AddMarkupContent(11, "Generate the key in ");
            builder.OpenElement(12, "a");
            builder.AddAttribute(13, "class", "ulink");
            // The href is a placeholder; the click is intercepted and the address opened through
            // Openers.ExternalUrl.
            builder.AddAttribute(14, "href", "/api/");
            builder.AddEventPreventDefaultAttribute(15, "onclick", true);
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, async () => await Openers.ExternalUrl("https://www.bing.com/webmasters/")));
            builder.AddContent(17, "Bing Webmaster Tools");
            builder.CloseElement();
            builder.AddMarkupContent(
                18,
                " under Settings, API Access. One key covers every site the account has verified. "
                + "Bing has no index status by URL, so it brings search data only.");
            builder.CloseElement();
        }
        else if (this.GoogleConnecting(AuxiliaryFamily.Search))
        {
            builder.OpenElement(19, "p");
            builder.AddMarkupContent(20, "To connect to GSC, first create a service account in ");
            builder.OpenElement(21, "a");
            builder.AddAttribute(22, "class", "ulink");
            builder.AddAttribute(23, "href", "/api/");
            builder.AddEventPreventDefaultAttribute(24, "onclick", true);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, async () => await Openers.ExternalUrl("https://console.cloud.google.com/")));
            builder.AddContent(26, "Google Cloud");
            builder.CloseElement();
            builder.AddMarkupContent(
                27,
                " and enable the Google Search Console API for its project, then download a JSON key for it. "
                + "Finally, in ");
            builder.OpenElement(28, "a");
            builder.AddAttribute(29, "class", "ulink");
            builder.AddAttribute(30, "href", "/api/");
            builder.AddEventPreventDefaultAttribute(31, "onclick", true);
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, async () => await Openers.ExternalUrl("https://search.google.com/")));
            builder.AddContent(33, "Search Console");
            builder.CloseElement();
            builder.AddMarkupContent(
                34,
                ", add the account's email as a user on your property, under Settings, Users and permissions.");
            builder.CloseElement();
        }

        // When Google is linked with a service account, its notice carries the synopsis; the
        // else-if branch below then skips the separate synopsis.
        builder.AddContent(35, this.ServiceAccountNotice(this.SearchGoogleLinked, AuxiliaryFamily.Search, this.SearchSynopsis));
        builder.AddMarkupContent(36, "\n");
        // The credential wording follows the service: API key for Bing, otherwise sign in or
        // service account key from GoogleCredentialName.
        builder.AddContent(37, PlainTextNotice(
            this.SearchLinked,
            this.CrawlSettings!.SearchType == SearchType.Bing ? "API key" : this.GoogleCredentialName(AuxiliaryFamily.Search)));
        builder.CloseElement();

        // Configuration and actions appear only once a search service is chosen.
        if (this.CrawlSettings.SearchType != SearchType.None)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "content__main__options__auxiliary__config");

            if (this.BingConnecting)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "content__main__options__auxiliary__fields");
                builder.OpenElement(42, "input");
                builder.AddAttribute(43, "tabindex", "7");
                builder.AddAttribute(44, "type", "password");
                builder.AddAttribute(45, "class", "content__main__options__auxiliary__fill");
                builder.AddAttribute(46, "placeholder", "API key");
                builder.AddAttribute(47, "aria-label", "Bing Webmaster API key");
                builder.AddAttribute(48, "spellcheck", "false");
                builder.AddAttribute(49, "autocomplete", "off");
                // Disabled where the project type cannot link.
                builder.AddAttribute(50, "disabled", !this.LinkingSupported);
                // A hand-written two-way binding: value from the field, onchange writes back
                // through the binder.
                builder.AddAttribute(51, "value", BindConverter.FormatValue(this.bingKeyInput));
                builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(
                    this, value => this.bingKeyInput = value!, this.bingKeyInput));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (this.GoogleConnecting(AuxiliaryFamily.Search))
            {
                builder.AddContent(53, this.GoogleKeyFields(AuxiliaryFamily.Search));
            }
            else if (this.SearchLinked)
            {
                // Shows the synopsis here only when no service account notice already carries it.
                if (!this.ServiceAccountShown(this.SearchGoogleLinked, AuxiliaryFamily.Search))
                {
                    builder.AddContent(54, Synopsis(this.SearchSynopsis));
                }

                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "content__main__options__auxiliary__fields content__main__options__auxiliary__fields--hanging");

                builder.OpenElement(57, "select");
                builder.AddAttribute(58, "tabindex", "7");
                builder.AddAttribute(59, "class", "content__main__options__auxiliary__fill");
                builder.AddAttribute(60, "aria-label", "Search property");
                builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.UpdateSearchProperty));
                // The first option has an empty value and is selected when no property is stored.
                builder.OpenElement(62, "option");
                builder.AddAttribute(63, "value");
                builder.AddAttribute(64, "selected", this.CrawlSettings.SearchProperty == string.Empty ? "selected" : null);
                builder.AddContent(65, "Match project URL");
                builder.CloseElement();

                // Listed properties, with a stored but unlisted property first.
                foreach (var property in GetPropertyOptions(this.search.Properties, this.CrawlSettings.SearchProperty))
                {
                    builder.OpenElement(66, "option");
                    builder.AddAttribute(67, "value", property.Id);
                    builder.AddAttribute(68, "selected", this.CrawlSettings.SearchProperty == property.Id ? "selected" : null);
                    builder.AddContent(69, property.Name);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(70, "\n");

                builder.OpenElement(71, "select");
                builder.AddAttribute(72, "tabindex", "7");
                builder.AddAttribute(73, "aria-label", "Days of search data");
                builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.UpdateSearchDays));

                // The day choices come from ProjectCrawlSettings and are the same for both
                // families.
                foreach (var days in ProjectCrawlSettings.GetAuxiliaryDaysOptions())
                {
                    builder.OpenElement(75, "option");
                    builder.AddAttribute(76, "value", days);
                    builder.AddAttribute(77, "selected", this.CrawlSettings.SearchDays == days ? "selected" : null);
                    builder.AddContent(78, "Last ");
                    builder.AddContent(79, days);
                    builder.AddContent(80, " days");
                    builder.CloseElement();
                }

                builder.CloseElement();

                // The Inspect URLs toggle appears only when the linked service reports index
                // status per page.
                if (this.SearchCanInspect)
                {
                    builder.OpenElement(81, "label");
                    builder.AddAttribute(82, "title", "Index status per page, 2,000 URLs per property per day");
                    builder.OpenElement(83, "span");
                    builder.AddAttribute(84, "class", "checkbox");
                    builder.OpenElement(85, "input");
                    builder.AddAttribute(86, "tabindex", "7");
                    builder.AddAttribute(87, "type", "checkbox");
                    builder.AddAttribute(88, "checked", this.CrawlSettings.SearchInspect ? "checked" : null);
                    builder.AddAttribute(89, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.ToggleSearchInspect));
                    builder.CloseElement();
                    builder.AddMarkupContent(90, "<span class=\"checkbox__tick\"></span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(91, " Inspect URLs");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // Search passes Inspecting, so a non-error line styles as work underway during a run.
            builder.AddContent(92, Status(this.SearchMessage, this.SearchMessageIsError, this.Inspecting));
            builder.AddMarkupContent(93, "\n");

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "content__main__options__auxiliary__actions buttons text");

            // Linked shows Refresh and inspection buttons; Bing without a key shows Connect;
            // otherwise Gsc is chosen but unlinked and gets the Google key actions.
            if (this.SearchLinked)
            {
                builder.OpenElement(96, "button");
                builder.AddAttribute(97, "type", "button");
                builder.AddAttribute(98, "tabindex", "7");
                builder.AddAttribute(99, "class", "buttons__button");
                builder.AddAttribute(100, "title", "Load again over the finished crawl, no recrawl");
                // Refresh waits on this family's busy flag, an inspection of this project, outside
                // work and the project type.
                builder.AddAttribute(101, "disabled", this.search.Busy || this.Inspecting || this.RefreshDisabled || !this.LinkingSupported);
                builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                    this, async () => await this.RefreshData(AuxiliaryFamily.Search)));
                builder.AddContent(103, "Refresh Data");
                builder.CloseElement();

                // While this project is inspecting, Stop replaces Inspect More.
                if (this.Inspecting)
                {
                    builder.OpenElement(104, "button");
                    builder.AddAttribute(105, "type", "button");
                    builder.AddAttribute(106, "tabindex", "7");
                    builder.AddAttribute(107, "class", "buttons__button");
                    builder.AddAttribute(108, "title", "Stop, keeping what was inspected");
                    builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.StopInspecting));
                    builder.AddContent(110, "Stop Inspecting");
                    builder.CloseElement();
                }
                else if (this.SearchCanInspect)
                {
                    // Read once, so the title and the disabled state agree.
                    var unavailable = this.InspectUnavailable;
                    builder.OpenElement(111, "button");
                    builder.AddAttribute(112, "type", "button");
                    builder.AddAttribute(113, "tabindex", "7");
                    builder.AddAttribute(114, "class", "buttons__button");
                    builder.AddAttribute(115, "title", unavailable ?? "Index status for the next pages, up to 2,000 a day");
                    // Disabled exactly when a reason exists, which is also the button's title.
                    builder.AddAttribute(116, "disabled", unavailable != null);
                    builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.InspectMore));
                    builder.AddContent(118, "Inspect More");
                    builder.CloseElement();
                }
            }
            else if (this.BingConnecting)
            {
                builder.OpenElement(119, "button");
                builder.AddAttribute(120, "type", "button");
                builder.AddAttribute(121, "tabindex", "7");
                builder.AddAttribute(122, "class", "buttons__button");
                builder.AddAttribute(123, "disabled", this.search.Busy || !this.LinkingSupported);
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.ConnectBing));
                builder.AddContent(125, "Connect");
                builder.CloseElement();
            }
            else
            {
                // Reached with Gsc chosen but not signed in, since None skips this block and Bing
                // is handled above.
                builder.AddContent(126, this.GoogleKeyActions(AuxiliaryFamily.Search));
            }

            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "type", "button");
            builder.AddAttribute(129, "tabindex", "7");
            builder.AddAttribute(130, "class", "buttons__button");
            builder.AddAttribute(131, "title", "Remove this project's search data and inspections");
            // Clear Data needs stored data and no loading, inspection or outside work.
            builder.AddAttribute(132, "disabled", this.search.Busy || this.Inspecting || this.RefreshDisabled || !this.search.Stored);
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, async () => await this.ClearData(AuxiliaryFamily.Search)));
            builder.AddContent(134, "Clear Data");
            builder.CloseElement();

            if (this.SearchLinked)
            {
                // Log Out is offered only when the family holds a credential.
                builder.AddContent(135, this.LogOutActions(AuxiliaryFamily.Search, this.search.Busy || this.Inspecting));
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>The analytics family: its picker, description, connection fields, property and actions.</summary>
    private RenderFragment AnalyticsSection() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content__main__options__setting content__main__options__auxiliary");
        builder.OpenElement(2, "form");
        builder.AddAttribute(3, "class", "content__main__options__auxiliary__family");
        builder.AddEventPreventDefaultAttribute(4, "onsubmit", true);
        // The radio group for the analytics services.
        builder.AddContent(5, this.Picker("analyticsType", "Linked Analytics", this.AnalyticsChoices));
        builder.AddMarkupContent(6, "\n");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "content__main__options__setting__description");
        builder.AddMarkupContent(
            9,
            "<p>Connect your Google Analytics or Matomo data to the crawl database in order to "
            + "access page views, users, and more. Website data linking is only supported "
            + "with Site/Directory projects. Default is <em>None</em>.</p>");

        // Matomo help shows while it lacks a token; Google help shows while Ga is chosen but not
        // signed in.
        if (this.MatomoConnecting)
        {
            builder.AddMarkupContent(
                10,
                "<p>Create the token in Matomo under Personal, Security, Auth tokens. View access is enough.</p>");
        }
        else if (this.GoogleConnecting(AuxiliaryFamily.Analytics))
        {
            builder.OpenElement(11, "p");
            builder.AddMarkupContent(12, "To connect to Google Analytics, first create a service account in ");
            builder.OpenElement(13, "a");
            builder.AddAttribute(14, "class", "ulink");
            // Placeholder href; the click opens the address through Openers.ExternalUrl instead.
            builder.AddAttribute(15, "href", "/api/");
            builder.AddEventPreventDefaultAttribute(16, "onclick", true);
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, async () => await Openers.ExternalUrl("https://console.cloud.google.com/")));
            builder.AddContent(18, "Google Cloud");
            builder.CloseElement();
            builder.AddMarkupContent(
                19,
                " and enable the Google Analytics Data API and Google Analytics Admin API for its "
                + "project, then download a JSON key for it. Finally, in ");
            builder.OpenElement(20, "a");
            builder.AddAttribute(21, "class", "ulink");
            builder.AddAttribute(22, "href", "/api/");
            builder.AddEventPreventDefaultAttribute(23, "onclick", true);
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, async () => await Openers.ExternalUrl("https://analytics.google.com/")));
            builder.AddContent(25, "Google Analytics");
            builder.CloseElement();
            builder.AddMarkupContent(
                26,
                ", add the account's email as a Viewer on your property, under Admin, Property access management.");
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n");
            builder.AddMarkupContent(
                28,
                "<p>Google's service accounts are free to use with your Google Analytics, within generous limits.</p>");
        }

        // The service account notice, carrying the analytics synopsis when Google is linked with a
        // key.
        builder.AddContent(29, this.ServiceAccountNotice(this.AnalyticsGoogleLinked, AuxiliaryFamily.Analytics, this.AnalyticsSynopsis));
        builder.AddMarkupContent(30, "\n");
        // Auth token for Matomo, otherwise the Google credential's name.
        builder.AddContent(31, PlainTextNotice(
            this.AnalyticsLinked,
            this.CrawlSettings!.AnalyticsType == AnalyticsType.Matomo ? "auth token" : this.GoogleCredentialName(AuxiliaryFamily.Analytics)));
        builder.CloseElement();

        // Configuration and actions appear only once an analytics service is chosen.
        if (this.CrawlSettings.AnalyticsType != AnalyticsType.None)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "content__main__options__auxiliary__config");

            // Matomo needs both the instance address and the token before Connect.
            if (this.MatomoConnecting)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "content__main__options__auxiliary__fields");

                builder.OpenElement(36, "input");
                builder.AddAttribute(37, "tabindex", "7");
                builder.AddAttribute(38, "type", "text");
                builder.AddAttribute(39, "class", "content__main__options__auxiliary__fill");
                builder.AddAttribute(40, "placeholder", "https://matomo.example.com/");
                builder.AddAttribute(41, "aria-label", "Matomo address");
                builder.AddAttribute(42, "spellcheck", "false");
                builder.AddAttribute(43, "autocomplete", "off");
                builder.AddAttribute(44, "autocorrect", "off");
                builder.AddAttribute(45, "autocapitalize", "none");
                builder.AddAttribute(46, "disabled", !this.LinkingSupported);
                // Two-way binding for the address, written back on change.
                builder.AddAttribute(47, "value", BindConverter.FormatValue(this.matomoUrlInput));
                builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(
                    this, value => this.matomoUrlInput = value!, this.matomoUrlInput));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(49, "\n");

                builder.OpenElement(50, "input");
                builder.AddAttribute(51, "tabindex", "7");
                builder.AddAttribute(52, "type", "password");
                builder.AddAttribute(53, "placeholder", "auth token");
                builder.AddAttribute(54, "aria-label", "Matomo auth token");
                builder.AddAttribute(55, "spellcheck", "false");
                builder.AddAttribute(56, "autocomplete", "off");
                builder.AddAttribute(57, "disabled", !this.LinkingSupported);
                // Two-way binding for the token, written back on change.
                builder.AddAttribute(58, "value", BindConverter.FormatValue(this.matomoTokenInput));
                builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(
                    this, value => this.matomoTokenInput = value!, this.matomoTokenInput));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();

                builder.CloseElement();
            }
            else if (this.GoogleConnecting(AuxiliaryFamily.Analytics))
            {
                builder.AddContent(60, this.GoogleKeyFields(AuxiliaryFamily.Analytics));
            }
            else if (this.AnalyticsLinked)
            {
                // The synopsis shows here only when no service account notice already carries it.
                if (!this.ServiceAccountShown(this.AnalyticsGoogleLinked, AuxiliaryFamily.Analytics))
                {
                    builder.AddContent(61, Synopsis(this.AnalyticsSynopsis));
                }

                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "content__main__options__auxiliary__fields");

                builder.OpenElement(64, "select");
                builder.AddAttribute(65, "tabindex", "7");
                builder.AddAttribute(66, "class", "content__main__options__auxiliary__fill");
                builder.AddAttribute(67, "aria-label", "Analytics property");
                builder.AddAttribute(68, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.UpdateAnalyticsProperty));
                builder.OpenElement(69, "option");
                // Empty value: match by project URL, selected when no property is stored.
                builder.AddAttribute(70, "value");
                builder.AddAttribute(71, "selected", this.CrawlSettings.AnalyticsProperty == string.Empty ? "selected" : null);
                builder.AddContent(72, "Match project URL");
                builder.CloseElement();

                // Listed analytics properties, with a stored but unlisted property first.
                foreach (var property in GetPropertyOptions(this.analytics.Properties, this.CrawlSettings.AnalyticsProperty))
                {
                    builder.OpenElement(73, "option");
                    builder.AddAttribute(74, "value", property.Id);
                    builder.AddAttribute(75, "selected", this.CrawlSettings.AnalyticsProperty == property.Id ? "selected" : null);
                    builder.AddContent(76, property.Name);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(77, "\n");

                builder.OpenElement(78, "select");
                builder.AddAttribute(79, "tabindex", "7");
                builder.AddAttribute(80, "aria-label", "Days of analytics data");
                builder.AddAttribute(81, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.UpdateAnalyticsDays));

                foreach (var days in ProjectCrawlSettings.GetAuxiliaryDaysOptions())
                {
                    builder.OpenElement(82, "option");
                    builder.AddAttribute(83, "value", days);
                    builder.AddAttribute(84, "selected", this.CrawlSettings.AnalyticsDays == days ? "selected" : null);
                    builder.AddContent(85, "Last ");
                    builder.AddContent(86, days);
                    builder.AddContent(87, " days");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // Analytics has no inspection, so its own message is shown with no working state.
            builder.AddContent(88, Status(this.analytics.Message, this.analytics.MessageIsError));
            builder.AddMarkupContent(89, "\n");

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "content__main__options__auxiliary__actions buttons text");

            if (this.AnalyticsLinked)
            {
                builder.OpenElement(92, "button");
                builder.AddAttribute(93, "type", "button");
                builder.AddAttribute(94, "tabindex", "7");
                builder.AddAttribute(95, "class", "buttons__button");
                builder.AddAttribute(96, "title", "Load again over the finished crawl, no recrawl");
                // Unlike search, Refresh here does not wait on an inspection.
                builder.AddAttribute(97, "disabled", this.analytics.Busy || this.RefreshDisabled || !this.LinkingSupported);
                builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                    this, async () => await this.RefreshData(AuxiliaryFamily.Analytics)));
                builder.AddContent(99, "Refresh Data");
                builder.CloseElement();
            }
            else if (this.MatomoConnecting)
            {
                builder.OpenElement(100, "button");
                builder.AddAttribute(101, "type", "button");
                builder.AddAttribute(102, "tabindex", "7");
                builder.AddAttribute(103, "class", "buttons__button");
                builder.AddAttribute(104, "disabled", this.analytics.Busy || !this.LinkingSupported);
                builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.ConnectMatomo));
                builder.AddContent(106, "Connect");
                builder.CloseElement();
            }
            else
            {
                // Reached with Ga chosen but not signed in.
                builder.AddContent(107, this.GoogleKeyActions(AuxiliaryFamily.Analytics));
            }

            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "type", "button");
            builder.AddAttribute(110, "tabindex", "7");
            builder.AddAttribute(111, "class", "buttons__button");
            builder.AddAttribute(112, "title", "Remove this project's analytics data");
            // Clear Data needs stored analytics data and no busy state or outside work.
            builder.AddAttribute(113, "disabled", this.analytics.Busy || this.RefreshDisabled || !this.analytics.Stored);
            builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, async () => await this.ClearData(AuxiliaryFamily.Analytics)));
            builder.AddContent(115, "Clear Data");
            builder.CloseElement();

            if (this.AnalyticsLinked)
            {
                // Log Out waits only on this family's busy flag.
                builder.AddContent(116, this.LogOutActions(AuxiliaryFamily.Analytics, this.analytics.Busy));
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>The radio group of services for a family, with its label.</summary>
    private RenderFragment Picker(string group, string label, List<ServiceChoice> choices) => builder =>
    {
        // Builds the radio group labelled by the span whose id is the group name plus "Name".
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content__main__options__auxiliary__picker");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "content__main__options__auxiliary__services");
        builder.AddAttribute(4, "role", "radiogroup");
        builder.AddAttribute(5, "aria-labelledby", group + "Name");

        foreach (var choice in choices)
        {
            // An unavailable choice shows its reason in parentheses after its name.
            var title = choice.Unavailable == null ? choice.Name : $"{choice.Name} ({choice.Unavailable})";

            builder.OpenElement(6, "label");
            builder.AddAttribute(7, "class", "content__main__options__auxiliary__service");
            builder.AddAttribute(8, "title", title);
            builder.OpenElement(9, "input");
            // Unavailable choices leave the tab order as well as being disabled.
            builder.AddAttribute(10, "tabindex", choice.Unavailable == null ? "7" : "-1");
            builder.AddAttribute(11, "name", group);
            builder.AddAttribute(12, "type", "radio");
            builder.AddAttribute(13, "value", choice.Value);
            builder.AddAttribute(14, "disabled", choice.Unavailable != null);
            builder.AddAttribute(15, "checked", choice.Selected);
            // A change runs the choice's Select, which switches the family's service.
            builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, choice.Select));
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "content__main__options__auxiliary__service__icon");
            // The icon from Ui.ServiceGlyph; the reader span below carries the name for screen
            // readers.
            builder.AddContent(20, Ui.ServiceGlyph(choice.Glyph));
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "reader");
            builder.AddContent(24, title);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "content__main__options__auxiliary__family__name");
        builder.AddAttribute(28, "id", group + "Name");
        builder.AddContent(29, label);
        builder.AddContent(30, " ");
        // The family label always carries a beta tag.
        builder.AddMarkupContent(31, "<span class=\"beta\">[BETA]</span>");
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>The family's message, as an error, work underway or a notice; nothing when empty.</summary>
    private static RenderFragment Status(string message, bool isError, bool working = false)
    {
        // An empty message draws nothing.
        if (message == string.Empty)
        {
            return _ => { };
        }

        // Error wins over working: an error during a run still styles as an error.
        var kind = isError ? "error" : working ? "working" : "notice";
        return builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"field__messages field__messages--{kind} content__main__options__auxiliary__status");
            builder.AddAttribute(2, "role", "status");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "field__message");
            builder.AddContent(5, message);
            builder.CloseElement();
            builder.CloseElement();
        };
    }

    /// <summary>Warns that the credential is saved in plain text where no keychain protects it.</summary>
    private static RenderFragment PlainTextNotice(bool linked, string credential)
    {
        // Drawn only for a linked family whose secrets are stored unprotected.
        if (!linked || Welbetor.Auxiliary.Secrets.IsProtected)
        {
            return _ => { };
        }

        return builder =>
        {
            builder.OpenElement(0, "p");
            builder.AddMarkupContent(1, "No system keychain is available, so the ");
            builder.AddContent(2, credential);
            builder.AddMarkupContent(3, " is saved on disk in plain text. Choose ");
            builder.AddMarkupContent(4, "<em>None</em> to sign out and remove it.");
            builder.CloseElement();
        };
    }

    /// <summary>The service account address a linked Google family uses, with its synopsis.</summary>
    private RenderFragment ServiceAccountNotice(bool linked, AuxiliaryFamily family, string synopsis)
    {
        // An empty address, as after a browser sign-in or when not linked, draws nothing.
        var email = linked ? this.GoogleFor(family).ServiceAccountEmail : string.Empty;
        if (email == string.Empty)
        {
            return _ => { };
        }

        return builder =>
        {
            builder.OpenElement(0, "p");
            builder.AddMarkupContent(1, "Linked as ");
            builder.OpenElement(2, "em");
            builder.AddAttribute(3, "class", "content__main__options__auxiliary__account");
            builder.AddContent(4, email);
            builder.CloseElement();
            builder.AddMarkupContent(5, ", the address to add as a user on each property you want here. ");
            builder.AddContent(6, synopsis);
            builder.CloseElement();
        };
    }

    /// <summary>The key file chooser and the paste field for a Google service account key.</summary>
    private RenderFragment GoogleKeyFields(AuxiliaryFamily family)
    {
        // Values read once, when the fragment is built at render time.
        var state = this.StateFor(family);
        // Ids include the family, so both sections' fields can share the page and each label
        // points at its own input.
        var fileId = $"googleKeyFile{family}";
        var pasteId = $"googleKeyPaste{family}";
        // Fields are disabled while connecting or where the project cannot link.
        var disabled = state.Busy || !this.LinkingSupported;

        return builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main__options__auxiliary__key");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__main__options__auxiliary__fields content__main__options__auxiliary__fields--hanging");

            // The real file input carries the reader class; the label below serves as the visible
            // button.
            builder.OpenComponent<InputFile>(4);
            builder.AddComponentParameter(5, "id", fileId);
            builder.AddComponentParameter(6, "class", "reader");
            builder.AddComponentParameter(7, "accept", ".json,application/json");
            builder.AddComponentParameter(8, "tabindex", "7");
            builder.AddComponentParameter(9, "disabled", disabled);
            builder.AddComponentParameter(10, "aria-label", "Service account key file");
            builder.AddComponentParameter(11, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(
                this, e => this.ChooseGoogleKey(family, e)));
            builder.CloseComponent();
            builder.AddMarkupContent(12, "\n");

            builder.OpenElement(13, "label");
            builder.AddAttribute(14, "for", fileId);
            builder.AddAttribute(15, "class", "content__main__options__auxiliary__file buttons text");
            // Hidden from screen readers, since the input already carries its own label.
            builder.AddAttribute(16, "aria-hidden", "true");
            builder.AddMarkupContent(17, "<span class=\"buttons__button\">Choose Key File</span>");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n");

            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "content__main__options__auxiliary__file__name");
            // Shows the chosen file's name, or that none is chosen.
            builder.AddContent(21, state.KeyFileName == string.Empty ? "Key not chosen" : state.KeyFileName);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "tabindex", "7");
            builder.AddAttribute(26, "class", "content__main__options__auxiliary__paste");
            builder.AddAttribute(27, "aria-expanded", state.PasteOpen ? "true" : "false");
            builder.AddAttribute(28, "aria-controls", pasteId);
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Toggles the paste field; the event callback redraws.
                state.PasteOpen = !state.PasteOpen;
            }));
            builder.AddContent(30, "Paste instead");
            builder.CloseElement();
            builder.CloseElement();

            // The paste field is drawn only while open.
            if (state.PasteOpen)
            {
                builder.OpenElement(31, "textarea");
                builder.AddAttribute(32, "id", pasteId);
                builder.AddAttribute(33, "class", "content__main__options__auxiliary__paste__key");
                builder.AddAttribute(34, "tabindex", "7");
                builder.AddAttribute(35, "rows", "6");
                builder.AddAttribute(36, "spellcheck", "false");
                builder.AddAttribute(37, "autocomplete", "off");
                builder.AddAttribute(38, "autocorrect", "off");
                builder.AddAttribute(39, "autocapitalize", "none");
                builder.AddAttribute(40, "placeholder", KeyPastePlaceholder);
                builder.AddAttribute(41, "aria-label", "Service account key JSON");
                builder.AddAttribute(42, "disabled", disabled);
                builder.AddAttribute(43, "value", state.KeyPasted);
                // Updates on each keystroke, so the Connect button enables once a non-blank key is
                // pasted.
                builder.AddAttribute(44, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(
                    this, e => this.PasteGoogleKey(family, e)));
                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    /// <summary>The Connect button for a Google service account key, enabled once a key is given, and Google sign-in when it is available.</summary>
    private RenderFragment GoogleKeyActions(AuxiliaryFamily family)
    {
        // Read at render time; the click itself reads Key again when connecting.
        var state = this.StateFor(family);
        // Connect stays disabled until a key is chosen or pasted.
        var keyless = state.Key == string.Empty;

        return builder =>
        {
            builder.AddMarkupContent(0, "\n");
            builder.OpenElement(1, "button");
            builder.AddAttribute(2, "type", "button");
            builder.AddAttribute(3, "tabindex", "7");
            builder.AddAttribute(4, "class", "buttons__button");
            builder.AddAttribute(5, "disabled", state.Busy || keyless || !this.LinkingSupported);
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, async () => await this.ConnectGoogleKey(family)));
            builder.AddContent(7, "Connect");
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n");

            // Browser sign-in is offered only where Google sign-in is supported and configured.
            if (GoogleSignInAvailable)
            {
                builder.OpenElement(9, "button");
                builder.AddAttribute(10, "type", "button");
                builder.AddAttribute(11, "tabindex", "7");
                builder.AddAttribute(12, "class", "buttons__button");
                builder.AddAttribute(13, "title", "Sign in with your Google account in the browser instead of a key");
                builder.AddAttribute(14, "disabled", state.Busy || !this.LinkingSupported);
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                    this, async () => await this.SignInGoogle(family)));
                builder.AddContent(16, "Sign In with Google");
                builder.CloseElement();
                builder.AddMarkupContent(17, "\n");
            }
        };
    }

    /// <summary>Log Out for this project, and a link to logging out of every service in Options.</summary>
    private RenderFragment LogOutActions(AuxiliaryFamily family, bool disabled) => builder =>
    {
        // Holds the per-project Log Out and the link to logging out everywhere.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "content__main__options__auxiliary__logout");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "tabindex", "7");
        builder.AddAttribute(5, "class", "buttons__button");
        builder.AddAttribute(6, "title", LogOutTitle);
        // The disabled flag is supplied by the caller: busy, and for search also inspecting.
        builder.AddAttribute(7, "disabled", disabled);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
            this, async () => await this.LogOut(family)));
        builder.AddContent(9, "Log Out");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");

        builder.OpenElement(11, "a");
        builder.AddAttribute(12, "class", "content__main__options__auxiliary__logout__all");
        builder.AddAttribute(13, "tabindex", "7");
        // The href lets the link read as a real address; the click is handled in-app instead.
        builder.AddAttribute(14, "href", "/options/#privacy");
        builder.AddAttribute(15, "title", "Log Out of All Services is in Options, under Privacy, for every project");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // Navigates inside the app to the privacy part of Options.
            this.Navigation.NavigateTo("/options/#privacy", false, false);
        }));
        // Stops the browser from following the href itself, so only NavigationManager moves.
        builder.AddEventPreventDefaultAttribute(17, "onclick", true);
        builder.AddContent(18, "Log Out All");
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>A family's synopsis as a paragraph; nothing when empty.</summary>
    private static RenderFragment Synopsis(string said)
    {
        // An empty synopsis draws nothing.
        if (said == string.Empty)
        {
            return _ => { };
        }

        return builder =>
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "content__main__options__auxiliary__synopsis");
            builder.AddContent(2, said);
            builder.CloseElement();
        };
    }

    /// <summary>Where the family stands and what credential it holds.</summary>
    private sealed class FamilyState
    {
        /// <summary>
        /// Null means not listed yet, which differs from an empty list: GetPropertyOptions,
        /// SearchPropertyId and the unmatched check treat the two apart.
        /// </summary>
        public List<AuxiliaryProperty>? Properties { get; set; }

        /// <summary>
        /// Read with Message for styling; Say sets both together.
        /// </summary>
        public bool MessageIsError { get; set; }

        /// <summary>
        /// Set by BeginConnecting and cleared by the matching EndConnecting or by CancelConnecting;
        /// RefreshData and ClearData set and clear it directly.
        /// </summary>
        public bool Busy { get; set; }

        /// <summary>
        /// Whether stored data exists, set by UpdateStored; gates Clear Data.
        /// </summary>
        public bool Stored { get; set; }

        /// <summary>
        /// Whether the paste field is open; closed after a successful connect.
        /// </summary>
        public bool PasteOpen { get; set; }

        /// <summary>
        /// The pasted key when there is one, otherwise the chosen file's: it
        /// takes precedence where both were given.
        /// </summary>
        public string Key =>
            this.KeyPasted.Trim() != string.Empty ? this.KeyPasted : this.KeyFile;

        /// <summary>
        /// Empties the file text, its name and the paste together, so Key becomes empty.
        /// </summary>
        public void ForgetKey()
        {
            this.KeyFile = string.Empty;
            this.KeyFileName = string.Empty;
            this.KeyPasted = string.Empty;
        }

        /// <summary>
        /// Replaces the message; isError defaults to false, so any call without it makes the line a
        /// notice.
        /// </summary>
        public void Say(string message, bool isError = false)
        {
            this.Message = message;
            this.MessageIsError = isError;
        }

        /// <summary>Marks a connection underway, with the token its cancel uses.</summary>
        public CancellationTokenSource BeginConnecting()
        {
            // A new source replaces the field without cancelling the old one; a caller that owned
            // it still ends it through EndConnecting.
            this.connecting = new CancellationTokenSource();
            this.Busy = true;
            return this.connecting;
        }

        /// <summary>Clears the connection, unless another began since this one did.</summary>
        public void EndConnecting(CancellationTokenSource connecting)
        {
            // If LeaveService cancelled connection A and RelinkService then began B, A's finally
            // arrives here with A, finds B current, and leaves Busy true for B.
            if (ReferenceEquals(this.connecting, connecting))
            {
                this.connecting = null;
                this.Busy = false;
            }

            // The passed source is disposed either way, since its operation is over.
            connecting.Dispose();
        }

        /// <summary>Cancels an underway connection where the family leaves its service.</summary>
        public void CancelConnecting()
        {
            // Cancels and forgets the current source without disposing it; the cancelled
            // operation's EndConnecting does that.
            if (this.connecting is not null)
            {
                this.connecting.Cancel();
                this.connecting = null;
                this.Busy = false;
            }
        }

        /// <summary>
        /// The source of the connection underway, or null when none is.
        /// </summary>
        private CancellationTokenSource? connecting;

        /// <summary>
        /// The family's status line; empty draws nothing.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>The JSON key file text, chosen from disk, held until it is sent or the family changes.</summary>
        public string KeyFile { get; set; } = string.Empty;

        /// <summary>
        /// Shown beside the Choose Key File button; empty shows that no key is chosen.
        /// </summary>
        public string KeyFileName { get; set; } = string.Empty;

        /// <summary>The key pasted as text.</summary>
        public string KeyPasted { get; set; } = string.Empty;
    }

    /// <summary>One service a picker offers, its value, the name it is shown by, and what it means.</summary>
    private sealed record ServiceChoice(
        string Value,
        string Name,
        char Glyph,
        bool Selected,
        string? Unavailable,
        Func<Task> Select);
}
