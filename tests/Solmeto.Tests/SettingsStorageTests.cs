/*
 * Round-trips SolmetoSettings through SettingsUtils.Default, which stores them in Solmeto.json
 * under the Solmeto settings folder. Each test deletes that file when done, so the next one starts
 * from defaults.
 */
using ManagedCommon;
using Microsoft.PowerToys.Settings.UI.Library;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// The settings window's storage, read back as App, the tray and the overlay read it.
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
        // Saving and then reading through a fresh GetSettingsOrDefault call shows the value came
        // from the file.
        settings.Save(utils);

        Assert.Equal("Ctrl + Alt + T", utils.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto)).Properties.ActivationShortcut);
        File.Delete(SettingsFile);
    }

    [Fact]
    public void MissingOrCorruptFileGivesTheDefaultShortcut()
    {
        File.Delete(SettingsFile);
        Assert.Equal("Win + Shift + G", SettingsUtils.Default.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto)).Properties.ActivationShortcut);

        // The folder may not exist yet when no save has run, so it is created before the corrupt
        // file is written.
        Directory.CreateDirectory(Constants.SolmetoSettingsPath());
        // Unparseable content falls back to the same default shortcut as a missing file.
        File.WriteAllText(SettingsFile, "{ not json");
        Assert.Equal("Win + Shift + G", SettingsUtils.Default.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto)).Properties.ActivationShortcut);
        File.Delete(SettingsFile);
    }
}
