using System.Text.Json;
using Welbetor.Cli;
using Welbetor.Utils;
using Xunit;

namespace Welbetor.Tests;

/// <summary>
/// The licence rules as the program keeps them: the trial (once, for fourteen days), the
/// validation of a licence code against the embedded public key, and what each level allows on
/// each sales channel. Every test starts as a fresh install does, with no licence files.
/// </summary>
public class LicenceTests
{
    /// <summary>
    /// The licence files removed, as on a machine where the program never ran, and removed again
    /// at the end so no other test finds a trial.
    /// </summary>
    internal sealed class FreshLicence : IDisposable
    {
        public static string ValidationFile => Path.Combine(Settings.ApplicationLocalApplicationData, "validation.json");
        private static string InstallFile => Path.Combine(Settings.ApplicationLocalApplicationData, "install.txt");

        public FreshLicence() => Clear();

        public void Dispose() => Clear();

        private static void Clear()
        {
            File.Delete(ValidationFile);
            File.Delete(InstallFile);
            LocalLicense.Reset();
        }
    }

    [Fact]
    public void TrialStartsOnceAndRaisesTheLevelForFourteenDays()
    {
        using FreshLicence fresh = new();
        Assert.Equal(UserLicenseLevel.Free, LocalLicense.Level);
        Assert.Null(LocalLicense.TrialStartedOn);
        Assert.Equal(0u, LocalLicense.TrialDaysLeft);

        Assert.True(LocalLicense.StartTrial());
        Assert.Equal(UserLicenseLevel.Trial, LocalLicense.Level);
        Assert.Equal(14u, LocalLicense.TrialDaysLeft);
        DateTimeOffset started = LocalLicense.TrialStartedOn!.Value;

        // Once used, a trial is not started again and its start does not move.
        Assert.False(LocalLicense.StartTrial());
        LocalLicense.Reset();
        Assert.Equal(started, LocalLicense.TrialStartedOn);

        // Fourteen days on (the start kept in the validation file put back by as much), the level
        // falls to Free, and the trial still can't be started again.
        LocalJsonValidation validation = JsonSerializer.Deserialize(File.ReadAllText(FreshLicence.ValidationFile), LocalJsonValidationContext.Default.LocalJsonValidation)!;
        validation.TrialStartedOn = started - TimeSpan.FromDays(14) - TimeSpan.FromMinutes(1);
        File.WriteAllText(FreshLicence.ValidationFile, JsonSerializer.Serialize(validation, LocalJsonValidationContext.Default.LocalJsonValidation));
        LocalLicense.Reset();
        Assert.Equal(UserLicenseLevel.Free, LocalLicense.Level);
        Assert.Equal(0u, LocalLicense.TrialDaysLeft);
        Assert.False(LocalLicense.StartTrial());
        Assert.Equal(UserLicenseLevel.Free, LocalLicense.Level);
    }

    [Fact]
    public async Task ValidateRefusesAWrongCodeWithExitNineAndWritesNothing()
    {
        using FreshLicence fresh = new();
        Assert.Equal(UserLicenseLevel.Free, LocalLicense.Level);
        string before = File.ReadAllText(FreshLicence.ValidationFile);

        // A code in the accepted scheme whose signature is not the maker's for this email.
        string wrong = "2.x/" + Convert.ToHexString(new byte[256]).ToLowerInvariant();
        var (exit, _, error) = await TestCli.Run("validate", "--email", "jules@example.com", "--message", wrong);
        Assert.Equal(ExitCodes.ValidateError, exit);
        Assert.Contains("could not be validated", error);
        Assert.Equal(before, File.ReadAllText(FreshLicence.ValidationFile));
        LocalLicense.Reset();
        Assert.Equal(UserLicenseLevel.Free, LocalLicense.Level);
        Assert.Equal(string.Empty, LocalLicense.Email);

        // Written into the validation file by hand, the same code raises nothing: the stored code
        // is checked against the key again whenever the licence is read.
        File.WriteAllText(FreshLicence.ValidationFile, JsonSerializer.Serialize(
            new LocalJsonValidation { Email = "jules@example.com", CompoundMessage = wrong },
            LocalJsonValidationContext.Default.LocalJsonValidation));
        LocalLicense.Reset();
        Assert.Equal(UserLicenseLevel.Free, LocalLicense.Level);
        Assert.Equal(string.Empty, LocalLicense.Email);
    }

    [Fact]
    public void FeaturesFollowTheLevelAndTheSalesChannel()
    {
        // Sold directly: the paid crawl options wait for a paid level or a running trial; the
        // JavaScript rendering also for a renderer.
        Assert.False(FeaturePolicy.Supports(AppFeature.CrawlHeaders, UserLicenseLevel.Free, true, SalesChannel.Direct));
        Assert.False(FeaturePolicy.Supports(AppFeature.TurboThreads, UserLicenseLevel.IntroductoryFree, true, SalesChannel.Direct));
        Assert.True(FeaturePolicy.Supports(AppFeature.CrawlHeaders, UserLicenseLevel.Trial, true, SalesChannel.Direct));
        Assert.True(FeaturePolicy.Supports(AppFeature.JavascriptRendering, UserLicenseLevel.Standard, true, SalesChannel.Direct));
        Assert.False(FeaturePolicy.Supports(AppFeature.JavascriptRendering, UserLicenseLevel.Standard, false, SalesChannel.Direct));
        Assert.True(FeaturePolicy.Supports(AppFeature.UrlRewrites, UserLicenseLevel.Free, false, SalesChannel.Direct));
        Assert.True(FeaturePolicy.Supports(AppFeature.ProTrial, UserLicenseLevel.Free, false, SalesChannel.Direct));

        // Through a store, Plus unlocks the paid options but not the JavaScript rendering, and
        // there is no trial to start and no code to validate.
        Assert.True(FeaturePolicy.Supports(AppFeature.TurboThreadsOption, UserLicenseLevel.Plus, true, SalesChannel.Store));
        Assert.False(FeaturePolicy.Supports(AppFeature.TurboThreadsOption, UserLicenseLevel.Free, true, SalesChannel.Store));
        Assert.False(FeaturePolicy.Supports(AppFeature.JavascriptRendering, UserLicenseLevel.Plus, true, SalesChannel.Store));
        Assert.False(FeaturePolicy.Supports(AppFeature.ProTrial, UserLicenseLevel.Free, true, SalesChannel.Store));
        Assert.False(FeaturePolicy.Supports(AppFeature.LicenseValidation, UserLicenseLevel.Free, true, SalesChannel.Store));

        // The free edition unlocks nothing, whatever level is stored.
        Assert.False(FeaturePolicy.Supports(AppFeature.CrawlHeaders, UserLicenseLevel.Professional, true, SalesChannel.Free));
        Assert.False(FeaturePolicy.Supports(AppFeature.IndexMetaNoRobots, UserLicenseLevel.Professional, true, SalesChannel.Free));
    }
}
