using Solmeto.Services.Auth.Remote;
using Solmeto.Services.Config;
using Solmeto.Services.Subscription;
using Solmeto.Services.Subscription.Remote;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// The remote plan state App builds once a token is stored, the account pane's upgrade check, and
/// the remote config flag.
/// </summary>
public class PlanTests
{
    [Fact]
    public async Task FreePlanCountsUsageThenTierEventAndUpgradeCheckSeePro()
    {
        var email = await RemoteAuthTests.SignInNewUserAsync();
        var service = new StripeSubscriptionService(() => true);

        Assert.Equal(SubscriptionTier.Free, (await service.GetSubscriptionInfoAsync()).Tier);
        Assert.False(service.HasFeature(Feature.ExtendedTranslation));
        Assert.False(await CheckoutCoordinator.IsUpgradedAsync(service));
        await service.IncrementTranslationCountAsync();
        await service.IncrementTranslationCountAsync();
        var usage = await service.GetUsageSummaryAsync();
        Assert.Equal(2, usage.TranslationsToday);
        // The remote usage summary reports the same daily limit as the shared constant.
        Assert.Equal(SubscriptionLimits.FreeDailyTranslations, usage.DailyLimit);

        // RunContinuationsAsynchronously keeps TrySetResult in the monitor's callback from running
        // the test's continuation on the callback's thread.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Tiers other than "Pro" are ignored, so only the switch to Pro completes the task.
        using var monitor = new SubscriptionEventMonitor(tier =>
        {
            if (tier == "Pro")
            {
                received.TrySetResult(tier);
            }

            return Task.CompletedTask;
        });

        // The stream connects in the background; the tier is switched until an event arrives.
        for (var i = 0; i < 40 && !received.Task.IsCompleted; i++)
        {
            // Setting Free then Pro on every pass makes a fresh change to Pro each round; 40
            // rounds of up to 250 ms give the stream roughly ten seconds to connect.
            TestEnvironment.Server.SetTier(email, "Free");
            TestEnvironment.Server.SetTier(email, "Pro");
            await Task.WhenAny(received.Task, Task.Delay(250));
        }

        // WaitAsync throws after one second if the loop ended with no event, which fails the test.
        Assert.Equal("Pro", await received.Task.WaitAsync(TimeSpan.FromSeconds(1)));
        Assert.True(await CheckoutCoordinator.IsUpgradedAsync(service));
        Assert.True(service.HasFeature(Feature.ExtendedTranslation));
        RemoteAuthService.ClearAll();
    }

    [Fact]
    public async Task RevokedTokenRaisesTokenRejected()
    {
        await RemoteAuthTests.SignInNewUserAsync();
        var service = new StripeSubscriptionService(() => true);
        var rejected = false;
        service.TokenRejected += () => rejected = true;
        // Logging out through a separate RemoteAuthService instance, then invalidating the cache
        // so the next call reaches the server, must raise TokenRejected.
        await new RemoteAuthService().LogoutAsync();
        service.InvalidateCache();
        await service.GetSubscriptionInfoAsync();
        Assert.True(rejected);
        RemoteAuthService.ClearAll();
    }

    [Fact]
    public async Task ConfigFlagIsFetchedAndCached()
    {
        var fetched = await AppConfigService.FetchAsync();
        Assert.True(fetched!.MonetizationEnabled);
        AppConfigService.SaveCache(fetched);
        Assert.True(AppConfigService.LoadCached().MonetizationEnabled);
    }

    [Fact]
    public async Task NonBooleanFlagGivesNullAndMissingCacheGivesTheDefault()
    {
        // A value that is not a boolean makes FetchAsync return null; the finally block puts
        // "true" back so later tests still see monetization on.
        TestEnvironment.Server.Settings["MonetizationEnabled"] = "maybe";
        try
        {
            Assert.Null(await AppConfigService.FetchAsync());
        }
        finally
        {
            TestEnvironment.Server.Settings["MonetizationEnabled"] = "true";
        }

        File.Delete(Path.Combine(ManagedCommon.Constants.SolmetoSettingsPath(), "config.json"));
        // Assert.Same checks that the very AppConfig.Default instance comes back when config.json
        // is gone.
        Assert.Same(AppConfig.Default, AppConfigService.LoadCached());
    }
}
