using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;

namespace Welbetor.Tests;

/// <summary>
/// A page as the window shows it: at its route, inside the app's layout (MainLayout, with the
/// overlay and GlobalError the pages reach through it), with the services AppDelegate registers:
/// its view models and forms as singletons, and for the macOS host's platform services the
/// stand-ins of TestServices (a free licence, the network up, a browser), the host's fixed
/// platform answers, and a save dialogue that answers as the save panel stand-in does: the
/// proposed name in the user's folder, here <see cref="Saved"/>. ServiceHelper.Default is this
/// container while the window is open, as the app sets it.
/// </summary>
internal sealed class AppWindow : IDisposable
{
    private readonly ServiceHelper? previous = ServiceHelper.Default;

    public AppWindow()
    {
        IServiceCollection services = Context.Services;
        TestServices.AddViewModels(services);
        TestServices.AddPlatform(services);
        services.AddSingleton<IPlatform, ApplePlatform>();
        services.AddSingleton<IFileSaveDialogue>(new SaveDialogue(Saved));
        // Focus and the page's own script functions have no browser here; they answer nothing.
        Context.JSInterop.Mode = JSRuntimeMode.Loose;
        ServiceHelper.Default = new ServiceHelper(Context.Services);
    }

    public BunitContext Context { get; } = new();

    /// <summary>Where the save dialogue puts what the user saves.</summary>
    public string Saved { get; } = Directory.CreateTempSubdirectory("welbetor-saved-").FullName;

    public NavigationManager Navigation => Context.Services.GetRequiredService<NavigationManager>();

    /// <summary>Opens the route and renders the page there, in the layout.</summary>
    public IRenderedComponent<MainLayout> Open<TPage>(string route, params (string Name, object Value)[] parameters)
        where TPage : IComponent
    {
        Navigation.NavigateTo(route);
        return Context.Render<MainLayout>(layout => layout.Add(l => l.Body, (RenderFragment)(builder =>
        {
            builder.OpenComponent<TPage>(0);
            foreach ((string name, object value) in parameters)
            {
                builder.AddComponentParameter(1, name, value);
            }
            builder.CloseComponent();
        })));
    }

    public void Dispose()
    {
        Context.Dispose();
        ServiceHelper.Default = previous;
        Directory.Delete(Saved, true);
    }

    /// <summary>The Mac host's answers (Cocoa/Xplat/Platform.cs).</summary>
    private sealed class ApplePlatform : IPlatform
    {
        public PlatformGroup GetPlatformGroup() => PlatformGroup.Apple;
        public PluginBridgeGate GetPluginBridgeGate() => PluginBridgeGate.WebKit;
    }

    /// <summary>
    /// The host's dialogue (Cocoa/Xplat/FileSaveDialogue.cs) with the save panel stand-in's user:
    /// the timestamped name it proposes, accepted in the folder.
    /// </summary>
    private sealed class SaveDialogue(string folder) : IFileSaveDialogue
    {
        public Task<bool> Save(string infile)
        {
            if (!File.Exists(infile))
            {
                return Task.FromResult(false);
            }
            string filename = "welbetor." + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(infile);
            File.Copy(infile, Path.Combine(folder, filename), overwrite: true);
            return Task.FromResult(true);
        }
    }
}
