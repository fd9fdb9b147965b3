/*
 * Declares app-wide enums for platform group, feature flags, crawl threading, external page and
 * asset handling, selectors, sales channel and licensing. It also declares interfaces for platform
 * services: render dependencies, network checks, HTTP handlers, opening a browser, window setup,
 * secret storage, theme and saving files. The interfaces hold signatures only and declare no
 * shared state or call order.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Welbetor.Utils;

public enum PlatformGroup
{
    Undefined,
    Desktop,
    Mobile,
    Apple,
}

/// <summary>
/// JavascriptRendering is the first member and so value 0, the default for an unset AppFeature,
/// since this enum has no Unknown or Undefined member.
/// </summary>
public enum AppFeature
{
    JavascriptRendering,
    CrawlHeaders,
    CrawlDisallows,
    TurboThreads,
    UrlRewrites,
    FollowRelNoFollow,
    IndexMetaNoRobots,
    JavascriptOption,
    TurboThreadsOption,
    UpgradeNag,
    InAppLicensing,
    ProTrial,
    CommandLine,
    DeveloperTools,
    LicenseValidation,
    CrawlHeadersOption,
    CrawlDisallowsOption,
    CrawlOverridesOption,
}

public enum ProjectCrawlThreadModel
{
    Unknown,
    Single,
    Gentle,
    Standard,
    Turbo,
}

public enum ProjectExternalPageHandling
{
    Unknown,
    Ignore,
    NoRobots,
    Get,
}

/// <summary>
/// The first four members match ProjectExternalPageHandling in name and order, and so in value,
/// from Unknown 0 to Get 3; GetPlus adds value 4.
/// </summary>
public enum ProjectAssetHandling
{
    Unknown,
    Ignore,
    NoRobots,
    Get,
    GetPlus,
}

/// <summary>
/// Members match ScraperQueryType in name and order, so casting one to the other by value maps each
/// member to its namesake while the two lists stay in step.
/// </summary>
public enum SelectorType
{
    Regex,
    Xpath,
    Css
}

public enum SelectorCaptureType
{
    Text,
    Html
}

public interface IRenderGetDependencies
{
    bool Installable();
    bool Installed();
    Task<bool> Install();
    Task<bool> Uninstall();
}

public interface INetworkStatus
{
    Task<bool> HasInternet();
}

public interface IHttpHandler
{
    HttpMessageHandler GetMessageHandler();
}

public interface IOpenInBrowser
{
    Task Open(Uri uri);
}

public interface IWindowInitiator
{
    void Init();
}

public enum SalesChannel
{
    None,
    Store,
    Direct,
    Packaged,
    Free,
}

/// <summary>
/// Values rise from Free to Professional in declaration order, so inserting a member renumbers
/// those after it. Free, Community and IntroductoryFree are unpaid; from Plus on, a level
/// unlocks the paid tier, and a running trial counts as one.
/// </summary>
public enum UserLicenseLevel
{
    Undefined,
    Free,
    Community,
    IntroductoryFree,
    Plus,
    Trial,
    Standard,
    Pro,
    Professional,
}

public enum UserLicenseEdition
{
    Undefined,
    Mobile,
    Desktop,
    ValueAdd,
}

/// <summary>
/// None is declared last with value 6, so the zero default of an unset origin is Undefined, not
/// None.
/// </summary>
public enum UserLicenseOrigin
{
    Undefined,
    Local,
    MicrosoftStore,
    GooglePlay,
    AppleAppStore,
    StoreAssisted,
    None,
}

public interface IPlatform
{
    PlatformGroup GetPlatformGroup();
    PluginBridgeGate GetPluginBridgeGate();
}

public enum PluginBridgeGate
{
    None,
    Native,
    PageScript,
    WebKit,
}

/// <summary>
/// Read returns the secrets as one string and Write takes them as one string, reporting success
/// through its bool result.
/// </summary>
public interface ISecretVault
{
    bool IsProtected { get; }
    string Read();
    string Version { get; }
    bool Write(string secrets);
}

public interface IThemeProvider
{
    event EventHandler SystemThemeChanged;
    bool GetSystemThemeIsDark();
}

public interface IFileSaveDialogue
{
    Task<bool> Save(string sourceFilePath);
}
