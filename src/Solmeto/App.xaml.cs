/*
 * Runs the tray application's lifetime from process start to exit. The constructor loads cached
 * config, installs crash handlers, applies the saved UI culture and starts waiting on a shared
 * terminate event. Application_Startup then registers toast identity and theme, enforces a single
 * instance with a named mutex, and picks auth services. It either starts the monitors right away
 * or shows onboarding first. StartMonitors builds the translation, subscription and history
 * services, the keyboard or event monitor and the tray icon, and it can run again after SignOut
 * has cleared them. OnExit and Dispose release the mutex, hook, timers and tray resources.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Solmeto.Helpers;
using Solmeto.Keyboard;
using Solmeto.Services;
using Solmeto.Services.Auth;
using Solmeto.Services.Auth.Local;
using Solmeto.Services.Auth.Remote;
using Solmeto.Services.Config;
using Solmeto.Services.History;
using Solmeto.Services.LanguagePacks;
using Solmeto.Services.Subscription;
using Solmeto.Services.Subscription.Local;
using Solmeto.Services.Subscription.Remote;
using Solmeto.Settings;
using Solmeto.Translation;
using Solmeto.UI;
using Solmeto.UI.Onboarding;
using Solmeto.Utilities;
using Common.UI;
using ManagedCommon;
using Microsoft.PowerToys.Settings.UI.Library;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using WinRT.Interop;

namespace Solmeto
{
public partial class App : System.Windows.Application, IDisposable
{
    /// <summary>
    /// Created only when the process is not launched by the PowerToys Runner. SignOut disposes it
    /// and sets it to null so the next StartMonitors builds a new hook.
    /// </summary>
    private Keyboard.KeyboardMonitor keyboardMonitor;
    /// <summary>
    /// Created only when a positive runner pid was parsed from the command line; it takes the
    /// dispatcher and the shared cancellation token.
    /// </summary>
    private EventMonitor eventMonitor;

    // Global mutex - singleton.
    private System.Threading.Mutex _instanceMutex;

    /// <summary>
    /// Holds the runner's process id when the first argument parses as a number, or -1 when it does
    /// not. StartMonitors only checks whether it is greater than zero.
    /// </summary>
    private int _powerToysRunnerPid;

    // Tray icon
    private NotifyIcon? _notifyIcon;
    /// <summary>
    /// Icon built from the embedded PNG; it is disposed after the NotifyIcon that displays it.
    /// </summary>
    private System.Drawing.Icon? _trayIcon;
    /// <summary>
    /// Disabled menu entry that only displays the plan. Its visibility follows MonetizationEnabled
    /// each time the menu opens.
    /// </summary>
    private ToolStripMenuItem? _trayTierItem;
    private ToolStripMenuItem? _trayStillImageModeItem;
    /// <summary>
    /// Exists only while a StripeSubscriptionService is active; SignOut disposes it and sets it to
    /// null.
    /// </summary>
    private SubscriptionEventMonitor? _subscriptionEventMonitor;
    private DispatcherTimer? _subscriptionRefreshTimer;

    /// <summary>
    /// Cancelled by OnExit and by the runner-exit callback, which stops the native terminate-event
    /// wait loop and the EventMonitor that share its token.
    /// </summary>
    private CancellationTokenSource NativeThreadCTS { get; set; }

    internal ITranslationService? TranslationService { get; private set; }

    internal IAuthService? AuthService { get; private set; }

    internal ISessionService? SessionService { get; private set; }

    internal ISubscriptionService? SubscriptionService { get; private set; }

    internal IHistoryService? HistoryService { get; private set; }

    /// <summary>
    /// Starts from the cached copy and is replaced by RefreshAppConfigAsync from an async
    /// continuation. It is volatile so readers such as the MonetizationEnabled lambdas see the
    /// swapped reference.
    /// </summary>
    private volatile AppConfig _appConfig;

    internal AppConfig AppConfig => _appConfig;

    internal bool MonetizationEnabled => _appConfig.MonetizationEnabled;

    private UserSettings? _userSettings;

    private const string ToastAppId = "Solmeto.App";

    /// <summary>
    /// Holds the raw AppLanguage setting, or empty when none is set. It is assigned even when the
    /// culture name later fails to parse.
    /// </summary>
    internal static string CurrentAppLanguage { get; private set; } = string.Empty;

    /// <summary>
    /// Static so the ThemeManager.Changed handler can read the current preference; ApplyAppTheme
    /// writes it.
    /// </summary>
    private static string _appThemePref = "System";

    internal IApiKeyManager ApiKeyManager { get; }

        public App()
        {
            // Loaded synchronously so MonetizationEnabled has a value before any network refresh
            // completes.
            _appConfig = AppConfigService.LoadCached();
            ApiKeyManager = new ApiKeyManager();

            // Catches exceptions from any thread. It only logs and reports, because the process
            // still terminates afterwards; each step is wrapped in its own try so one failure does
            // not block the other.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                try { ManagedCommon.Logger.LogError("Fatal unhandled exception", ex); } catch { /* logger may be unavailable */ }
                try { System.Windows.MessageBox.Show($"Glean crashed unexpectedly.\n\n{ex?.Message}", "Glean — Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error); } catch { /* UI may be unavailable */ }
            };

            // Setting Handled keeps the dispatcher running after a UI-thread exception instead of
            // ending the process.
            DispatcherUnhandledException += (_, args) =>
            {
                ManagedCommon.Logger.LogError("Unhandled exception", args.Exception);
                args.Handled = true;
                System.Windows.MessageBox.Show($"An unexpected error occurred. Please restart the app.\n\n{args.Exception.Message}", "Glean — Unexpected Error", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            // Initialize the logger so runtime exception stack traces are written to the Logs folder
            // under the Solmeto settings path.
            try { ManagedCommon.Logger.InitializeLogger(Path.Combine(Constants.SolmetoSettingsPath(), "Logs")); } catch { /* logger may already be initialized */ }

            // Apply app language BEFORE InitializeComponent() fires so XAML locale resolution is in effect
            try
            {
                var utils = SettingsUtils.Default;
                var startupSettings = utils.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto));
                var lang = startupSettings.Properties.AppLanguage;
                // An invalid culture name makes new CultureInfo throw. The empty catch below then
                // keeps the default culture, but CurrentAppLanguage still holds the invalid
                // string.
                CurrentAppLanguage = lang ?? string.Empty;
                if (!string.IsNullOrEmpty(lang))
                {
                    var cult = new CultureInfo(lang);
                    System.Threading.Thread.CurrentThread.CurrentUICulture = cult;
                    System.Threading.Thread.CurrentThread.CurrentCulture = cult;
                }
            }
            catch { }

            NativeThreadCTS = new CancellationTokenSource();
            // Runs a wait on the shared terminate event and calls Shutdown through the dispatcher
            // when it fires. The token lets OnExit stop the wait.
            NativeEventWaiter.WaitForEventLoop(Constants.TerminateSolmetoSharedEvent(), Shutdown, Dispatcher, NativeThreadCTS.Token);
        }

        /// <summary>
        /// Frees all cached system resources.
        /// </summary>
        public void Dispose()
        {
            // Every field is null-checked and the tray fields are cleared, so a second call skips
            // what is already released.
            GC.SuppressFinalize(this);

            keyboardMonitor?.Dispose();
            _userSettings?.Dispose();
            _userSettings = null;

            (TranslationService as IDisposable)?.Dispose();

            _subscriptionEventMonitor?.Dispose();
            // The timer is only stopped, which detaches it from the dispatcher so no more hourly
            // ticks run.
            _subscriptionRefreshTimer?.Stop();

            // Disposing the NotifyIcon removes it from the tray; the icon image it used is
            // released after it.
            _notifyIcon?.Dispose();
            _notifyIcon = null;

            _trayIcon?.Dispose();
            _trayIcon = null;
        }

        /// <summary>
        /// Releases the single-instance mutex, starts a fresh Glean process,
        /// then shuts down the current one. Used after language pack installation
        /// so new OCR capability providers are discovered cleanly.
        /// </summary>
        internal static void RestartApp()
        {
            var app = (App)System.Windows.Application.Current;
            // The mutex is released before the new process starts, so that process gets createdNew
            // = true instead of the already-running message. Setting the field to null makes
            // OnExit skip a second release.
            app._instanceMutex?.ReleaseMutex();
            app._instanceMutex?.Dispose();
            app._instanceMutex = null;

            string? exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
            {
                // UseShellExecute starts the new process independently of this one, which then
                // shuts down.
                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
            }

            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Applies the app theme from the persisted setting ("Light", "Dark", or "System").
        /// "System" follows the cached system theme.
        /// </summary>
        internal static void ApplyAppTheme(string? theme)
        {
            // Any value other than "Dark" or "Light", including null, falls into the system
            // branch. For example, "System" on a dark OS theme applies Dark, and on a light OS
            // theme it applies Light.
            _appThemePref = theme ?? "System";
            var wpfTheme = _appThemePref switch
            {
                "Dark"  => Wpf.Ui.Appearance.ApplicationTheme.Dark,
                "Light" => Wpf.Ui.Appearance.ApplicationTheme.Light,
                _       => Wpf.Ui.Appearance.SystemThemeManager.GetCachedSystemTheme() == Wpf.Ui.Appearance.SystemTheme.Dark
                            ? Wpf.Ui.Appearance.ApplicationTheme.Dark
                            : Wpf.Ui.Appearance.ApplicationTheme.Light,
            };
            // The Mica backdrop is requested on every apply, so manual and system-driven theme
            // changes look the same.
            Wpf.Ui.Appearance.ApplicationThemeManager.Apply(wpfTheme, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Any exception from startup is logged and shown, and then the app shuts down
                // rather than staying as a tray-less background process.
                ApplicationStartupCore(e);
            }
            catch (Exception ex)
            {
                ManagedCommon.Logger.LogError("Application_Startup failed", ex);
                System.Windows.MessageBox.Show(
                    $"Glean failed to start.\n\n{ex.GetType().Name}: {ex.Message}",
                    "Glean — Startup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
            }
        }

        private void ApplicationStartupCore(StartupEventArgs e)
        {
            // Sets the process AppUserModelID to the same ID that ShowTrayNotification passes to
            // CreateToastNotifier. Toasts are attributed through that shared ID.
            OSInterop.SetCurrentProcessExplicitAppUserModelID(ToastAppId);

            // Register the AppID in HKCU so toast notifications can resolve
            // DisplayName and icon. Without this, toasts show the raw ID string.
            try
            {
                // CreateSubKey opens the key if it already exists, so repeated starts just
                // overwrite the two values.
                using var key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\Classes\AppUserModelId\{ToastAppId}");
                key?.SetValue("DisplayName", "Glean");
                // Point the icon at the executable so the toast shows the app's icon.
                string? exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    key?.SetValue("IconUri", exePath);
                }
            }
            catch (Exception ex)
            {
                ManagedCommon.Logger.LogError("Toast AppUserModelId registration failed (non-fatal)", ex);
            }

            // Re-apply the manual theme override whenever the OS theme changes
            Wpf.Ui.Appearance.ApplicationThemeManager.Changed += (newTheme, _) =>
            {
                // Only a manual Light or Dark choice is enforced. For example, with the preference
                // "Light", an OS switch to Dark reports Dark, which differs from the expected
                // Light, so Light is applied again.
                if (_appThemePref == "System") return;
                var expected = _appThemePref == "Dark"
                    ? Wpf.Ui.Appearance.ApplicationTheme.Dark
                    : Wpf.Ui.Appearance.ApplicationTheme.Light;
                if (newTheme != expected)
                    Wpf.Ui.Appearance.ApplicationThemeManager.Apply(
                        expected,
                        Wpf.Ui.Controls.WindowBackdropType.Mica,
                        true);
            };

            // Apply saved theme preference before any window is shown
            try
            {
                // Reading settings can fail on a corrupt file; the catch falls back to following
                // the system theme.
                var appearSettings = SettingsUtils.Default.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto));
                ApplyAppTheme(appearSettings.Properties.AppTheme);
            }
            catch { ApplyAppTheme(null); }

            // A glean:// protocol launch exits immediately so no second
            // background instance is created.
            if (e.Args is { Length: > 0 } && e.Args[0].StartsWith("glean://", StringComparison.OrdinalIgnoreCase))
            {
                // This check runs before the mutex is created, so a protocol launch never takes
                // the single-instance mutex and never shows the already-running message.
                Shutdown();
                return;
            }

            // The flag is matched case-insensitively anywhere in the arguments, not only in the
            // first position.
            var firstRun = e.Args is not null
                && e.Args.Contains("--first-run", StringComparer.OrdinalIgnoreCase);

            // The Local\ prefix scopes the mutex to the current session. It is created already
            // owned, so a second process in the same session gets createdNew = false.
            _instanceMutex = new System.Threading.Mutex(true, @"Local\PowerToys_Solmeto_InstanceMutex", out bool createdNew);

            if (!createdNew)
            {
                ManagedCommon.Logger.LogWarning("Another Glean instance is already running.");
                _instanceMutex.Dispose();
                // This instance does not own the mutex, so the field is cleared and OnExit's
                // null-conditional release skips it.
                _instanceMutex = null!;
                System.Windows.MessageBox.Show("Glean is already running.\nCheck the system tray.", "Glean", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // Check for application updates.
            UpdateCheckService.CheckAsync(isManualCheck: false);
            // Runs after the single-instance check so that only the surviving process creates the
            // hidden warm-up window.
            PrimeWpfRenderer();

            // Create auth services before login so the check can use them.
            // Dev mode: SOLMETO_DEV_LOCAL_AUTH=1 bypasses the remote backend for local testing.
            if (Environment.GetEnvironmentVariable("SOLMETO_DEV_LOCAL_AUTH") == "1")
            {
                // The local pair shares one LocalSessionService, which the LocalAuthService uses
                // to persist sessions between runs.
                var tokenService = new TokenService();
                SessionService = new LocalSessionService(tokenService);
                AuthService = new LocalAuthService(new LocalUserStore(), new PasswordHasher(), SessionService);
            }
            else
            {
                AuthService = new RemoteAuthService();
            }

            // Parsing commandline args
            if (e.Args is { Length: > 0 } && int.TryParse(e.Args[0], out _powerToysRunnerPid))
            {
                // A parsed value of zero or a negative number leaves the field as parsed, so the
                // runner is not watched and StartMonitors uses the keyboard hook.
                if (_powerToysRunnerPid > 0)
                {
                    ManagedCommon.Logger.LogInfo($"Solmeto started from PowerToys Runner. pid={_powerToysRunnerPid}");
                    // The callback cancels the native token and then marshals Shutdown onto the UI
                    // thread with Dispatcher.Invoke.
                    RunnerHelper.WaitForPowerToysRunner(_powerToysRunnerPid, () =>
                    {
                        ManagedCommon.Logger.LogInfo("PowerToys Runner exited. Shutting down Solmeto.");
                        NativeThreadCTS.Cancel();
                        System.Windows.Application.Current.Dispatcher.Invoke(Shutdown);
                    }, nameof(ApplicationStartupCore));
                }
            }
            else
            {
                // A non-numeric first argument, or no arguments at all, marks the process as
                // standalone.
                _powerToysRunnerPid = -1;
            }

            // Remote JWT present → user already authenticated; skip welcome screen.
            if (RemoteAuthService.GetStoredToken() is not null)
            {
                // The stored remote token is checked first even in local-auth mode, so a leftover
                // token skips the welcome window in both modes.
                StartMonitors();
                if (firstRun)
                {
                    OpenSettingsWindow();
                }
            }
            else
            {
                // Dev LocalAuthService: check persisted session. Remote: always show welcome.
                void ShowWelcome()
                {
                    var welcome = new OnboardingWindow();
                    welcome.Show();

                    if (firstRun)
                    {
                        welcome.Activate();
                    }
                }

                if (AuthService is LocalAuthService localAuth)
                {
                    async Task CheckSessionAndStart()
                    {
                        if (await localAuth.IsAuthenticatedAsync().ConfigureAwait(true))
                        {
                            StartMonitors();
                            if (firstRun)
                            {
                                OpenSettingsWindow();
                            }
                        }
                        else
                        {
                            ShowWelcome();
                        }
                    }
                    // The session check runs on the dispatcher, and ConfigureAwait(true) keeps its
                    // continuation on the UI thread. This matters because StartMonitors and the
                    // windows it opens must be created there.
                    _ = Dispatcher.InvokeAsync(CheckSessionAndStart);
                }
                else
                {
                    ShowWelcome();
                }
            }
        }

        internal void StartMonitors()
        {
            // The previous settings object is disposed before a new one is made, since
            // StartMonitors can run again after SignOut.
            _userSettings?.Dispose();
            _userSettings = new UserSettings(new ThrottledActionInvoker());

            var userSettings = _userSettings;

            // The ??= assignments keep any service that survived, while the ones SignOut set to
            // null are rebuilt. This includes the subscription service, whose type is chosen again
            // from whether a remote token is now stored.
            TranslationService ??= new GoogleTransService();

            SubscriptionService ??= RemoteAuthService.GetStoredToken() is null
                ? new LocalSubscriptionService(() => MonetizationEnabled)
                : new StripeSubscriptionService(() => MonetizationEnabled);

            HistoryService ??= new RemoteHistoryService();

            // Both calls are fire-and-forget. The config refresh swaps _appConfig later, and the
            // cache warm-up updates the tray text when a tier arrives.
            _ = RefreshAppConfigAsync();
            _ = WarmSubscriptionCacheAsync();

            if (SubscriptionService is StripeSubscriptionService remote)
            {
                // The lambda captures this specific instance so OnSubscriptionTokenRejected can
                // ignore rejections from an instance that has since been replaced.
                remote.TokenRejected += () => OnSubscriptionTokenRejected(remote);
                _subscriptionEventMonitor = new SubscriptionEventMonitor(OnSubscriptionTierChangedAsync);

                // Periodic backstop: the event monitor only delivers events while the process is alive
                // and its stream is undisturbed, so a cancel/upgrade that lands while the stream
                // is down would otherwise go unnoticed. Re-fetching every hour keeps the tray and
                // settings showing the current plan without requiring a restart.
                _subscriptionRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
                _subscriptionRefreshTimer.Tick += OnSubscriptionRefreshTick;
                _subscriptionRefreshTimer.Start();
            }

            // Only initialize EventMonitor if powered by PowerToys Runner
            if (_powerToysRunnerPid > 0)
            {
                eventMonitor = new EventMonitor(System.Windows.Application.Current.Dispatcher, NativeThreadCTS.Token);
            }
            // Instantiate keyboardMonitor if the process is not powered by PowerToys Runner
            else
            {
                // After SignOut sets it to null a new monitor is built with the new settings;
                // otherwise the existing one is started again.
                keyboardMonitor ??= new KeyboardMonitor(userSettings);

                keyboardMonitor.Start();
            }

            // Create tray icon
            if (_notifyIcon is null)
            {
                // The tray icon survives SignOut, so later calls reuse it instead of adding a
                // second icon.
                CreateTrayIcon();
            }

            StartPendingLanguagePackInstall();

            // First time the services are ready → OnboardingGuideWindow
            if (!userSettings.OnboardingGuideShown.Value)
            {
                // BeginInvoke queues the guide window, so it opens after the current startup work
                // finishes on the dispatcher.
                Dispatcher.BeginInvoke(() =>
                {
                    var window = new OnboardingGuideWindow();
                    window.Show();
                });
            }
        }

        /// <summary>
        /// Set only after the user accepts the dialog; it stops a later StartMonitors call from
        /// starting a second install.
        /// </summary>
        private bool _langPackInstallStarted;

        // Install OCR language packs listed in the pending handoff file.
        // If the user consents, the install is started in the background.
        private void StartPendingLanguagePackInstall()
        {
            if (_langPackInstallStarted) return;

            string handoffFile = Path.Combine(Constants.SolmetoSettingsPath(), "pending-ocr-languages.txt");
            string[] requested;
            try
            {
                if (!File.Exists(handoffFile)) return;
                string raw = File.ReadAllText(handoffFile);
                // The file is deleted right after reading, so a declined dialog is not shown again
                // on the next run.
                File.Delete(handoffFile);
                // For example, "ja-JP, ko-KR\nja-JP" splits into ja-JP, ko-KR and ja-JP. The next
                // step drops installed tags and duplicates, leaving ja-JP and ko-KR if neither is
                // installed.
                requested = raw.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
            catch (Exception ex)
            {
                ManagedCommon.Logger.LogError("Failed to read pending OCR language handoff.", ex);
                return;
            }

            var toInstall = requested.Where(t => !LanguagePackService.IsInstalled(t)).Distinct().ToArray();
            if (toInstall.Length == 0) return;

            var dialog = new Solmeto.UI.LanguagePackPendingDialog(
                toInstall.Select(t => LanguagePackService.Catalog.FirstOrDefault(p => p.Tag == t)?.DisplayName ?? t).ToList());
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            _langPackInstallStarted = true;

            // Fire-and-forget: the install can take a while and must not block
            // the global hotkey hook or delay the tray icon.
            _ = RunPendingLanguagePackInstallAsync(toInstall);
        }

        private async Task RunPendingLanguagePackInstallAsync(string[] tags)
        {
            try
            {
                _notifyIcon?.ShowBalloonTip(5000, "Glean", "Installing your OCR language packs in the background…", ToolTipIcon.None);

                // The caller discards this task, so every failure has to be caught and logged
                // inside this method.
                var result = await LanguagePackService.InstallAsync(tags);

                // An outcome not listed maps to null, so no completion balloon is shown for it.
                string? msg = result.Outcome switch
                {
                    InstallOutcome.Success              => "OCR language packs installed — Glean can now read those languages offline.",
                    InstallOutcome.PartialFailure       => "Some OCR language packs didn't finish. Open Settings ▸ Language Packs to retry.",
                    InstallOutcome.ElevationDeclined    => "OCR language pack install was skipped. Open Settings ▸ Language Packs to install them.",
                    InstallOutcome.LaunchFailed         => "Couldn't install OCR language packs. Open Settings ▸ Language Packs to retry.",
                    InstallOutcome.InsufficientDiskSpace => "Not enough disk space to install OCR language packs. Free up space and try again from Settings ▸ Language Packs.",
                    _                                    => null,
                };

                if (!string.IsNullOrEmpty(msg))
                {
                    // The balloon is posted through the dispatcher so it runs on the UI thread
                    // wherever the await resumed.
                    Dispatcher.Invoke(() => _notifyIcon?.ShowBalloonTip(6000, "Glean", msg, ToolTipIcon.None));
                }
            }
            catch (Exception ex)
            {
                ManagedCommon.Logger.LogError("Pending OCR language pack install failed.", ex);
            }
        }

        private void CreateTrayIcon()
        {
            // Load tray icon from embedded resource (solmeto.png registered as Resource in csproj)
            var iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/solmeto.png"))?.Stream;
            if (iconStream is not null)
            {
                // The bitmap is disposed after GetHicon, while the icon keeps the separate handle
                // it was given. When the resource is missing, the system application icon is used.
                using var bmp = new System.Drawing.Bitmap(iconStream);
                _trayIcon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
            }

            _trayTierItem = new ToolStripMenuItem("Plan: …") { Enabled = false, Visible = MonetizationEnabled };
            _trayStillImageModeItem = new ToolStripMenuItem(Solmeto.Properties.Resources.Tray_StillImageMode) { CheckOnClick = false };
            _trayStillImageModeItem.Click += TrayStillImageMode_Click;

            var contextMenu = new ContextMenuStrip();
            contextMenu.Opening += TrayMenu_Opening;
            contextMenu.Items.Add(_trayTierItem);
            contextMenu.Items.Add(_trayStillImageModeItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(Solmeto.Properties.Resources.Tray_OpenSettings, null, (_, _) => OpenSettingsWindow());
            contextMenu.Items.Add(Solmeto.Properties.Resources.Tray_RestartGuide, null, (_, _) => RestartGuide());
            // Sign-out is marshalled onto the dispatcher because it disposes services and opens a
            // WPF window.
            contextMenu.Items.Add(Solmeto.Properties.Resources.Tray_Logout, null, (_, _) => Dispatcher.Invoke(SignOut));

            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(Solmeto.Properties.Resources.Tray_Exit, null, (_, _) => Shutdown());

            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            string versionString = version is not null
                ? $" v{version.Major}.{version.Minor}.{version.Build}"
                : "";

            _notifyIcon = new NotifyIcon
            {
                Icon = _trayIcon ?? System.Drawing.SystemIcons.Application,
                Text = "Glean" + versionString,
                ContextMenuStrip = contextMenu,
                Visible = true,
            };

            _notifyIcon.MouseClick += (_, e) =>
            {
                // A left click launches the OCR overlay on every screen, while a right click shows
                // the context menu.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    Dispatcher.Invoke(WindowUtilities.LaunchOCROverlayOnEveryScreen);
                }
            };
        }

        private void RestartGuide()
        {
            var utils = SettingsUtils.Default;
            var settings = utils.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto));
            // Clearing the persisted flag before showing the guide makes it behave like a first
            // run.
            settings.Properties.OnboardingGuideShown = false;
            settings.Save(utils);

            Dispatcher.Invoke(() => new OnboardingGuideWindow().Show());
        }

        private void TrayMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Sync the still-image mode checkbox with the current setting before showing
            if (_trayStillImageModeItem is not null)
            {
                // Settings are read again on every open, so changes made in the settings window
                // show up in the checkbox.
                var settings = SettingsUtils.Default.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto));
                _trayStillImageModeItem.Checked = settings.Properties.StillImageModeEnabled;
            }

            if (_trayTierItem is not null && MonetizationEnabled)
            {
                _trayTierItem.Visible = true;
                // With a LocalSubscriptionService the cast yields null, so the text stays "Plan:
                // …" and a warm-up is started on every open.
                var cached = (SubscriptionService as StripeSubscriptionService)?.CachedTier;
                SetTrayTierText(cached);
                if (cached is null)
                {
                    _ = WarmSubscriptionCacheAsync();
                }
            }
            else if (_trayTierItem is not null)
            {
                _trayTierItem.Visible = false;
            }
        }

        private void TrayStillImageMode_Click(object? sender, EventArgs e)
        {
            var utils = SettingsUtils.Default;
            var settings = utils.GetSettingsOrDefault<SolmetoSettings>(nameof(Solmeto));
            // The setting is toggled and saved from the stored value, not from the menu check
            // state, which is only updated afterwards.
            settings.Properties.StillImageModeEnabled = !settings.Properties.StillImageModeEnabled;
            settings.Save(utils);

            // Update checkbox to reflect new state
            if (_trayStillImageModeItem is not null)
            {
                _trayStillImageModeItem.Checked = settings.Properties.StillImageModeEnabled;
            }
        }

        private void OpenSettingsWindow()
        {
            // GetOrCreate returns the shared settings window; Show and Activate bring it to the
            // front whether or not it existed.
            var settingsWindow = SettingsWindow.GetOrCreate(ApiKeyManager);
            settingsWindow.Show();
            settingsWindow.Activate();
        }

        internal void SignOut()
        {
            // Dispose services — releases keyboard hook and HTTP connections.
            keyboardMonitor?.Dispose();
            // EventMonitor is only dropped, while the keyboard hook is disposed first so it stops
            // capturing before the onboarding window appears.
            keyboardMonitor = null;
            eventMonitor = null;
            (TranslationService as IDisposable)?.Dispose();
            TranslationService = null;
            _subscriptionEventMonitor?.Dispose();
            _subscriptionEventMonitor = null;
            _subscriptionRefreshTimer?.Stop();
            _subscriptionRefreshTimer = null;
            // Setting these services to null makes the next StartMonitors build fresh instances
            // with the next user's token.
            SubscriptionService = null;

            // Clear auth state: log out, then clear local storage.
            _ = AuthService?.LogoutAsync();
            RemoteAuthService.ClearAll();

            var onboarding = new OnboardingWindow();
            onboarding.Show();
        }

        private void OnSubscriptionTokenRejected(StripeSubscriptionService source)
        {
            Dispatcher.Invoke(() =>
            {
                // A rejection from a service that SignOut has already replaced or cleared is
                // ignored, which prevents a second sign-out.
                if (!ReferenceEquals(SubscriptionService, source))
                    return;

                ManagedCommon.Logger.LogInfo("Subscription endpoint rejected the stored token (401); forcing sign-out so the user can re-authenticate.");
                ShowTrayNotification("Your session has expired. Please sign in again.");
                SignOut();
            });
        }

        private void SetTrayTierText(SubscriptionTier? tier)
        {
            if (_trayTierItem is not null)
                _trayTierItem.Text = tier is { } t ? $"Plan: {t}" : "Plan: …";
        }

        private async Task RefreshAppConfigAsync()
        {
            var config = await AppConfigService.FetchAsync();
            // A failed fetch returns null and keeps the cached config. A successful one is saved
            // first, so the next start's LoadCached sees it.
            if (config is null) return;
            AppConfigService.SaveCache(config);
            _appConfig = config;
        }

        private async Task WarmSubscriptionCacheAsync()
        {
            var tier = (SubscriptionService as StripeSubscriptionService)?.CachedTier;
            // The loop makes at most two fetches, three seconds apart. If the first leaves
            // CachedTier null, the method waits, fetches again, and gives up quietly when the tier
            // is still null.
            for (var attempt = 0; attempt < 2 && tier is null; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(TimeSpan.FromSeconds(3));
                await SubscriptionService!.GetSubscriptionInfoAsync();
                tier = (SubscriptionService as StripeSubscriptionService)?.CachedTier;
            }
            if (tier is null)
                return;
            await Dispatcher.InvokeAsync(() => SetTrayTierText(tier));
        }

        private async Task OnSubscriptionTierChangedAsync(string newTier)
        {
            if (SubscriptionService is not StripeSubscriptionService remote)
                return;

            // The tier is captured before the cache is invalidated; otherwise the Pro-to-other
            // comparison below would have nothing to compare against.
            var previousTier = remote.CachedTier;
            remote.InvalidateCache();
            var info = await remote.GetSubscriptionInfoAsync();
            ManagedCommon.Logger.LogInfo($"Subscription event received: previous={previousTier}, new={info.Tier}");

            await Dispatcher.InvokeAsync(() => SetTrayTierText(info.Tier));

            // A notice is sent only on a drop from Pro, and only when Pro was cached before. If
            // the cache was empty, the change just updates the tray text.
            if (MonetizationEnabled && previousTier == SubscriptionTier.Pro && info.Tier != SubscriptionTier.Pro)
            {
                ShowTrayNotification("Your Glean Pro subscription has ended.");
                await Dispatcher.InvokeAsync(Solmeto.Settings.SettingsWindow.RefreshIfOpen);
            }
        }

        /// <summary>
        /// Hourly backstop re-fetch of the subscription state. The subscription event stream
        /// is the primary mechanism, but it is lost while the process is down or its stream has
        /// been disturbed, which would leave cancellations invisible in the settings UI until restart.
        /// </summary>
        private async void OnSubscriptionRefreshTick(object? sender, EventArgs e)
        {
            // DispatcherTimer ticks run on the UI thread, so the tray text and settings refresh
            // below are called directly.
            if (SubscriptionService is not StripeSubscriptionService remote)
                return;

            var previousTier = remote.CachedTier;
            remote.InvalidateCache();
            var info = await remote.GetSubscriptionInfoAsync();
            ManagedCommon.Logger.LogInfo($"Subscription refresh tick: previous={previousTier}, current={info.Tier}");

            SetTrayTierText(info.Tier);

            if (MonetizationEnabled && previousTier == SubscriptionTier.Pro && info.Tier != SubscriptionTier.Pro)
            {
                ShowTrayNotification("Your Glean Pro subscription has ended.");
                SettingsWindow.RefreshIfOpen();
            }
        }

        internal static void ShowTrayNotification(string message)
        {
            try
            {
                // Escaping keeps XML characters in the message from breaking the toast markup; for
                // example, "A & B" becomes "A &amp; B".
                var escaped = System.Security.SecurityElement.Escape(message);
                var xml = new XmlDocument();
                xml.LoadXml($"<toast><visual><binding template=\"ToastGeneric\"><text>Glean</text><text>{escaped}</text></binding></visual></toast>");
                var toast = new global::Windows.UI.Notifications.ToastNotification(xml);
                // The notifier uses the same AppUserModelID registered at startup so the toast
                // shows the registered name and icon. Any failure is only logged.
                global::Windows.UI.Notifications.ToastNotificationManager
                    .CreateToastNotifier(ToastAppId)
                    .Show(toast);
            }
            catch (Exception ex)
            {
                ManagedCommon.Logger.LogError(nameof(ShowTrayNotification), ex);
            }
        }

        private void PrimeWpfRenderer()
        {
            // A 1x1 transparent window placed far off-screen and never activated is used to start
            // WPF rendering before real windows appear.
            var warmupWindow = new System.Windows.Window
            {
                Width = 1,
                Height = 1,
                WindowStyle = System.Windows.WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                Left = -10000,
                Top = -10000,
            };
            warmupWindow.Show();
            var hwnd = new WindowInteropHelper(warmupWindow).Handle;
            // Adding WS_EX_TOOLWINDOW keeps the hidden window out of the Alt+Tab list.
            OSInterop.SetWindowLong(hwnd, OSInterop.GWL_EXSTYLE,
                OSInterop.GetWindowLong(hwnd, OSInterop.GWL_EXSTYLE) | OSInterop.WS_EX_TOOLWINDOW);
            // The window is left open so SystemThemeWatcher has a live window through which system
            // theme changes reach the application theme.
            Wpf.Ui.Appearance.SystemThemeWatcher.Watch(warmupWindow, Wpf.Ui.Controls.WindowBackdropType.None, true);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Cancelling stops the native wait loop before shutdown continues. The mutex is
            // released here unless RestartApp or the duplicate-instance path already cleared it.
            NativeThreadCTS.Cancel();
            _instanceMutex?.ReleaseMutex();
            base.OnExit(e);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Releases the hook, services and tray icon when the Exit event fires.
            Dispose();
        }
    }
}
