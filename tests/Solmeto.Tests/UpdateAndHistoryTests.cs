/*
 * Checks the static UpdateCheckService against the server's LatestVersion, set to "99.0.0" by
 * TestEnvironment, and RemoteHistoryService sending a recorded entry for a signed-in user. The
 * update service keeps its state in static members and an event, and the server and the settings
 * file are shared by every test. Tests that change either put it back in a finally block, and they
 * run one at a time.
 */
using Microsoft.PowerToys.Settings.UI.Library;
using Solmeto.Services;
using Solmeto.Services.Auth.Remote;
using Solmeto.Services.History;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// The update check behind the settings banner, and history sync.
/// </summary>
public class UpdateAndHistoryTests
{
    [Fact]
    public async Task NewerVersionIsOfferedAndOnlyTheManualCheckOffersADismissedOne()
    {
        var raised = 0;
        Action onAvailable = () => raised++;
        // The event is static, so the handler is removed in the finally block to keep it out of
        // other tests.
        UpdateCheckService.UpdateAvailable += onAvailable;
        try
        {
            await UpdateCheckService.CheckAsync(isManualCheck: true);
            Assert.Equal("99.0.0", UpdateCheckService.AvailableUpdate!.Version);
            Assert.Equal(1, raised);

            // Once dismissed, an automatic check clears AvailableUpdate and raises nothing, while
            // a manual check offers the same version again and raises a second time.
            UpdateCheckService.DismissCurrentUpdate();
            await UpdateCheckService.CheckAsync(isManualCheck: false);
            Assert.Null(UpdateCheckService.AvailableUpdate);
            await UpdateCheckService.CheckAsync(isManualCheck: true);
            Assert.Equal("99.0.0", UpdateCheckService.AvailableUpdate!.Version);
            Assert.Equal(2, raised);
        }
        finally
        {
            UpdateCheckService.UpdateAvailable -= onAvailable;
        }
    }

    [Fact]
    public async Task AutomaticCheckWithAutoCheckUpdatesOffAsksNothing()
    {
        var utils = SettingsUtils.Default;
        var settings = utils.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto));
        settings.Properties.AutoCheckUpdates = false;
        settings.Save(utils);
        // Raising the server to 100.0.0 makes an offer that was never dismissed, so the silence
        // below comes only from the saved AutoCheckUpdates setting.
        TestEnvironment.Server.Settings["LatestVersion"] = "100.0.0";
        try
        {
            var raised = false;
            Action onAvailable = () => raised = true;
            UpdateCheckService.UpdateAvailable += onAvailable;
            await UpdateCheckService.CheckAsync(isManualCheck: false);
            UpdateCheckService.UpdateAvailable -= onAvailable;
            Assert.False(raised);
        }
        finally
        {
            TestEnvironment.Server.Settings["LatestVersion"] = "99.0.0";
            settings.Properties.AutoCheckUpdates = true;
            settings.Save(utils);
        }
    }

    [Fact]
    public async Task RecordedTranslationReachesTheServerWhenSignedIn()
    {
        var email = await RemoteAuthTests.SignInNewUserAsync();
        var history = new RemoteHistoryService();

        // Record is not awaited, so the loop polls up to 40 times at 50 ms, about two seconds,
        // until the server holds the entry.
        history.Record(new TranslationHistoryEntry { SourceText = "guten Morgen", TranslatedText = "good morning", TargetLanguage = "en" });
        for (var i = 0; i < 40 && TestEnvironment.Server.HistoryOf(email).Count == 0; i++)
        {
            await Task.Delay(50);
        }

        // Exactly one entry, with the recorded source text, has reached the signed-in user's
        // history.
        Assert.Equal(["guten Morgen"], TestEnvironment.Server.HistoryOf(email));
    }
}
