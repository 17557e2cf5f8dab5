/*
 * Sign-in window that starts a browser flow (Google, email sign-in or email registration) tagged
 * with a random state value, then polls the API's callback endpoint with that state until it
 * returns a token. A received token is stored, the user profile is fetched and stored, monitors
 * are started, and the window closes. A single cancellation source ensures only the most recent
 * flow polls, and closing the window cancels it. Closing before authentication completes shuts
 * down the whole application.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Solmeto.Services.Auth.Remote;

namespace Solmeto.UI.Onboarding
{
    public partial class OnboardingWindow : Window
    {
        /// <summary>
        /// Cancels the active poll; replaced on each new flow and cancelled again on close.
        /// </summary>
        private System.Threading.CancellationTokenSource? _pollCts;
        /// <summary>
        /// Set only by the Google flow and cleared once a token arrives.
        /// </summary>
        private string? _pendingOAuthState;
        /// <summary>
        /// Set just before a successful Close so Window_Closing does not shut down the app.
        /// </summary>
        private bool _authCompleted;
        /// <summary>
        /// Set by the register button and reset when a token arrives; decides whether a timed-out
        /// poll shows the confirm-email message.
        /// </summary>
        private bool _isRegistering;

        /// <summary>
        /// Shared across all polls; each request gives up after 10 seconds.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Callback body; a missing or null "token" means sign-in has not finished yet.
        /// </summary>
        private sealed class PollResponse
        {
            [JsonPropertyName("token")]
            public string? Token { get; init; }
        }

        public OnboardingWindow()
        {
            InitializeComponent();
            Wpf.Ui.Appearance.SystemThemeWatcher.Watch(
                this,
                Wpf.Ui.Controls.WindowBackdropType.None,
                true);
        }

        private void GoogleButton_Click(object sender, RoutedEventArgs e)
        {
            // "N" format gives 32 hex digits without dashes. The same value is sent to the login
            // page and later polled for.
            _pendingOAuthState = Guid.NewGuid().ToString("N");
            var loginUrl = RemoteAuthService.ApiBase + "/api/auth/google?state=" + Uri.EscapeDataString(_pendingOAuthState);
            OpenBrowserAndPoll(loginUrl, _pendingOAuthState);
        }

        private void SignInWithEmail_Click(object sender, RoutedEventArgs e)
        {
            var state = Guid.NewGuid().ToString("N");
            var loginUrl = RemoteAuthService.WebsiteBase + "/login?state=" + Uri.EscapeDataString(state);
            OpenBrowserAndPoll(loginUrl, state);
        }

        private void RegisterWithEmail_Click(object sender, RoutedEventArgs e)
        {
            _isRegistering = true;
            var state = Guid.NewGuid().ToString("N");
            var registerUrl = RemoteAuthService.WebsiteBase + "/register?state=" + Uri.EscapeDataString(state);
            OpenBrowserAndPoll(registerUrl, state);
        }

        private void OpenBrowserAndPoll(string url, string state)
        {
            try
            {
                // Shell execution opens the URL in the default browser. If that fails, the error
                // is logged and no polling or spinner starts.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                ManagedCommon.Logger.LogError("OnboardingWindow: failed to open browser", ex);
                return;
            }

            StatusPanel.Visibility = Visibility.Collapsed;
            SetLoading(true);

            // Cancelling the previous poll means a second button press does not leave two loops
            // racing to complete sign-in.
            _pollCts?.Cancel();
            _pollCts = new System.Threading.CancellationTokenSource();
            // Fire-and-forget; the loop handles its own errors and marshals UI work through the
            // Dispatcher.
            _ = PollForTokenAsync(state, _pollCts.Token);
        }

        private async System.Threading.Tasks.Task PollForTokenAsync(string state, System.Threading.CancellationToken ct)
        {
            var pollUrl = RemoteAuthService.ApiBase + "/api/auth/callback?state=" + Uri.EscapeDataString(state);
            // With a 2-second wait before each request, the loop makes at most 150 attempts in the
            // 5 minutes.
            var deadline = DateTimeOffset.UtcNow.AddMinutes(5);

            while (!ct.IsCancellationRequested && DateTimeOffset.UtcNow < deadline)
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(2000, ct);

                    var response = await Http.GetAsync(pollUrl, ct);
                    if (!response.IsSuccessStatusCode) continue;

                    var data = await response.Content.ReadFromJsonAsync<PollResponse>(ct);
                    if (data?.Token == null) continue;

                    // The continuation runs off the UI thread, so token handling is marshalled
                    // back before touching controls.
                    await Dispatcher.InvokeAsync(() => OnTokenReceived(data.Token));
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation from a newer sign-in or window close ends polling without
                    // touching the UI; a request that timed out is retried below.
                    return;
                }
                catch
                {
                    // Ignore transient errors while polling
                }
            }

            // Reached when the deadline passes, or when cancellation is seen at the loop check
            // rather than inside a request.
            await Dispatcher.InvokeAsync(() =>
            {
                SetLoading(false);
                if (_isRegistering)
                    ShowStatus("Check your email to confirm your account, then sign in from Glean.");
            });
        }

        /// <summary>
        /// async void, so everything is wrapped in try/catch; on failure the spinner is hidden so
        /// the user can retry.
        /// </summary>
        private async void OnTokenReceived(string token)
        {
            try
            {
                _isRegistering = false;
                RemoteAuthService.StoreToken(token);

                var auth = ((App)Application.Current).AuthService;
                // The profile is fetched after the token is stored.
                var profile = await auth.GetCurrentUserAsync(System.Threading.CancellationToken.None);
                RemoteAuthService.StoreProfile(profile);

                _pendingOAuthState = null;
                CompleteAuth();
            }
            catch (Exception ex)
            {
                ManagedCommon.Logger.LogError("OnboardingWindow: token processing error", ex);
                SetLoading(false);
            }
        }

        private void CompleteAuth()
        {
            // Must be set before Close, because Close raises Window_Closing, which checks it.
            _authCompleted = true;
            ((App)Application.Current).StartMonitors();
            Close();
        }

        private void SetLoading(bool loading)
        {
            LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            // Only the Google button is disabled while loading.
            GoogleButton.IsEnabled = !loading;
        }

        private void ShowStatus(string message)
        {
            StatusText.Text = message;
            StatusPanel.Visibility = Visibility.Visible;
        }

        protected override void OnClosed(EventArgs e)
        {
            _pollCts?.Cancel();
            base.OnClosed(e);
        }

        /// <summary>
        /// Closing without completing sign-in exits the application rather than leaving it running
        /// unauthenticated.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_authCompleted)
                Application.Current.Shutdown();
        }
    }
}
