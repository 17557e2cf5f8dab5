namespace Solmeto.Services.Subscription
{
    /// <summary>
    /// Today's translation count against the daily limit; an unlimited plan carries
    /// <see cref="int.MaxValue"/> as its limit.
    /// </summary>
    public sealed class UsageSummary
    {
        public int TranslationsToday { get; init; }

        public int DailyLimit { get; init; }

        /// <summary>True when today's count has reached the daily limit.</summary>
        public bool IsOverLimit => TranslationsToday >= DailyLimit;
    }
}
