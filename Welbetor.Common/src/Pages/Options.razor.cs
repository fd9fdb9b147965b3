/*
 * Code-behind for the options page. It gathers license, proxy, command-line and platform details
 * into fields the page markup reads, and its handlers change those fields and save settings.
 * OnInitializedAsync fills everything in one pass. It must call UpdateLicenseText before the
 * Windows/Store check, because that call is what sets licenseOrigin. Later license changes from
 * the trial, validation and purchase handlers also go through UpdateLicenseText. The system theme
 * subscription made during initialisation is removed in Dispose.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Welbetor.Auxiliary;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.Events;
using Welbetor.Pages.Shared;
using Welbetor.ViewModels;
using Welbetor.Crawler;
using Welbetor.Cli;

namespace Welbetor.Pages;

[Route("/options/")]
public partial class Options : ComponentBase, IDisposable
{
    /// <summary>
    /// Which trial panel the markup shows; ResolveTrialPanel picks the value from the license
    /// feature, level and trial dates.
    /// </summary>
    private enum TrialPanel { Hidden, Start, Active, Expired }

    [CascadingParameter] public GlobalError? error { get; set; }

    /// <summary>
    /// Null until OnInitializedAsync runs, so the settings handlers return early if they are called
    /// before that.
    /// </summary>
    private ViewModels.Options? options;
    private string versionInfo = Settings.ApplicationVersion;
    private bool feedbackFormIsSubmitted = false;
    private bool validationFormIsSubmitted = false;
    private UserLicenseLevel licenseLevel = UserLicenseLevel.Standard;
    private UserLicenseOrigin licenseOrigin = UserLicenseOrigin.None;
    private TrialPanel trialState = TrialPanel.Hidden;
    private string trialDaysText = string.Empty;
    private string licenseText = string.Empty;
    private string licenseTextExtra = string.Empty;
    private string licenseEmail = string.Empty;
    private string systemInfo = string.Empty;
    private bool devToolsAreAvailable = false;
    private DateTime licenseExpiry = DateTime.MinValue;
    private bool validationFormIsVisible = false;
    private bool licenseValidationIsAvailable = false;
    private SalesChannel salesChannel = SalesChannel.Direct;
    private bool licenseButtonsAreVisible = true;
    private string buyUri = string.Empty;
    private string licenseStore = string.Empty;
    private string licenseStoreExtra = string.Empty;
    private string perpetualPrice = Settings.CurrentPlatformPricePerpetual;
    /// <summary>
    /// Until UpdateLicenseText sets licenseOrigin, it stays None, so this is false on every
    /// platform.
    /// </summary>
    private bool isWpf => OperatingSystem.IsWindows() && licenseOrigin == UserLicenseOrigin.Local;
    private CrawlerProxy proxy = CrawlerProxy.Off;
    private string proxyUrlInput = string.Empty;
    private string proxyUsernameInput = string.Empty;
    private string proxyPasswordInput = string.Empty;
    private bool proxyMessageIsError = false;
    private string proxyMessage = string.Empty;
    private bool proxyTesting = false;
    private bool cliIsAvailable = false;
    private string cliText = string.Empty;
    /// <summary>
    /// Default MCP JSON with the database path's backslashes turned into forward slashes, so
    /// C:\data\w.db becomes C:/data/w.db. UpdateCliText replaces it when the command line feature
    /// is supported.
    /// </summary>
    private string mcpText = "{\n" +
        "  \"mcpServers\": {\n" +
        "    \"WelbeTor\": {\n" +
        "      \"command\": \"mcp-server-webcrawl\",\n" +
        "      \"args\": [\"--crawler\", \"welbetor\", \"--datasrc\",\n" +
        "        \"" + Database.DatabaseFile.Replace('\\', '/') + "\"]\n" +
        "    }\n" +
        "  }\n" +
        "}";
    /// <summary>
    /// TOML form of the same configuration; it also escapes double quotes in the path, because the
    /// path sits inside a quoted TOML string.
    /// </summary>
    private string mcpTomlText = "[mcp_servers.welbetor]\n" +
        "command = \"mcp-server-webcrawl\"\n" +
        "args = [\"--crawler\", \"welbetor\", \"--datasrc\",\n  \"" +
        Database.DatabaseFile.Replace('\\', '/').Replace("\"", "\\\"") + "\"]";
    private bool macCliInstalled = false;
    private bool macCliStale = false;
    private string macCliMessage = string.Empty;

    [Inject] private ViewModels.Projects projectsView { get; set; } = null!;
    [Inject] private IUserLicense userLicense { get; set; } = null!;
    [Inject] private IThemeProvider themeProvider { get; set; } = null!;
    [Inject] private IPlatform platform { get; set; } = null!;
    [Inject] private ViewModels.LicenseValidationForm licenceValidationForm { get; set; } = null!;
    [Inject] private ViewModels.FeedbackForm feedbackForm { get; set; } = null!;
    [CascadingParameter] private MainLayout mainLayout { get; set; } = null!;

    [Inject] private NavigationManager navigationManager { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Filled from the "upgrade" query string; any non-empty value highlights the upgrade buttons.
    /// </summary>
    [SupplyParameterFromQuery(Name = "upgrade")] public string? UpgradeRedirect { get; set; }

    /// <summary>
    /// The leading space lets this be appended to an existing class list, so "buttons" becomes
    /// "buttons buttons__button--attention".
    /// </summary>
    private string UpgradeAttentionClass => string.IsNullOrEmpty(UpgradeRedirect) ? string.Empty : " buttons__button--attention";

    protected override async Task OnInitializedAsync()
    {
        options = ViewModels.Options.Instance;
        themeProvider.SystemThemeChanged += OnSystemThemeChanged;
        mainLayout.SetMainClass("options");

        licenseStore = await userLicense.GetOriginStoreName();
        // A missing expiry becomes DateTime.MinValue, which is never later than the current time.
        licenseExpiry = await userLicense.GetInAppSubscriptionExpiry() ?? DateTime.MinValue;

        // subscriptions have platform-specific names and messaging
        if (licenseStore == "Store" || licenseStore == "Microsoft Store")
        {
            // Both store names collapse to "Store", and the suffix names the mobile stores.
            licenseStore = "Store";
            licenseStoreExtra = " (App Store, Google Play)";
        }

        devToolsAreAvailable = userLicense.Supports(AppFeature.DeveloperTools);
        cliIsAvailable = userLicense.Supports(AppFeature.CommandLine);
        licenseValidationIsAvailable = userLicense.Supports(AppFeature.LicenseValidation);
        RefreshMacCliState();
        UpdateCliText();

        // The inputs are copies, so typing does not change the saved proxy until SaveProxy builds
        // a new one.
        proxy = await CrawlerProxy.Get();
        proxyUrlInput = proxy.Url;
        proxyUsernameInput = proxy.Username;
        proxyPasswordInput = proxy.Password;
        // An empty notice means the user sees a message at start only when the loaded proxy is
        // refused.
        UpdateProxyMessage(string.Empty);

        if (OperatingSystem.IsMacCatalyst())
            systemInfo = "macOS";
        else if (OperatingSystem.IsIOS())
            systemInfo = "iOS";
        else if (OperatingSystem.IsAndroid())
            systemInfo = "Android";
        else if (OperatingSystem.IsWindows())
            systemInfo = $"Windows";
        else if (OperatingSystem.IsLinux())
        {
            var osVersion = Environment.OSVersion.Version;
            var versionString = $"{osVersion.Major}.{osVersion.Minor}";
            systemInfo = $"Linux {versionString}/GTK";
        }
        else if (OperatingSystem.IsMacOS())
            systemInfo = "macOS";
        else
            systemInfo = "Error";

        // Must stay ahead of the Windows/Store check below, which reads the licenseOrigin this
        // call sets.
        await UpdateLicenseText();

        if (OperatingSystem.IsWindows() && licenseOrigin == UserLicenseOrigin.MicrosoftStore)
            systemInfo = "Windows/Store";

        // A null result keeps the price from Settings.
        var storePrices = await userLicense.GetLivePrices();
        if (storePrices != null)
        {
            // local store, available price immediately
            perpetualPrice = storePrices.Perpetual;
            // Forces a render with the live price, since this runs at the end of initialisation.
            StateHasChanged();
        }
    }

    private async Task HandleDarkModeChange(ChangeEventArgs e)
    {
        if (options == null)
            return;
        // Parses the selected option's value; a value that does not parse leaves the setting
        // unchanged and saves nothing.
        if (Enum.TryParse<ViewModels.DarkModeOption>(e.Value?.ToString(), out var newOption))
        {
            options.DarkMode = newOption;
            await options.SaveConfiguration();
            UpdateTheme();  // applies to system mode as well, when in system mode
        }
    }

    private async Task HandleSendCrashDataChange()
    {
        if (options == null)
            return;
        // Flips the stored value instead of reading the checkbox event, so it relies on each
        // change event matching one click.
        options.SendCrashData = !options.SendCrashData;
        await options.SaveConfiguration();
    }

    private async Task HandleProxyEnabledChange()
    {
        // Saves the opposite of the current enabled state together with whatever the inputs hold
        // now.
        await SaveProxy(!proxy.Enabled);
    }

    private async Task SaveProxy(bool enabled)
    {
        // The URL and username are trimmed, but the password is kept exactly as typed.
        proxy = new CrawlerProxy(enabled, proxyUrlInput.Trim(), proxyUsernameInput.Trim(), proxyPasswordInput);
        bool keychain = await CrawlerProxy.Save(proxy);
        var notice = "Saved.";
        // The keychain failure message wins; the plain-text warning appears only when a password
        // was entered and Secrets reports no protection.
        if (!keychain)
            notice = "Saved, but the password could not be stored. It is held until WelbeTor closes.";
        else if (proxy.Password != string.Empty && !Secrets.IsProtected)
            notice = "Saved. No system keychain is available, so the password is saved on disk in plain text.";
        UpdateProxyMessage(notice);
    }

    private async Task TestProxy()
    {
        // A separate proxy that is always enabled and never saved, so a test changes no setting
        // and ignores the on/off switch.
        var proxy = new CrawlerProxy(true, proxyUrlInput.Trim(), proxyUsernameInput.Trim(), proxyPasswordInput);
        proxyTesting = true;
        proxyMessageIsError = false;
        proxyMessage = "Connecting to example.com through the proxy…";
        // Renders before the await so the "connecting" message shows while the test runs.
        StateHasChanged();

        try
        {
            var (success, message) = await proxy.TestConnection();
            proxyMessageIsError = !success;
            proxyMessage = message;
        }
        finally
        {
            // Clears the testing flag even if TestConnection throws; the exception still
            // propagates after that.
            proxyTesting = false;
        }
    }

    private void UpdateProxyMessage(string notice)
    {
        // A non-null Refusal makes this an error, and the address hint replaces any notice passed
        // in.
        proxyMessageIsError = proxy.Refusal != null;
        proxyMessage = proxyMessageIsError
            ? "Enter a valid address (http:// or https://). Nothing is crawled while the proxy is on without one."
            : notice;
    }

    private void OnSystemThemeChanged(object? sender, EventArgs e)
    {
        // The theme event can be raised outside the renderer's context, so the re-render is
        // marshalled through InvokeAsync and its task discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        themeProvider.SystemThemeChanged -= OnSystemThemeChanged;
    }

    /// <summary>
    /// Reads the level, origin, channel and expiry again from userLicense and rebuilds every
    /// license field the page shows. Initialisation, trial start, validation and purchase all rely
    /// on it to refresh the page.
    /// </summary>
    private async Task UpdateLicenseText()
    {
        buyUri = userLicense.GetBuyUri();
        salesChannel = userLicense.GetSalesChannel();
        licenseLevel = await userLicense.GetLevel();
        licenseOrigin = await userLicense.GetOrigin();
        licenseExpiry = await userLicense.GetInAppSubscriptionExpiry() ?? DateTime.MinValue;
        // Plus or Pro bought directly shows "Standard", and through another channel it shows that
        // channel's product name. Every other level shows the application name.
        licenseText = licenseLevel switch
        {
            UserLicenseLevel.Plus or UserLicenseLevel.Pro => salesChannel == SalesChannel.Direct ? "Standard" : FeaturePolicy.ProductName(salesChannel),
            _ => "WelbeTor",
        };
        // Reset on each call so text from an earlier license state does not remain.
        licenseEmail = string.Empty;
        licenseTextExtra = string.Empty;

        trialState = ResolveTrialPanel();
        // One day left gives "1 day remaining"; zero or three give "0 days" and "3 days".
        trialDaysText = $"{LocalLicense.TrialDaysLeft} day{(LocalLicense.TrialDaysLeft == 1 ? "" : "s")} remaining";

        // Shown only when in-app licensing is supported and the device is Android, the license
        // came from the Apple App Store, or the level is below Plus.
        licenseButtonsAreVisible = userLicense.Supports(AppFeature.InAppLicensing)
            && (OperatingSystem.IsAndroid() || licenseOrigin == UserLicenseOrigin.AppleAppStore || licenseLevel < UserLicenseLevel.Plus);

        // For Standard, a stored email takes precedence over any store origin text.
        if (licenseLevel == UserLicenseLevel.Trial)
            licenseTextExtra = $"({LocalLicense.TrialDaysLeft} day{(LocalLicense.TrialDaysLeft == 1 ? "" : "s")} remain)";
        else if (licenseLevel == UserLicenseLevel.Standard)
        {
            // standard (direct), show buttons and email where possible
            if (LocalLicense.Email != string.Empty)
                licenseEmail = LocalLicense.Email;
            else if (licenseOrigin == UserLicenseOrigin.MicrosoftStore)
                licenseTextExtra = $"(Microsoft Store)";
            else if (licenseOrigin == UserLicenseOrigin.GooglePlay || licenseOrigin == UserLicenseOrigin.AppleAppStore)
            {
                // in-app purchase was purchased (and presumably still available)
                DateTime dateTimeNow = DateTime.UtcNow;
                // Store text appears only while the subscription expiry is later than now.
                // MaxValue reads "(Perpetual)"; otherwise licenseExpiry, taken from the same call
                // at the top, is shown in local time.
                DateTime subsDateExpiry = await userLicense.GetInAppSubscriptionExpiry() ?? DateTime.MinValue;
                if (subsDateExpiry > dateTimeNow)
                {
                    DateTime dateTimeDisplay = licenseExpiry.ToLocalTime();
                    licenseTextExtra = subsDateExpiry == DateTime.MaxValue ? "(Perpetual)" : $"(Exp. {dateTimeDisplay:yyyy-MM-dd})";
                }
            }
        }
    }


    /// <summary>
    /// Does nothing when license validation is not a supported feature, so the form cannot be
    /// opened.
    /// </summary>
    private void ToggleValidation()
    {
        if (!licenseValidationIsAvailable)
            return;
        validationFormIsVisible = !validationFormIsVisible;
    }

    private void UpdateTheme()
    {
        mainLayout.SetMainClass("options");
    }

    /// <summary>
    /// Marks the form as submitted before the overlay starts. The license is reported as level and
    /// origin, for example "Standard / GooglePlay".
    /// </summary>
    private async void SendFeedback()
    {
        feedbackFormIsSubmitted = true;
        await mainLayout.overlay.ThrobberAction("sending email", async () =>
        {
            await feedbackForm.Submit(versionInfo, $"{licenseLevel} / {licenseOrigin}", systemInfo);
        });
    }

    /// <summary>
    /// The checks run in order: a missing feature or a level of Plus or above hides the panel, a
    /// trial never started offers Start, and otherwise the days left choose Active or Expired.
    /// </summary>
    private TrialPanel ResolveTrialPanel()
    {
        if (!userLicense.Supports(AppFeature.ProTrial) || licenseLevel >= UserLicenseLevel.Plus)
            return TrialPanel.Hidden;
        if (LocalLicense.TrialStartedOn == null)
            return TrialPanel.Start;
        return LocalLicense.TrialDaysLeft > 0 ? TrialPanel.Active : TrialPanel.Expired;
    }

    /// <summary>
    /// When StartTrial returns false, nothing changes. Otherwise the level is stored and then read
    /// back through UpdateLicenseText.
    /// </summary>
    private async Task StartProTrial()
    {
        if (!LocalLicense.StartTrial())
            return;
        licenseLevel = UserLicenseLevel.Trial;
        await userLicense.SetLevel(UserLicenseLevel.Trial);
        await UpdateLicenseText();
        StateHasChanged();
    }

    /// <summary>
    /// A valid license hides the form and stores Standard. An invalid one leaves the form open with
    /// its state unchanged.
    /// </summary>
    private async void ValidateLicense()
    {
        if (!licenseValidationIsAvailable)
            return;
        await mainLayout.overlay.ThrobberAction("validating", async () =>
        {
            bool isValid = await licenceValidationForm.Submit();
            if (isValid)
            {
                validationFormIsVisible = false;
                licenseLevel = UserLicenseLevel.Standard;
                await userLicense.SetLevel(UserLicenseLevel.Standard);
                await UpdateLicenseText();
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// Counted again on every read, so the text reflects LogOutAllServices on the next render.
    /// </summary>
    private int LinkedProjectCount => Secrets.CountLinkedProjects();

    /// <summary>
    /// One linked project reads "1 project is"; three read "3 projects are".
    /// </summary>
    private string LoggedInSaid
    {
        get
        {
            int linked = LinkedProjectCount;
            return linked == 0
                ? "No projects are connected."
                : $"Currently, {linked} {(linked == 1 ? "project is" : "projects are")} linked to services.";
        }
    }

    private void LogOutAllServices()
    {
        Secrets.RemoveAllProjects();
    }

    private async Task DatabaseVacuum()
    {
        await mainLayout.overlay.ThrobberAction("compressing database", async () =>
        {
            await Task.Delay(1000); // display of overlay needs a moment to initialize
            await projectsView.Vacuum();
        });
    }

    private async Task DatabaseExport()
    {
        await mainLayout.overlay.ThrobberAction("exporting database", async () =>
        {
            // Throws inside the overlay action when no file save dialogue service is registered.
            var dialogue = ServiceHelper.Default?.GetService<IFileSaveDialogue>() ?? throw new Exception("File save dialogue, missing service");
            string databasePath = Database.DatabaseFile;
            // A fixed name in the temp folder, overwritten on each export and deleted in the
            // finally block even if saving fails.
            string tempFile = Path.Combine(Path.GetTempPath(), "welbetor.db");
            try
            {
                // The database is in WAL mode: what was written since the last checkpoint is only
                // in the -wal file, which the copy below would leave behind, so it goes in first.
                using (var connection = await Database.Instance.GetPooledConnection())
                using (var checkpoint = Database.Instance.GetPooledCommand(connection, "PRAGMA wal_checkpoint(TRUNCATE);"))
                    await checkpoint.ExecuteNonQueryAsync();
                File.Copy(databasePath, tempFile, overwrite: true);
                await dialogue.Save(tempFile);
            }
            finally
            {
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
            }
        });
    }

    private async Task DatabaseLoad(InputFileChangeEventArgs eva)
    {
        await mainLayout.overlay.ThrobberAction("loading database", async () =>
        {
            // The cache is cleared after the import so the project list is not served from the
            // replaced database.
            await Database.Instance.ImportDatabase(eva.File);
            projectsView.ClearCache();
        });
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // For ".../options/#proxy" the fragment is "proxy"; scrolling happens only on the first
        // render and only when a fragment is present.
        string fragment = new Uri(navigationManager.Uri).Fragment.TrimStart('#');
        if (!firstRender || fragment == string.Empty)
            return;

        try
        {
            await JS.InvokeVoidAsync("scrollToElement", fragment);
        }
        catch (JSException)
        {
            // element missing, bail silently
        }
    }

    private void NavigateToApi()
    {
        var uri = $"/api/";
        // Navigates inside the app without a full reload and without replacing the history entry.
        navigationManager.NavigateTo(uri, false, false);
    }

    private async void NavigateToGtk()
    {
        await Openers.ExternalUrl("https://www.gtk.org/");
    }

    private async void NavigateToTermsOfUse()
    {
        if (OperatingSystem.IsIOS())
        // apple needs standard eula
        await Openers.ExternalUrl("https://www.apple.com/legal/internet-services/itunes/dev/stdeula/");
        else
            await Openers.ExternalUrl("https://app-vendor.example/help/licensing/");
    }

    private async void NavigateToPrivacy()
    {
        await Openers.ExternalUrl("https://app-vendor.example/privacy/");
    }


    private async Task PurchaseNow()
    {
        // The license text is refreshed whatever the outcome; the page only navigates home after a
        // successful purchase.
        bool purchaseSuccess = await userLicense.PurchaseInAppPerpetual();
        await UpdateLicenseText();

        if (purchaseSuccess) // redirect home if the purchase was success
            navigationManager.NavigateTo("/", forceLoad: false, replace: false);
    }

    private void LaunchDevtools()
    {
        // Sends an update with default arguments to the shared Devtools instance.
        DevtoolsEventArgs e = new();
        Devtools.Instance.Update(e);
    }

    private void RefreshMacCliState()
    {
        // A snapshot that the install and uninstall handlers take again after they finish.
        macCliInstalled = MacCli.IsInstalled;
        macCliStale = MacCli.IsStale;
    }

    private void UpdateCliText()
    {
        // Shows "~$ " plus the platform CLI path and "-h". When the feature is missing the text is
        // empty and the MCP texts keep their defaults.
        cliText = cliIsAvailable
            ? $"~$ {CliCommand.CliPlatformPath()} -h"
            : string.Empty;
        if (cliIsAvailable)
        {
            mcpText = CliCommand.McpConfiguration();
            mcpTomlText = CliCommand.McpConfigurationToml();
        }
    }

    /// <summary>
    /// The old message is cleared first. Any exception's message is appended to the failure text,
    /// and the state is read again whatever the outcome.
    /// </summary>
    private async Task InstallMacCli()
    {
        macCliMessage = string.Empty;
        try
        {
            bool installed = await MacCli.InstallAsync();
            macCliMessage = installed
                ? "Installed. Open a new terminal and run: welbetor -h"
                : "Installation cancelled.";
        }
        catch (Exception ex)
        {
            // authentication refused or sudo unavailable
            macCliMessage = "Could not install the command line tool. " + ex.Message;
        }
        RefreshMacCliState();
        UpdateCliText();
    }

    /// <summary>
    /// Mirrors InstallMacCli: clear the message, report removal, cancellation or the exception
    /// text, then refresh the state.
    /// </summary>
    private async Task UninstallMacCli()
    {
        macCliMessage = string.Empty;
        try
        {
            bool removed = await MacCli.UninstallAsync();
            macCliMessage = removed ? "Removed." : "Removal cancelled.";
        }
        catch (Exception ex)
        {
            macCliMessage = "Could not remove the command line tool. " + ex.Message;
        }
        RefreshMacCliState();
        UpdateCliText();
    }

}
