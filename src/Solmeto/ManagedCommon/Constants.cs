using Solmeto.Services.Auth.Remote;

namespace ManagedCommon
{
    /// <summary>
    /// Paths, shared event names and website pages used across the app.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The app's data folder under the user's local application data; every store, cache, log
        /// and handoff file of the app lives there.
        /// </summary>
        public static string SolmetoSettingsPath()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solmeto");

        /// <summary>Named event a launching runner signals to open the capture overlay.</summary>
        public static string ShowSolmetoSharedEvent() => @"Local\Solmeto_ShowEvent";

        /// <summary>Named event a launching runner signals to shut the app down.</summary>
        public static string TerminateSolmetoSharedEvent() => @"Local\Solmeto_TerminateEvent";

        /// <summary>The website's pricing page, where a plan is bought.</summary>
        public static string PricingPageUrl => $"{RemoteAuthService.WebsiteBase}/pricing";

        /// <summary>The website's account page.</summary>
        public static string AccountPageUrl => $"{RemoteAuthService.WebsiteBase}/account";

        /// <summary>The website's page of the account's translation history.</summary>
        public static string HistoryPageUrl => $"{RemoteAuthService.WebsiteBase}/history";

        /// <summary>The website's feedback page.</summary>
        public static string FeedbackPageUrl => $"{RemoteAuthService.WebsiteBase}/feedback";
    }
}
