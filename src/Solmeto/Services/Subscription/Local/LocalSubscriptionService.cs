/*
 * Serves subscription queries from a tier read once from a JSON settings file when the public
 * constructor runs, plus a local usage counter. Every check first calls the monetization callback.
 * When it returns false, all features are granted, usage reports no limit and nothing is counted.
 * Checkout, web session and cancellation have no local implementation and always return null or
 * false.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ManagedCommon;

namespace Solmeto.Services.Subscription.Local;

/// <summary>
/// Subscription service for non-remote editions. The tier is read from a local settings file.
/// </summary>
public sealed class LocalSubscriptionService : ISubscriptionService
{
    private readonly UsageCounter _counter;
    private readonly Func<bool> _monetizationEnabled;
    /// <summary>
    /// Set once by the constructor and never reloaded, so a change to the settings file only takes
    /// effect in a new instance.
    /// </summary>
    private SubscriptionTier _cachedTier;

    public LocalSubscriptionService(Func<bool> monetizationEnabled)
        : this(monetizationEnabled, LoadTier(), new UsageCounter(string.Empty))
    {
    }

    // Testable internal constructor
    internal LocalSubscriptionService(Func<bool> monetizationEnabled, SubscriptionTier tier, UsageCounter counter)
    {
        _monetizationEnabled = monetizationEnabled;
        _cachedTier = tier;
        _counter = counter;
    }

    public Task<SubscriptionTier> GetCurrentTierAsync(CancellationToken ct = default) =>
        Task.FromResult(_cachedTier);

    public bool HasFeature(Feature feature)
    {
        // The callback is invoked on every call rather than read once, so turning monetization on
        // or off takes effect immediately.
        if (!_monetizationEnabled())
        {
            return true;
        }

        return feature switch
        {
            Feature.BasicTranslation => true,
            Feature.ExtendedTranslation => _cachedTier is SubscriptionTier.Starter or SubscriptionTier.Pro,
            Feature.TranslationHistory => _cachedTier is SubscriptionTier.Starter or SubscriptionTier.Pro,
            _ => false,
        };
    }

    public Task<UsageSummary> GetUsageSummaryAsync(CancellationToken ct = default)
    {
        if (!_monetizationEnabled())
        {
            return Task.FromResult(new UsageSummary { TranslationsToday = 0, DailyLimit = int.MaxValue });
        }

        var count = _counter.GetTodayCount();
        // Only Free gets a finite daily limit; Starter, Pro and any other tier get int.MaxValue.
        var limit = _cachedTier == SubscriptionTier.Free ? SubscriptionLimits.FreeDailyTranslations : int.MaxValue;
        return Task.FromResult(new UsageSummary { TranslationsToday = count, DailyLimit = limit });
    }

    public Task IncrementTranslationCountAsync(CancellationToken ct = default)
    {
        if (_monetizationEnabled())
        {
            _counter.Increment();
        }

        return Task.CompletedTask;
    }

    public Task<SubscriptionInfo> GetSubscriptionInfoAsync(CancellationToken ct = default) =>
        Task.FromResult(new SubscriptionInfo { Tier = _cachedTier });

    public Task<string?> CreateCheckoutSessionAsync(CancellationToken ct = default) =>
        Task.FromResult<string?>(null);

    public Task<string?> CreateWebSessionAsync(CancellationToken ct = default) =>
        Task.FromResult<string?>(null);

    public Task<bool> CancelSubscriptionAsync(CancellationToken ct = default) =>
        Task.FromResult(false);

    private static readonly string TierFilePath = Path.Combine(
        Constants.SolmetoSettingsPath(), "subscription.json");

    private sealed class SubscriptionRecord
    {
        public string Tier { get; set; } = string.Empty;
    }

    /// <summary>
    /// Falls back to Free for a missing file, unreadable or malformed JSON, a null document, or a
    /// tier name that does not parse. Matching ignores case, so "pro" yields Pro.
    /// </summary>
    private static SubscriptionTier LoadTier()
    {
        try
        {
            if (!File.Exists(TierFilePath))
            {
                return SubscriptionTier.Free;
            }

            var dto = JsonSerializer.Deserialize<SubscriptionRecord>(File.ReadAllText(TierFilePath));
            return Enum.TryParse<SubscriptionTier>(dto?.Tier, true, out var t) ? t : SubscriptionTier.Free;
        }
        catch
        {
            return SubscriptionTier.Free;
        }
    }
}
