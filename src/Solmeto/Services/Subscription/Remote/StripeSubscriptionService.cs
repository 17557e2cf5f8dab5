/*
 * Answers subscription and usage queries from an HTTP API, sending the stored bearer token with
 * each request. Subscription info is cached for five minutes behind a semaphore, so concurrent
 * callers share one fetch. Usage is cached for thirty seconds and is refreshed either by a usage
 * fetch or by the body returned from an increment. HasFeature is synchronous and reads only the
 * cached subscription, so it reflects the tier from the most recent successful
 * GetSubscriptionInfoAsync. A 401 on the subscription fetch raises TokenRejected. Network and
 * parse failures are logged and become null, false or fallback values, while cancellation
 * propagates to the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Solmeto.Services.Auth.Remote;
using Solmeto.Services.Subscription;
using Logger = ManagedCommon.Logger;

namespace Solmeto.Services.Subscription.Remote;

/// <summary>
/// Subscription and usage tracking via the Glean API.
/// Falls back to Tier=Free if no token is stored or no subscription could be fetched yet.
/// </summary>
public sealed class StripeSubscriptionService : ISubscriptionService
{
    // Single HTTP client for the app lifetime (avoids socket exhaustion).
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Lets response fields match DTO properties regardless of case, so "tier" fills Tier.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan UsageCacheTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Kept after expiry or invalidation; only a successful fetch replaces it, so it can still
    /// serve as a fallback after a failed refresh.
    /// </summary>
    private SubscriptionInfo? _cached;
    private DateTimeOffset _cacheExpiry = DateTimeOffset.MinValue;
    /// <summary>
    /// Allows one subscription fetch at a time, so a burst of callers arriving after expiry
    /// triggers a single request.
    /// </summary>
    private readonly SemaphoreSlim _fetchLock = new(1, 1);
    private readonly Func<bool> _monetizationEnabled;

    private UsageApiSummary? _usageCache;
    private DateTimeOffset _usageCacheExpiry = DateTimeOffset.MinValue;

    /// <summary>
    /// Raised from FetchFromApiAsync when the subscription endpoint answers 401. Handlers run
    /// synchronously before null is returned.
    /// </summary>
    internal event Action? TokenRejected;

    public StripeSubscriptionService(Func<bool> monetizationEnabled)
    {
        _monetizationEnabled = monetizationEnabled;
    }

    public async Task<SubscriptionTier> GetCurrentTierAsync(CancellationToken ct = default)
    {
        var info = await GetSubscriptionInfoAsync(ct);
        return info.Tier;
    }

    public async Task<UsageSummary> GetUsageSummaryAsync(CancellationToken ct = default)
    {
        if (!_monetizationEnabled())
        {
            return new UsageSummary { TranslationsToday = 0, DailyLimit = int.MaxValue };
        }

        // A fresh cache skips the network. Once the cache expires, a failed fetch leaves the old
        // value in place without extending its expiry, so every later call retries.
        if (_usageCache is not null && DateTimeOffset.UtcNow < _usageCacheExpiry)
        {
            return ToUsageSummary(_usageCache);
        }

        var fetched = await FetchUsageFromApiAsync(ct);
        if (fetched is not null)
        {
            _usageCache = fetched;
            _usageCacheExpiry = DateTimeOffset.UtcNow.Add(UsageCacheTtl);
        }

        // With no cached or fetched data, for example when no token is stored, this reports 0 used
        // against a limit of 100.
        return ToUsageSummary(_usageCache ?? new UsageApiSummary(0, 100, false));
    }

    public bool HasFeature(Feature feature)
    {
        if (!_monetizationEnabled())
        {
            return true;
        }

        return feature switch
        {
            Feature.BasicTranslation => true,
            Feature.ExtendedTranslation => _cached?.Tier is SubscriptionTier.Starter or SubscriptionTier.Pro,
            Feature.TranslationHistory => _cached?.Tier is SubscriptionTier.Starter or SubscriptionTier.Pro,
            _ => false,
        };
    }

    public async Task IncrementTranslationCountAsync(CancellationToken ct = default)
    {
        if (!_monetizationEnabled())
        {
            return;
        }

        var token = RemoteAuthService.GetStoredToken();
        // Without a stored token nothing is counted, not even locally.
        if (token is null)
        {
            return;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{RemoteAuthService.ApiBase}/api/usage/increment");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = JsonContent.Create(new { });

            var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return;
            }

            // The increment response carries the updated count, so it replaces the usage cache and
            // restarts the thirty-second window without a separate fetch.
            var updated = await resp.Content.ReadFromJsonAsync<UsageApiSummary>(JsonOpts, ct);
            if (updated is not null)
            {
                _usageCache = updated;
                _usageCacheExpiry = DateTimeOffset.UtcNow.Add(UsageCacheTtl);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Non-critical — usage counter increment failure should not interrupt the user
            Logger.LogError($"{nameof(StripeSubscriptionService)}.{nameof(IncrementTranslationCountAsync)}", ex, nameof(IncrementTranslationCountAsync));
        }
    }

    // DTO for the /api/subscription response
    private sealed class SubscriptionApiResponse
    {
        /// <summary>
        /// Defaults to Free when the response omits the tier.
        /// </summary>
        public string Tier { get; init; } = "Free";

        public string? Status { get; init; }

        public DateTimeOffset? RenewsAt { get; init; }

        public DateTimeOffset? CancelsAt { get; init; }

        public string? BillingInterval { get; init; }
    }

    public async Task<SubscriptionInfo> GetSubscriptionInfoAsync(CancellationToken ct = default)
    {
        // Checked first without the lock to keep the common path fast. It is checked again after
        // the lock is acquired because another caller may have refreshed the cache while this one
        // waited.
        if (_cached is not null && DateTimeOffset.UtcNow < _cacheExpiry)
        {
            return _cached;
        }

        await _fetchLock.WaitAsync(ct);
        try
        {
            if (_cached is not null && DateTimeOffset.UtcNow < _cacheExpiry)
            {
                return _cached;
            }

            // A null result keeps the previous _cached and expiry, so the next call retries. The
            // no-token case returns a Free info, which does get cached for five minutes.
            var info = await FetchFromApiAsync(ct);
            if (info is not null)
            {
                _cached = info;
                _cacheExpiry = DateTimeOffset.UtcNow.Add(CacheTtl);
            }

            // Falls back to Free, without caching it, when nothing has ever been fetched
            // successfully.
            return _cached ?? new SubscriptionInfo { Tier = SubscriptionTier.Free };
        }
        finally
        {
            _fetchLock.Release();
        }
    }

    /// <summary>
    /// Create a Stripe Checkout session.
    /// Returns the checkout URL on success, or null on failure / unauthenticated.
    /// </summary>
    public async Task<string?> CreateCheckoutSessionAsync(CancellationToken ct = default)
    {
        if (!_monetizationEnabled())
        {
            return null;
        }

        var token = RemoteAuthService.GetStoredToken();
        if (token is null)
        {
            return null;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{RemoteAuthService.ApiBase}/api/checkout/create-session");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = JsonContent.Create(new { });

            var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            // Returns the "url" string from the body. A missing property or a JSON null gives
            // null, and a non-string value makes GetString throw, which the catch turns into null.
            return doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError($"{nameof(StripeSubscriptionService)}.{nameof(CreateCheckoutSessionAsync)}", ex, nameof(CreateCheckoutSessionAsync));
            return null;
        }
    }

    public async Task<string?> CreateWebSessionAsync(CancellationToken ct = default)
    {
        // Unlike checkout and cancellation, this method does not consult the monetization
        // callback.
        var token = RemoteAuthService.GetStoredToken();
        if (token is null)
        {
            return null;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{RemoteAuthService.ApiBase}/api/auth/web-session");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = JsonContent.Create(new { });

            var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            // Returns the "ott" string from the response body, or null when the property is
            // absent.
            return doc.RootElement.TryGetProperty("ott", out var ott) ? ott.GetString() : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError($"{nameof(StripeSubscriptionService)}.{nameof(CreateWebSessionAsync)}", ex, nameof(CreateWebSessionAsync));
            return null;
        }
    }

    public async Task<bool> CancelSubscriptionAsync(CancellationToken ct = default)
    {
        if (!_monetizationEnabled())
        {
            return false;
        }

        var token = RemoteAuthService.GetStoredToken();
        if (token is null)
        {
            return false;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete, $"{RemoteAuthService.ApiBase}/api/subscription");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var resp = await Http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode)
            {
                // Only the expiry is reset, so CachedTier and HasFeature keep reporting the old
                // tier until the next GetSubscriptionInfoAsync refetches.
                InvalidateCache();
            }

            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError($"{nameof(StripeSubscriptionService)}.{nameof(CancelSubscriptionAsync)}", ex, nameof(CancelSubscriptionAsync));
            return false;
        }
    }

    /// <summary>
    /// Forces the next GetSubscriptionInfoAsync to fetch, while leaving _cached in place as a
    /// fallback if that fetch fails.
    /// </summary>
    internal void InvalidateCache() => _cacheExpiry = DateTimeOffset.MinValue;

    internal SubscriptionTier? CachedTier => _cached?.Tier;

    private async Task<SubscriptionInfo?> FetchFromApiAsync(CancellationToken ct)
    {
        var token = RemoteAuthService.GetStoredToken();
        if (token is null)
        {
            return new SubscriptionInfo { Tier = SubscriptionTier.Free };
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{RemoteAuthService.ApiBase}/api/subscription");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var resp = await Http.SendAsync(req, ct);

            // Unauthorized is reported through TokenRejected and treated as a failed fetch. Any
            // other non-success status throws from EnsureSuccessStatusCode and is logged by the
            // catch below.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                TokenRejected?.Invoke();
                return null;
            }

            resp.EnsureSuccessStatusCode();

            var dto = await resp.Content.ReadFromJsonAsync<SubscriptionApiResponse>(JsonOpts, ct);
            if (dto is null)
            {
                return null;
            }

            // A tier name that matches no SubscriptionTier member becomes Free; case is ignored.
            var tier = Enum.TryParse<SubscriptionTier>(dto.Tier, true, out var t) ? t : SubscriptionTier.Free;

            return new SubscriptionInfo
            {
                Tier = tier,
                Status = dto.Status,
                RenewsAt = dto.RenewsAt,
                CancelsAt = dto.CancelsAt,
                BillingInterval = dto.BillingInterval,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError($"{nameof(StripeSubscriptionService)}.{nameof(FetchFromApiAsync)}", ex, nameof(FetchFromApiAsync));
            return null;
        }
    }

    private async Task<UsageApiSummary?> FetchUsageFromApiAsync(CancellationToken ct)
    {
        var token = RemoteAuthService.GetStoredToken();
        if (token is null)
        {
            return null;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{RemoteAuthService.ApiBase}/api/usage");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var resp = await Http.SendAsync(req, ct);
            // A non-success status throws here and ends up as a logged null, which leaves the
            // usage cache unchanged.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<UsageApiSummary>(JsonOpts, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError($"{nameof(StripeSubscriptionService)}.{nameof(FetchUsageFromApiAsync)}", ex, nameof(FetchUsageFromApiAsync));
            return null;
        }
    }

    /// <summary>
    /// A limit of -1 maps to int.MaxValue, the same value used for "no limit" elsewhere. Any other
    /// value passes through unchanged, so 50 stays 50.
    /// </summary>
    private static UsageSummary ToUsageSummary(UsageApiSummary dto) => new()
    {
        TranslationsToday = dto.Count,
        DailyLimit = dto.Limit == -1 ? int.MaxValue : dto.Limit,
    };

    private sealed record UsageApiSummary(int Count, int Limit, bool IsOverLimit);
}
