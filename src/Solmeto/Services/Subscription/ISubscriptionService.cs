namespace Solmeto.Services.Subscription
{
    /// <summary>Top-level tier users can be on.</summary>
    public enum SubscriptionTier
    {
        /// <summary>
        /// Free is the zero value, so an uninitialised or default tier reads as Free.
        /// </summary>
        Free,

        /// <summary>"Starter" — paid entry plan; has the same features as Pro.</summary>
        Starter,

        /// <summary>"Pro" — paid individual plan. Currently maps to the existing Pro tier.</summary>
        Pro,

        /// <summary>"Enterprise" — org seat allocation. Future tier.</summary>
        Enterprise,
    }

    /// <summary>Features that may be tier-gated. Boolean entitlements live here; quotas
    /// live in <see cref="SubscriptionLimits"/>.</summary>
    public enum Feature
    {
        /// <summary>
        /// Only BasicTranslation is marked as free; the other features are marked as pro, so a Free
        /// tier should not be granted them.
        /// </summary>
        BasicTranslation,       // free
        ExtendedTranslation,    // pro
        TranslationHistory,     // pro
    }

    /// <summary>
    /// Hard caps for the free tier.
    /// </summary>
    public static class SubscriptionLimits
    {
        /// <summary>Maximum translations per day for free-tier users.</summary>
        public const int FreeDailyTranslations = 20;

        /// <summary>Maximum translations per month for free-tier users.</summary>
        public const int FreeMonthlyTranslations = 100;
    }

    /// <summary>Contract for fetching subscription state and gating features.</summary>
    public interface ISubscriptionService
    {
        /// <summary>
        /// Pro and Enterprise are the paid tiers; only the free tier has the SubscriptionLimits
        /// caps.
        /// </summary>
        Task<SubscriptionTier> GetCurrentTierAsync(CancellationToken ct = default);
        /// <summary>
        /// Returns the counts that are checked against the free daily and monthly caps.
        /// </summary>
        Task<UsageSummary> GetUsageSummaryAsync(CancellationToken ct = default);
        /// <summary>
        /// Synchronous, so the answer comes from state already held and not from a server call; the
        /// async tier lookup may still differ until that state is refreshed.
        /// </summary>
        bool HasFeature(Feature feature);
        /// <summary>
        /// Counts toward FreeDailyTranslations (20) and FreeMonthlyTranslations (100); at most five
        /// days of full daily use reach the monthly cap.
        /// </summary>
        Task IncrementTranslationCountAsync(CancellationToken ct = default);

        /// <summary>Returns full subscription details for display — plan name, token state,
        /// Stripe status, and period boundaries. Fails open: returns a zero-value info
        /// object if the server is unreachable.</summary>
        Task<SubscriptionInfo> GetSubscriptionInfoAsync(CancellationToken ct = default);

        /// <summary>
        /// POSTs to /api/subscriptions/checkout and returns a Stripe Checkout URL.
        /// Throws <see cref="InvalidOperationException"/> if the caller already has an
        /// active or past_due subscription (server returns 400 active_subscription_exists).
        /// </summary>
        Task<string> CreateCheckoutSessionAsync(CancellationToken ct = default);

        /// <summary>
        /// Exchanges the current Bearer token for a short-lived single-use handoff token,
        /// then returns a URL containing it. Caller opens the URL in the default browser.
        /// Throws <see cref="InvalidOperationException"/> if the server returns non-2xx.
        /// </summary>
        Task<string> CreateWebSessionAsync(CancellationToken ct = default);

        /// <summary>
        /// POSTs to /api/subscriptions/cancel to schedule cancellation at the period end.
        /// Returns true on success; throws <see cref="InvalidOperationException"/> otherwise.
        /// </summary>
        Task<bool> CancelSubscriptionAsync(CancellationToken ct = default);
    }
}
