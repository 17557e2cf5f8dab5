/*
 * Checks LocalSubscriptionService over a UsageCounter, which keeps each user's count for the day
 * as a JSON file in a folder it is given. The service takes a switch, a tier and the counter, and
 * from them decides features, the daily limit and whether increments are counted. Each test uses a
 * new temporary folder, so counts never carry over between tests.
 */
using System.Text.Json.Nodes;
using Solmeto.Services.Subscription;
using Solmeto.Services.Subscription.Local;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// The local side of plans: the plan service App uses when no remote token is stored.
/// </summary>
public class LocalPlanTests
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder on each call.
    /// </summary>
    private static string NewFolder() => Directory.CreateTempSubdirectory("usage-").FullName;

    [Fact]
    public async Task FreeDailyLimitIsReachedAfterTwentyTranslations()
    {
        var service = new LocalSubscriptionService(() => true, SubscriptionTier.Free, new UsageCounter("user-1", NewFolder()));
        Assert.False(service.HasFeature(Feature.ExtendedTranslation));

        // Nineteen increments stay under the limit; the twentieth reaches 20, and the limit counts
        // as reached once the count equals it.
        for (var i = 0; i < 19; i++)
        {
            await service.IncrementTranslationCountAsync();
        }

        Assert.False((await service.GetUsageSummaryAsync()).IsOverLimit);
        await service.IncrementTranslationCountAsync();
        var summary = await service.GetUsageSummaryAsync();
        Assert.Equal(20, summary.TranslationsToday);
        Assert.True(summary.IsOverLimit);
    }

    [Fact]
    public void UsageIsCountedPerUserAndPerDay()
    {
        var folder = NewFolder();
        var first = new UsageCounter("user-1", folder);
        first.Increment();
        first.Increment();
        // Two users share one folder yet each reads back only its own count, and new counters for
        // the same user see what earlier ones wrote.
        new UsageCounter("user-2", folder).Increment();

        Assert.Equal(2, new UsageCounter("user-1", folder).GetTodayCount());
        Assert.Equal(1, new UsageCounter("user-2", folder).GetTodayCount());

        // Backdating the Date field in every file makes the stored counts belong to another day.
        foreach (var file in Directory.GetFiles(folder))
        {
            var record = JsonNode.Parse(File.ReadAllText(file))!;
            record["Date"] = "2000-01-01";
            File.WriteAllText(file, record.ToJsonString());
        }

        // A count from an earlier day reads as zero, and the next increment starts again from one.
        Assert.Equal(0, first.GetTodayCount());
        first.Increment();
        Assert.Equal(1, first.GetTodayCount());
    }

    [Fact]
    public async Task MonetizationOffIsUnlimitedWithEveryFeature()
    {
        var counter = new UsageCounter("user-1", NewFolder());
        // With the switch returning false the Free tier stops mattering.
        var service = new LocalSubscriptionService(() => false, SubscriptionTier.Free, counter);

        await service.IncrementTranslationCountAsync();

        Assert.False((await service.GetUsageSummaryAsync()).IsOverLimit);
        // The increment above was not recorded at all, and the limit is never reached.
        Assert.Equal(0, counter.GetTodayCount());
        Assert.True(service.HasFeature(Feature.ExtendedTranslation));
    }
}
