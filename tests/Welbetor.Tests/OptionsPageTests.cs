#pragma warning disable CA1416 // the Cocoa platform services, which run here on the stand-ins
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Welbetor.Cocoa.Xplat;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using Welbetor.ViewModels;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// The options page in the layout it renders in, with the services the app's AppDelegate registers
/// for it: the Cocoa licence, platform and theme, and the view models it injects.
/// </summary>
public class OptionsPageTests
{
    [Fact]
    public async Task StartingTheTrialRaisesTheLevelForFourteenDaysAndIsOfferedOnce()
    {
        using LicenceTests.FreshLicence fresh = new();
        using BunitContext context = new();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddSingleton<FeedbackForm>();
        context.Services.AddSingleton<LicenseValidationForm>();
        context.Services.AddSingleton<Menu>();
        context.Services.AddSingleton<Projects>();
        context.Services.AddSingleton<IThemeProvider, ThemeProvider>();
        context.Services.AddSingleton<IPlatform, Platform>();
        context.Services.AddSingleton<IUserLicense, UserLicense>();
        IUserLicense license = context.Services.GetRequiredService<IUserLicense>();

        IRenderedComponent<MainLayout> layout = context.Render<MainLayout>(parameters => parameters.Add<Pages.Options>(l => l.Body));
        IRenderedComponent<Pages.Options> page = layout.FindComponent<Pages.Options>();
        page.WaitForAssertion(() => Assert.Contains("Start WelbeTor Pro Trial", page.Markup));
        Assert.Equal(UserLicenseLevel.Free, await license.GetLevel());
        Assert.False(license.Supports(AppFeature.CrawlHeaders));

        page.FindAll("button").Single(button => button.TextContent == "Start Trial").Click();

        page.WaitForAssertion(() => Assert.Contains("(14 days remain)", page.Markup));
        Assert.DoesNotContain("Start WelbeTor Pro Trial", page.Markup);
        Assert.Equal(UserLicenseLevel.Trial, await license.GetLevel());
        Assert.True(license.Supports(AppFeature.CrawlHeaders));
        Assert.Equal(14u, LocalLicense.TrialDaysLeft);

        // Shown again, the page offers the trial no more, and a licence made afresh (as at the next
        // start of the program) reads the trial back.
        IRenderedComponent<Pages.Options> again = context.Render<MainLayout>(parameters => parameters.Add<Pages.Options>(l => l.Body)).FindComponent<Pages.Options>();
        again.WaitForAssertion(() => Assert.Contains("(14 days remain)", again.Markup));
        Assert.DoesNotContain("Start Trial", again.Markup);
        Assert.Equal(UserLicenseLevel.Trial, await new UserLicense().GetLevel());
    }
}
