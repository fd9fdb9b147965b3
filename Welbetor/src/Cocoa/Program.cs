using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using System.Linq;

using AppKit;
using Foundation;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Welbetor.Cli;
using Welbetor.Utils;
using Welbetor.Cocoa.Xplat;

namespace Welbetor.Cocoa;

// One process, two personalities: the AppKit app, or the command-line dispatcher when the
// first argument is a command.
[SupportedOSPlatform("macos13.0")]
internal static class Program
{
    private static readonly string HomeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    internal static readonly string ApplicationSupportDirectory = Path.Combine(HomeDirectory, "Library", "Application Support", "WelbeTor");
    internal static readonly string CacheDirectory = Path.Combine(HomeDirectory, "Library", "Caches", "WelbeTor");
    /// <summary>
    /// The lock file sits in the documents directory, so the app and command-line runs on the same
    /// data compete for the same lock.
    /// </summary>
    private static readonly string LockPath = Path.Combine(DocumentsDirectory, ".lock");

    /// <summary>
    /// Kept in a static field and never disposed, so the exclusive handle, and with it the lock,
    /// lasts until the process exits.
    /// </summary>
    private static FileStream? instanceLock;

    private static string DocumentsDirectory => Settings.ApplicationDocumentsDirectory;

    // The Blazor host page, wwwroot/index.html inside the bundle's resources.
    internal static string HostPagePath
    {
        get
        {
            string? resources = NSBundle.MainBundle.ResourcePath;

            if (string.IsNullOrEmpty(resources))
            {
                throw new InvalidOperationException(
                    "WelbeTor must run from its .app bundle: NSBundle.MainBundle has no ResourcePath.");
            }

            return Path.Combine(resources, "wwwroot", "index.html");
        }
    }

    private static int Main(string[] args)
    {
        // Code page encodings are registered process-wide before any page is read.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        InitializeEnvironment();

        // An argument starting with "--" is treated as an app option and launches the window.
        // Anything else is a command for the dispatcher.
        if (args.Length > 0 && !args[0].StartsWith("--"))
        {
            bool help = args.Any(_ => _ == "-h" || _ == "--help");

            // A command that writes the database takes the same single-instance lock as the app;
            // --help is excepted because it prints its usage rather than executing it.
            if (!help && DatabaseWriteLock.WriteVerbs.Contains(args[0]) && !TryAcquireInstanceLock())
            {
                Console.Error.WriteLine(DatabaseWriteLock.Refusal(true, true,
                    "to " + args[0] + " from the command line"));
                // Exit code 7 means another instance holds the lock. The app refusal below uses
                // the same code.
                return ExitCodes.AlreadyRunning;
            }

            // The licence and the network status the command line reads are the host's, as the app registers them.
            ServiceHelper.Default = new ServiceHelper(new ServiceCollection().AddSingleton<IUserLicense, UserLicense>().AddSingleton<INetworkStatus, NetworkStatus>().BuildServiceProvider());

            // Commands that do not write the database run without the lock, so they can run beside
            // a live app.
            return Dispatcher.RunAsync(args, new RenderGetDependencies(), new RG(), new KeychainSecretVault()).GetAwaiter().GetResult();
        }

        if (!TryAcquireInstanceLock())
        {
            Console.Error.WriteLine("WelbeTor is already running. Check for MCP/CLI crawling activity.");
            Console.Error.Flush();
            return ExitCodes.AlreadyRunning;
        }

        NSApplication.Init();
        NSApplication.SharedApplication.Delegate = new AppDelegate();
        // NSApplication.Main runs until the app quits. The return after it is reached only at
        // exit.
        NSApplication.Main(args);

        return ExitCodes.Success;
    }

    // The single-instance gate for the database: held for the whole lifetime of the process, so
    // a second concurrent instance refuses rather than racing the first.
    private static bool TryAcquireInstanceLock()
    {
        try
        {
            Directory.CreateDirectory(DocumentsDirectory);
            // FileShare.None makes the open fail with an IOException while another process holds
            // the file, which the catch turns into false.
            instanceLock = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    // Before anything a crawl touches: the directories the app reads and writes, with the
    // Playwright browsers pinned to them. An existing directory is left exactly as it is.
    private static void InitializeEnvironment()
    {
        // Diagnostics are only warned about, never disabled, since this check runs inside the
        // already-started runtime.
        string? diagnostics = Environment.GetEnvironmentVariable("DOTNET_EnableDiagnostics");

        if (diagnostics != "0")
        {
            Console.Error.WriteLine(
                "[WelbeTor] WARNING runtime diagnostics not disabled at launch (DOTNET_EnableDiagnostics=" +
                (diagnostics ?? "<unset>") + ")");
        }

        // An inherited driver search path or node setting would drag a foreign Playwright driver
        // or node configuration into this process; they are cleared.
        foreach (string PlaywrightEnvironmentVariable in new[] {
            "PLAYWRIGHT_DRIVER_SEARCH_PATH",
            "PLAYWRIGHT_NODEJS_PATH",
            "NODE_OPTIONS",
            "NODE_PATH"
        })
        {
            Environment.SetEnvironmentVariable(PlaywrightEnvironmentVariable, null);
        }

        string[] preCreatedDirectories =
        [
            ApplicationSupportDirectory,
            RG.PlaywrightUserPath,
            RG.PlaywrightUserBrowsersPath,
            DocumentsDirectory,
            CacheDirectory
        ];

        foreach (string directory in preCreatedDirectories)
        {
            Directory.CreateDirectory(directory);
        }

        // Set after the directories exist, so Playwright looks for browsers only in the app's own
        // folder.
        Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", RG.PlaywrightUserBrowsersPath);
    }
}
