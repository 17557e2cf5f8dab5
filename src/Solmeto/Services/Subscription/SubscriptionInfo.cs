namespace Solmeto.Services.Subscription
{
    /// <summary>
    /// The plan and billing state shown in the account pane; a default instance reads as Free.
    /// </summary>
    public sealed class SubscriptionInfo
    {
        public SubscriptionTier Tier { get; init; }

        public string? Status { get; init; }

        public DateTimeOffset? RenewsAt { get; init; }

        public DateTimeOffset? CancelsAt { get; init; }

        /// <summary>"monthly" or "yearly"; null when there is no paid plan.</summary>
        public string? BillingInterval { get; init; }

        /// <summary>True when a cancellation date is set, i.e. the plan ends at the period end.</summary>
        public bool IsCanceling => CancelsAt.HasValue;
    }
}
