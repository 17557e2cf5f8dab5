using ManagedCommon;
using Microsoft.PowerToys.Settings.UI.Library;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// Job 7: the settings window's storage, read back as App, the tray and the overlay read it.
/// </summary>
public class SettingsStorageTests
{
    private static string SettingsFile => Path.Combine(Constants.SolmetoSettingsPath(), "Solmeto.json");

    [Fact]
    public void SavedSettingsReadBackTheSame()
    {
        var utils = SettingsUtils.Default;
        var settings = utils.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto));
        settings.Properties.ActivationShortcut = "Ctrl + Alt + T";
        settings.Properties.TargetTranslationLanguage = "de";
        settings.Properties.StillImageModeEnabled = true;
        settings.Properties.OverlayDismissTimeoutSeconds = 12;
        settings.Properties.AutoCheckUpdates = false;
        settings.Save(utils);

        var read = utils.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto)).Properties;
        Assert.Equal("Ctrl + Alt + T", read.ActivationShortcut);
        Assert.Equal("de", read.TargetTranslationLanguage);
        Assert.True(read.StillImageModeEnabled);
        Assert.Equal(12, read.OverlayDismissTimeoutSeconds);
        Assert.False(read.AutoCheckUpdates);

        File.Delete(SettingsFile);
    }

    [Fact]
    public void MissingOrCorruptFileGivesTheDefaults()
    {
        File.Delete(SettingsFile);
        var missing = SettingsUtils.Default.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto)).Properties;

        Directory.CreateDirectory(Constants.SolmetoSettingsPath());
        File.WriteAllText(SettingsFile, "{ not json");
        var corrupt = SettingsUtils.Default.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto)).Properties;
        File.Delete(SettingsFile);

        foreach (var p in new[] { missing, corrupt })
        {
            Assert.Equal("Win + Shift + G", p.ActivationShortcut);
            Assert.Equal("en", p.TargetTranslationLanguage);
            Assert.Equal(30, p.OverlayDismissTimeoutSeconds);
            Assert.Equal("System", p.AppTheme);
            Assert.True(p.TranslationEnabled);
            Assert.True(p.AutoCheckUpdates);
            Assert.False(p.OnboardingGuideShown);
        }
    }
}
