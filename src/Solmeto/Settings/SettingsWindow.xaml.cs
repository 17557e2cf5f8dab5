/*
 * Runs a single-instance WPF settings window that loads the saved module settings into its
 * controls, lets the user edit them, and writes most of them back only when Save is pressed. A
 * static _instance and a few static entry points let other code open the window, push recorded
 * shortcut keys into it or refresh its account pane. Window_Loaded fills every pane from the
 * settings file and starts a timer that copies the language-pack service's install progress into
 * bindable rows. The account, subscription, update and API-key sections call app-wide services
 * asynchronously and show their results by toggling control visibility. Theme choices are
 * previewed live and reverted when the window closes, unless Save or Cancel has set _themeSaved
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ManagedCommon;
using Solmeto.Helpers;
using Solmeto.Services.Auth;
using Solmeto.Services.Auth.Remote;
using Solmeto.Services.LanguagePacks;
using Solmeto.Services.Subscription;
using Solmeto.Services.Subscription.Remote;
using Solmeto.Translation;
using Solmeto.UI.Auth;
using Microsoft.PowerToys.Settings.UI.Library;
using Microsoft.PowerToys.Settings.UI.Library.Utilities;

namespace Solmeto.Settings;

public partial class SettingsWindow : System.Windows.Window
{
    // Set to true by Save/Cancel to prevent the Closed handler
    // from reverting the theme preview after the window has already acted.
    private bool _themeSaved;
    /// <summary>
    /// The one open window. GetOrCreate sets it and the constructor's Closed handler clears it, so
    /// the static members below do nothing while no window is open.
    /// </summary>
    private static SettingsWindow? _instance;
    /// <summary>
    /// Must agree with the order of the NavList items and with the matching case in
    /// NavList_SelectionChanged, which uses this constant for the last pane.
    /// </summary>
    internal const int LanguagePacksNavIndex = 5; // 0-based position of the Language Packs NavList item
    /// <summary>
    /// Reports false when no window is open, because the null instance falls through to the
    /// default.
    /// </summary>
    internal static bool IsRecordingShortcut => _instance?._isRecording ?? false;
    /// <summary>
    /// Pushed keys are dropped when no window is open, and ApplyRecordedKeys ignores them unless
    /// recording is in progress.
    /// </summary>
    internal static void PushRecordedKeys(List<string> sortedKeys) => _instance?.ApplyRecordedKeys(sortedKeys);

    // Modifier canonical order: Win, Ctrl, Alt, Shift.
    internal static int ModifierOrder(string key) => key switch
    {
        "Win" => 0,
        "Ctrl" => 1,
        "Alt" => 2,
        "Shift" => 3,
        _ => 99,
    };

    /// <summary>Returns the already-open single instance, bringing it to front, or creates a new one.</summary>
    public static SettingsWindow GetOrCreate(IApiKeyManager apiKeyManager)
    {
        // Only a visible instance is reused. An instance that exists but is not visible is
        // replaced by a new window.
        if (_instance?.IsVisible == true)
        {
            _instance.Activate();
            return _instance;
        }
        // The new window is not shown here; the caller must call Show.
        _instance = new SettingsWindow(apiKeyManager);
        return _instance;
    }

    /// <summary>Refreshes account UI when the single settings window is already open.</summary>
    internal static void RefreshIfOpen()
    {
        // Does nothing unless a window is visible, so callers can invoke it freely after sign-in
        // or subscription changes.
        if (_instance?.IsVisible == true)
            _instance.RefreshAccountSection();
    }

    /// <summary>
    /// Used when the saved shortcut is empty or whitespace, and by the reset button.
    /// </summary>
    private const string DefaultShortcut = "Win + Shift + G";

    /// <summary>
    /// Each handler that persists something reads a fresh copy of the settings through this object,
    /// changes it and saves it, rather than holding one shared copy.
    /// </summary>
    private readonly SettingsUtils _settingsUtils = SettingsUtils.Default;
    private readonly IApiKeyManager _apiKeyManager;

    /// <summary>
    /// True only after the user has edited the password box. Saving the API key is skipped while
    /// this is false, so the masked placeholder is never stored as a key.
    /// </summary>
    private bool _apiKeyDirty;
    private bool _isRecording;
    /// <summary>
    /// The last accepted shortcut. It is written to the settings only by SaveButton_Click, and
    /// StopRecording shows it again when recording ends without a new combination.
    /// </summary>
    private string _pendingShortcut = DefaultShortcut;
    /// <summary>
    /// Theme in effect when the pane loaded. Cancel, and closing without Save, restore it after a
    /// live preview.
    /// </summary>
    private string _originalTheme = "System";
    /// <summary>
    /// Set by ShowUpdateBanner and cleared on dismiss; the banner button does nothing while it is
    /// null.
    /// </summary>
    private string? _updateDownloadUrl;

    /// <summary>
    /// Private, so windows can only be created through GetOrCreate and the single-instance rule
    /// holds.
    /// </summary>
    private SettingsWindow(IApiKeyManager apiKeyManager)
    {
        _apiKeyManager = apiKeyManager;
        InitializeComponent();

        // System theme watcher — adapts colors when the OS theme changes live.
        Wpf.Ui.Appearance.SystemThemeWatcher.Watch(this, Wpf.Ui.Controls.WindowBackdropType.None, true);

        // Without the _themeSaved check, a previewed theme would outlive a window closed with its
        // title-bar button. Clearing _instance makes the next GetOrCreate build a fresh window,
        // and clearing _isRecording keeps IsRecordingShortcut from reporting a closed window.
        Closed += (_, _) =>
        {
            if (!_themeSaved)
            {
                App.ApplyAppTheme(_originalTheme); // revert
            }
            _isRecording = false;
            _instance = null;
        };
    }

    // ---- Lifecycle -------------------------------------------------------

    private readonly System.Collections.ObjectModel.ObservableCollection<LanguagePackRow> _langPacks = new();

    /// <summary>
    /// Loads every pane in order: account data, both language lists, then the saved settings copied
    /// into the controls, then update state. The list sources must exist before their saved
    /// selections are applied.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Cap the window height to the visible work area so it never overflows on
        // small screens or at high display scaling. SizeToContent="Height" still
        // sizes the window to content below this cap; content that exceeds it
        // scrolls inside the pane's own ScrollViewer.
        var workArea = SystemParameters.WorkArea;
        // For example, a 1040-pixel-high work area gives a 1020-pixel cap, which leaves a small
        // margin.
        MaxHeight = workArea.Height - 20;

        // Drop the cached subscription so the account section shows fresh data.
        (((App)App.Current).SubscriptionService as StripeSubscriptionService)?.InvalidateCache();
        // This is async void, so the account data loads while the rest of this method goes on
        // filling the other panes.
        RefreshAccountSection();

        // The combo needs its items and value path before TargetLanguageCombo.SelectedValue is set
        // below, or the saved code would have nothing to match.
        PopulateLanguageList();
        // Besides building the rows, this starts the progress-sync timer that the Closed handler
        // added below stops.
        PopulateLanguagePacks();
        // GetSettingsOrDefault gives default values when no settings have been saved yet.
        var s = _settingsUtils.GetSettingsOrDefault<SolmetoSettings>(SolmetoSettings.ModuleName);

        // Empty or whitespace shortcuts fall back to the default, so ShortcutText always shows a
        // usable combination.
        _pendingShortcut = string.IsNullOrWhiteSpace(s.Properties.ActivationShortcut)
            ? DefaultShortcut
            : s.Properties.ActivationShortcut;
        ShortcutText.Text = _pendingShortcut;

        TranslationEnabledToggle.IsChecked = s.Properties.TranslationEnabled;
        AutoTranslateToggle.IsChecked = s.Properties.AutoTranslateOnCapture;
        ShowContextualToggle.IsChecked = s.Properties.ShowContextualTranslation;
        AutoCopyToggle.IsChecked = s.Properties.AutoCopyTranslationToClipboard;
        // A missing target language falls back to the "en" code, which is one of the entries that
        // PopulateLanguageList builds.
        var savedLang = string.IsNullOrWhiteSpace(s.Properties.TargetTranslationLanguage)
            ? "en"
            : s.Properties.TargetTranslationLanguage;
        TargetLanguageCombo.SelectedValue = savedLang;
        NeverAutoDismissToggle.IsChecked = s.Properties.NeverAutoDismissOverlay;
        // Keeps the slider within its 5 to 60 second range even if the file holds another value;
        // for example 3 becomes 5 and 120 becomes 60.
        var savedTimeout = Math.Clamp(s.Properties.OverlayDismissTimeoutSeconds, 5, 60);
        TimeoutSlider.Value = savedTimeout;
        TimeoutLabel.Text = $"{savedTimeout} s";
        // Mirrors NeverAutoDismissToggle_Changed for the initial state, because the toggle is set
        // above before this row's state is known.
        TimeoutRow.IsEnabled = !s.Properties.NeverAutoDismissOverlay;

        // Each ComboBoxItem's Tag holds the theme name that is compared against the saved value.
        var savedTheme = s.Properties.AppTheme ?? "System";
        foreach (ComboBoxItem item in AppThemeCombo.Items)
        {
            if ((string?)item.Tag == savedTheme)
            {
                AppThemeCombo.SelectedItem = item;
                break;
            }
        }
        // A saved theme that matches no item tag selects the first item, which the inline comment
        // treats as System.
        if (AppThemeCombo.SelectedItem == null)
        {
            AppThemeCombo.SelectedIndex = 0; // fallback: System
        }
        // _originalTheme takes the saved string as it stands, even when no item matched it, so
        // Cancel reapplies exactly what was stored.
        _originalTheme = savedTheme;
        // The handler is attached only after the saved theme is selected, so loading does not fire
        // a preview; from here on each selection change applies its theme at once.
        AppThemeCombo.SelectionChanged += AppThemeCombo_SelectionChanged;

        // An empty string stands for the item whose Tag is empty; when nothing matches, the first
        // item is selected.
        var savedAppLang = s.Properties.AppLanguage ?? string.Empty;
        foreach (ComboBoxItem item in AppLanguageCombo.Items)
        {
            if ((string?)item.Tag == savedAppLang)
            {
                AppLanguageCombo.SelectedItem = item;
                break;
            }
        }
        if (AppLanguageCombo.SelectedItem == null)
            AppLanguageCombo.SelectedIndex = 0;

        // The startup state comes from the actual registration rather than from the RunOnStartup
        // setting, so the toggle shows what is really in effect.
        RunOnStartupToggle.IsChecked = StartupRegistration.IsRegistered();
        StillImageModeToggle.IsChecked = s.Properties.StillImageModeEnabled;
        RecordHistoryToggle.IsChecked = s.Properties.RecordTranslationHistory;
        AutoCheckUpdatesToggle.IsChecked = s.Properties.AutoCheckUpdates;

        var ver = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        AppVersionText.Text = ver is not null ? $"Glean v{ver.Major}.{ver.Minor}.{ver.Build}" : "Glean";

        // Fills the password box and status text; the dirty flag is reset right after.
        RefreshApiKeyStatus();

        // _apiKeyDirty is set to true by PasswordChanged whenever we set the display
        // placeholder, so reset it after the initial load to prevent an unwanted save.
        _apiKeyDirty = false;

        // Show the first pane (Account) by default.
        NavList.SelectedIndex = 0;

        // The event subscription lives only as long as the window, because the Closed handler
        // registered next removes it.
        Solmeto.Services.UpdateCheckService.UpdateAvailable += OnUpdateAvailable;
        // This second Closed handler also stops the language-pack timer, which would otherwise
        // keep ticking against a closed window.
        Closed += (_, _) =>
        {
            _syncTimer?.Stop();
            Solmeto.Services.UpdateCheckService.UpdateAvailable -= OnUpdateAvailable;
        };

        // Show banner immediately if an update was found before this window was opened.
        if (Solmeto.Services.UpdateCheckService.AvailableUpdate is { } cached)
            ShowUpdateBanner(cached);
    }

    /// <summary>
    /// Dispatcher.Invoke moves the banner update onto the UI thread whichever thread raised the
    /// event. It re-reads AvailableUpdate rather than relying on event data.
    /// </summary>
    private void OnUpdateAvailable()
    {
        Dispatcher.Invoke(() =>
        {
            if (Solmeto.Services.UpdateCheckService.AvailableUpdate is { } upd)
                ShowUpdateBanner(upd);
        });
    }

    /// <summary>
    /// The resource string is a format with the version number as its only argument.
    /// </summary>
    private void ShowUpdateBanner(Solmeto.Services.UpdateInfo upd)
    {
        UpdateBannerText.Text = string.Format(
            Solmeto.Properties.Resources.General_UpdateAvailable, upd.Version);
        _updateDownloadUrl = upd.DownloadUrl;
        UpdateBanner.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Does nothing until a banner has supplied a download address.
    /// </summary>
    private void UpdateBannerButton_Click(object sender, RoutedEventArgs e)
    {
        if (_updateDownloadUrl is not null)
            BrowserLauncher.Open(_updateDownloadUrl, "update download");
    }

    /// <summary>
    /// Tells the service to dismiss the current update before hiding the banner, then forgets the
    /// address so the banner button does nothing.
    /// </summary>
    private void DismissBannerButton_Click(object sender, RoutedEventArgs e)
    {
        Solmeto.Services.UpdateCheckService.DismissCurrentUpdate();
        UpdateBanner.Visibility = System.Windows.Visibility.Collapsed;
        _updateDownloadUrl = null;
    }

    /// <summary>
    /// The button stays disabled while the check runs, which prevents overlapping manual checks.
    /// </summary>
    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdatesButton.IsEnabled = false;
        UpdateCheckSpinner.Visibility = System.Windows.Visibility.Visible;
        UpdateCheckResult.Visibility = System.Windows.Visibility.Collapsed;

        // isManualCheck is passed as true so the service can tell this request from a background
        // check.
        await Solmeto.Services.UpdateCheckService.CheckAsync(isManualCheck: true);

        UpdateCheckSpinner.Visibility = System.Windows.Visibility.Collapsed;
        // The up-to-date message is shown only when no update is known; when one is found, this
        // handler shows nothing itself.
        if (Solmeto.Services.UpdateCheckService.AvailableUpdate is null)
        {
            UpdateCheckResult.Text = Solmeto.Properties.Resources.General_UpToDate;
            UpdateCheckResult.Visibility = System.Windows.Visibility.Visible;
        }
        CheckUpdatesButton.IsEnabled = true;
    }

    // ---- Navigation ------------------------------------------------------

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // All panes are hidden first, so exactly one is visible afterwards. An index outside 0 to
        // 5, such as -1 when nothing is selected, leaves every pane hidden.
        ScrollGeneral.Visibility = System.Windows.Visibility.Collapsed;
        ScrollTranslation.Visibility = System.Windows.Visibility.Collapsed;
        ScrollAccount.Visibility = System.Windows.Visibility.Collapsed;
        ScrollAppearance.Visibility = System.Windows.Visibility.Collapsed;
        ScrollAppLanguage.Visibility = System.Windows.Visibility.Collapsed;
        ScrollLanguagePacks.Visibility = System.Windows.Visibility.Collapsed;

        switch (NavList.SelectedIndex)
        {
            case 0:
                ScrollAccount.Visibility = System.Windows.Visibility.Visible;
                break;
            case 1:
                ScrollGeneral.Visibility = System.Windows.Visibility.Visible;
                break;
            case 2:
                ScrollTranslation.Visibility = System.Windows.Visibility.Visible;
                break;
            case 3:
                ScrollAppearance.Visibility = System.Windows.Visibility.Visible;
                break;
            case 4:
                ScrollAppLanguage.Visibility = System.Windows.Visibility.Visible;
                break;
            case LanguagePacksNavIndex:
                ScrollLanguagePacks.Visibility = System.Windows.Visibility.Visible;
                break;
        }
    }

    /// <summary>Opens Settings focused on the Language Packs pane.</summary>
    public static void ShowLanguagePacks(IApiKeyManager apiKeyManager)
    {
        // Reuses the open window when there is one, so this moves an existing window to the
        // Language Packs pane instead of opening a second one.
        var window = GetOrCreate(apiKeyManager);
        window.Show();
        window.Activate();
        window.NavList.SelectedIndex = LanguagePacksNavIndex;
    }

    /// <summary>
    /// Rebuilds the rows from the service catalog each time, with each row's installed state read
    /// at that moment.
    /// </summary>
    private void PopulateLanguagePacks()
    {
        _langPacks.Clear();
        foreach (var pack in LanguagePackService.Catalog)
            _langPacks.Add(new LanguagePackRow(pack, LanguagePackService.IsInstalled(pack.Tag)));

        LangPackList.ItemsSource = _langPacks;

        // Reattach to an in-flight install instead of starting a second one.
        var activeTag = LanguagePackService.ActiveInstallTag;
        // When an install started earlier is still running, its row is marked busy with the
        // current percentage, so the user sees progress instead of an Install button.
        if (activeTag != null)
        {
            var row = _langPacks.FirstOrDefault(r => r.Tag == activeTag);
            if (row != null)
            {
                row.IsBusy = true;
                row.Percent = LanguagePackService.ActiveInstallPercent;
            }
        }

        // The timer is created once and reused. Its 500 ms ticks drive SyncTimer_Tick until the
        // Closed handler stops it.
        if (_syncTimer == null)
        {
            _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _syncTimer.Tick += SyncTimer_Tick;
        }
        _syncTimer.Start();
    }

    private DispatcherTimer? _syncTimer;

    /// <summary>
    /// Polls the service rather than subscribing to it. While an install is active, only the
    /// matching row is updated; once none is active, the rows left busy are cleared.
    /// </summary>
    private void SyncTimer_Tick(object? sender, EventArgs e)
    {
        var tag = LanguagePackService.ActiveInstallTag;
        if (tag != null)
        {
            var row = _langPacks.FirstOrDefault(r => r.Tag == tag);
            if (row != null)
            {
                row.IsBusy = true;
                row.Percent = LanguagePackService.ActiveInstallPercent;
            }
        }
        else
        {
            // With no install active, every row still marked busy, other than one being
            // uninstalled, is cleared and its installed state re-read.
            foreach (var row in _langPacks.Where(r => r.IsBusy && !r.IsUninstalling))
            {
                row.IsBusy = false;
                row.IsInstalled = LanguagePackService.IsInstalled(row.Tag);
            }
        }
    }

    /// <summary>
    /// The clicked element's Tag carries the pack tag. The guard skips unknown, busy or
    /// already-installed rows, so a double click cannot start a second install.
    /// </summary>
    private async void InstallPack_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        var row = _langPacks.FirstOrDefault(r => r.Tag == tag);
        if (row == null || row.IsBusy || row.IsInstalled) return;

        LangPacksMessage.Visibility = System.Windows.Visibility.Collapsed;
        row.Percent = 0;
        row.IsBusy = true;
        // A Progress<T> created on the UI thread posts its callbacks back through that thread's
        // synchronization context, so setting row.Percent here is done on the UI thread.
        var progress = new Progress<PackProgress>(p => row.Percent = p.Percent);
        InstallResult result;
        try
        {
            // The service takes a collection of tags; a single-element array installs just this
            // pack.
            result = await LanguagePackService.InstallAsync(new[] { tag }, progress);
        }
        catch (Exception ex)
        {
            Logger.LogError("Language pack install failed.", ex);
            // An exception becomes a LaunchFailed result carrying its message, so it is reported
            // through the same path as a failure that the service returns.
            result = new InstallResult { Outcome = InstallOutcome.LaunchFailed, Message = ex.Message };
        }
        row.IsBusy = false;
        // The installed state is read again from the service instead of being inferred from the
        // outcome, because a partial failure may still have installed the pack.
        row.IsInstalled = LanguagePackService.IsInstalled(tag);

        ShowLangPacksResult(result);
    }

    private void ShowLangPacksResult(InstallResult result)
    {
        // Outcomes without an entry, including success, map to null, which hides the message.
        // LaunchFailed appends the detail text after a space when there is any, for example the
        // exception message.
        var message = result.Outcome switch
        {
            InstallOutcome.ElevationDeclined => Solmeto.Properties.Resources.LangPack_InstallElevationDeclined,
            InstallOutcome.LaunchFailed => Solmeto.Properties.Resources.LangPack_InstallLaunchFailed
                                          + (string.IsNullOrEmpty(result.Message) ? "" : " " + result.Message),
            InstallOutcome.PartialFailure => Solmeto.Properties.Resources.LangPack_InstallPartialFailure,
            InstallOutcome.InsufficientDiskSpace => Solmeto.Properties.Resources.LangPack_InstallDiskSpace,
            _ => null,
        };

        if (string.IsNullOrWhiteSpace(message))
        {
            LangPacksMessage.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        LangPacksMessage.Text = message;
        LangPacksMessage.Foreground = System.Windows.Media.Brushes.OrangeRed;
        LangPacksMessage.Visibility = System.Windows.Visibility.Visible;
        // Install failures are also raised as a tray notification, in addition to the inline text.
        App.ShowTrayNotification(message);
    }

    /// <summary>
    /// The same guards as install apply in reverse: the row must exist, must not be busy and must
    /// be installed.
    /// </summary>
    private async void UninstallPack_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        var row = _langPacks.FirstOrDefault(r => r.Tag == tag);
        if (row == null || row.IsBusy || !row.IsInstalled) return;

        // The en-US pack is always kept.
        if (string.Equals(tag, "en-US", StringComparison.OrdinalIgnoreCase))
        {
            LangPacksMessage.Text = Solmeto.Properties.Resources.LangPack_EnUsRequired;
            LangPacksMessage.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        // Guard the configured preference.
        var preferred = _settingsUtils.GetSettingsOrDefault<SolmetoSettings>(SolmetoSettings.ModuleName)
            .Properties.PreferredLanguage;
        // The preferred language is read fresh from the settings file and compared without regard
        // to case. Removing that pack gets a stronger confirmation text; both texts take the
        // display name.
        var confirmBody = string.Equals(tag, preferred, StringComparison.OrdinalIgnoreCase)
            ? string.Format(Solmeto.Properties.Resources.LangPack_ConfirmRemoveActive, row.DisplayName)
            : string.Format(Solmeto.Properties.Resources.LangPack_ConfirmRemove, row.DisplayName);
        var confirm = System.Windows.MessageBox.Show(
            confirmBody, Solmeto.Properties.Resources.LangPack_UninstallDialogTitle,
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        // Any answer other than Yes, including closing the dialog, cancels without changing
        // anything.
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        LangPacksMessage.Visibility = System.Windows.Visibility.Collapsed;
        row.IsUninstalling = true; // Remove button → "Removing…" until done
        row.IsBusy = true;          // also disables both buttons so it can't be double-clicked
        UninstallResult result;
        try
        {
            result = await LanguagePackService.UninstallAsync(new[] { tag });
        }
        catch (Exception ex)
        {
            Logger.LogError("Language pack uninstall failed.", ex);
            result = new UninstallResult { Outcome = UninstallOutcome.LaunchFailed, Message = ex.Message };
        }
        // Both flags are cleared before the installed state is re-read, so SyncTimer_Tick sees an
        // ordinary row again.
        row.IsBusy = false;
        row.IsUninstalling = false;
        row.IsInstalled = LanguagePackService.IsInstalled(tag);

        ShowUninstallResult(result);
    }

    /// <summary>
    /// Same mapping as ShowLangPacksResult, with no disk-space case, no tray notification and no
    /// foreground colour set here.
    /// </summary>
    private void ShowUninstallResult(UninstallResult result)
    {
        var message = result.Outcome switch
        {
            UninstallOutcome.ElevationDeclined => Solmeto.Properties.Resources.LangPack_UninstallElevationDeclined,
            UninstallOutcome.LaunchFailed => Solmeto.Properties.Resources.LangPack_UninstallLaunchFailed
                                            + (string.IsNullOrEmpty(result.Message) ? "" : " " + result.Message),
            UninstallOutcome.PartialFailure => Solmeto.Properties.Resources.LangPack_UninstallPartialFailure,
            _ => null,
        };

        if (string.IsNullOrWhiteSpace(message))
        {
            LangPacksMessage.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        LangPacksMessage.Text = message;
        LangPacksMessage.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Hides every optional account row first, so nothing left over from an earlier call shows
    /// while loading. The finally block always hides the loading panel. An early return or an
    /// exception leaves AccountInfoPanel hidden.
    /// </summary>
    private async void RefreshAccountSection()
    {
        AccountLoadingPanel.Visibility = System.Windows.Visibility.Visible;
        AccountInfoPanel.Visibility = System.Windows.Visibility.Collapsed;
        RenewalRow.Visibility = System.Windows.Visibility.Collapsed;
        CancelsRow.Visibility = System.Windows.Visibility.Collapsed;
        BillingIntervalRow.Visibility = System.Windows.Visibility.Collapsed;
        ManageSubscriptionLink.Visibility = System.Windows.Visibility.Collapsed;
        CheckoutStatusText.Visibility = System.Windows.Visibility.Collapsed;
        RefreshSubscriptionButton.Visibility = System.Windows.Visibility.Collapsed;
        HistoryCard.Visibility = System.Windows.Visibility.Collapsed;

        // Ensure subscription card is visible in the normal monetised path.
        SubscriptionCard.Visibility = System.Windows.Visibility.Visible;

        try
        {
            // Load the profile from the auth service, or the stored profile when there is none.
            var authService = ((App)App.Current).AuthService;
            // With no auth service, the profile stored locally by the remote auth service is used,
            // so the pane can still show data.
            var profile = authService != null
                ? await authService.GetCurrentUserAsync()
                : RemoteAuthService.GetStoredProfile();
            // With no profile there is nothing to show; the finally block still removes the
            // spinner.
            if (profile == null) return;

            AccountEmail.Text = profile.Email;
            // The dash placeholder matters to EditDisplayName_Click, which treats it as an empty
            // name.
            AccountDisplayName.Text = string.IsNullOrEmpty(profile.DisplayName) ? "—" : profile.DisplayName;

            // With monetization off, the subscription card is replaced by the history card and the
            // header slot, and no subscription calls are made.
            if (!((App)App.Current).MonetizationEnabled)
            {
                SubscriptionCard.Visibility = System.Windows.Visibility.Collapsed;
                HistoryCard.Visibility = System.Windows.Visibility.Visible;
                HeaderAdSlot.Visibility = System.Windows.Visibility.Visible;
                AccountInfoPanel.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            var subscriptionService = ((App)App.Current).SubscriptionService;
            if (subscriptionService != null)
            {
                // The tier enum's name is shown as it stands, and the header slot is visible only
                // for the Free tier.
                var subInfo = await subscriptionService.GetSubscriptionInfoAsync();
                AccountTier.Text = subInfo.Tier.ToString();
                HeaderAdSlot.Visibility = subInfo.Tier == SubscriptionTier.Free
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                if (subInfo.Tier == SubscriptionTier.Free)
                {
                    // Usage is fetched only for free accounts. Today's count and the daily limit
                    // are the two format arguments of the resource text.
                    var usage = await subscriptionService.GetUsageSummaryAsync();
                    UsageText.Text = string.Format(Solmeto.Properties.Resources.Account_UsageToday, usage.TranslationsToday, usage.DailyLimit);
                    UsageRow.Visibility = System.Windows.Visibility.Visible;
                    UpgradeButton.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // Pro: hide usage + upgrade, show only relevant billing rows
                    UsageRow.Visibility = System.Windows.Visibility.Collapsed;
                    UpgradeButton.Visibility = System.Windows.Visibility.Collapsed;

                    // A pending cancellation takes precedence: when a cancel date exists, the
                    // renewal row stays hidden, so at most one of the two date rows is shown.
                    if (subInfo.IsCanceling && subInfo.CancelsAt.HasValue)
                    {
                        // The date is converted to local time and shown as day, abbreviated month
                        // name and four-digit year.
                        CancelsDateText.Text = subInfo.CancelsAt.Value.ToLocalTime().ToString("d MMM yyyy");
                        CancelsRow.Visibility = System.Windows.Visibility.Visible;
                    }
                    else if (subInfo.RenewsAt.HasValue)
                    {
                        RenewalDateText.Text = subInfo.RenewsAt.Value.ToLocalTime().ToString("d MMM yyyy");
                        RenewalRow.Visibility = System.Windows.Visibility.Visible;
                    }

                    if (!string.IsNullOrEmpty(subInfo.BillingInterval))
                    {
                        // Only the exact string "yearly" shows the yearly text; any other
                        // non-empty interval is shown as monthly.
                        BillingIntervalText.Text = subInfo.BillingInterval == "yearly"
                            ? Solmeto.Properties.Resources.Account_BillingYearly
                            : Solmeto.Properties.Resources.Account_BillingMonthly;
                        BillingIntervalRow.Visibility = System.Windows.Visibility.Visible;
                    }

                    ManageSubscriptionLink.Visibility = System.Windows.Visibility.Visible;
                    HistoryCard.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                // Without a subscription service, the tier string comes from the profile and the
                // header slot is always shown.
                AccountTier.Text = profile.Tier;
                HeaderAdSlot.Visibility = System.Windows.Visibility.Visible;
            }

            AccountInfoPanel.Visibility = System.Windows.Visibility.Visible;
        }
        catch (Exception ex)
        {
            Logger.LogError("SettingsWindow: failed to load profile", ex);
        }
        finally
        {
            AccountLoadingPanel.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The dash placeholder is turned back into an empty field, so it never ends up saved as a
    /// name.
    /// </summary>
    private void EditDisplayName_Click(object sender, RoutedEventArgs e)
    {
        DisplayNameEdit.Text = AccountDisplayName.Text == "—" ? string.Empty : AccountDisplayName.Text;
        DisplayNameViewRow.Visibility = System.Windows.Visibility.Collapsed;
        DisplayNameEditRow.Visibility = System.Windows.Visibility.Visible;
        DisplayNameEdit.Focus();
        DisplayNameEdit.SelectAll();
    }

    /// <summary>
    /// The name is trimmed, and an empty result is sent as null. The edit row closes whether or not
    /// the update succeeds, and a failure is only logged.
    /// </summary>
    private async void SaveDisplayName_Click(object sender, RoutedEventArgs e)
    {
        var newName = DisplayNameEdit.Text.Trim();
        var authService = ((App)App.Current).AuthService;
        if (authService == null) return;

        try
        {
            var updated = await authService.UpdateProfileAsync(string.IsNullOrEmpty(newName) ? null : newName);
            // When the service returns no profile, the locally entered name is shown, or the dash
            // placeholder for an empty name.
            AccountDisplayName.Text = updated?.DisplayName ?? (string.IsNullOrEmpty(newName) ? "—" : newName);
        }
        catch (Exception ex)
        {
            Logger.LogError("SettingsWindow: failed to update display name", ex);
        }

        DisplayNameEditRow.Visibility = System.Windows.Visibility.Collapsed;
        DisplayNameViewRow.Visibility = System.Windows.Visibility.Visible;
    }

    private void CancelDisplayName_Click(object sender, RoutedEventArgs e)
    {
        DisplayNameEditRow.Visibility = System.Windows.Visibility.Collapsed;
        DisplayNameViewRow.Visibility = System.Windows.Visibility.Visible;
    }

    private void DisplayNameEdit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter saves and Escape cancels, through the same handlers as the buttons.
        if (e.Key == Key.Enter) SaveDisplayName_Click(sender, e);
        if (e.Key == Key.Escape) CancelDisplayName_Click(sender, e);
    }

    /// <summary>
    /// The button stays disabled for the whole flow, including the polling, which takes at least 45
    /// seconds when no upgrade is seen.
    /// </summary>
    private async void UpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        UpgradeButton.IsEnabled = false;
        CheckoutStatusText.Visibility = System.Windows.Visibility.Collapsed;

        try
        {
            var subscriptionService = ((App)App.Current).SubscriptionService;
            if (subscriptionService == null) return;

            // Open the pricing page.
            await CheckoutCoordinator.OpenWebSessionPageAsync(subscriptionService, Constants.PricingPageUrl);

            await PollForSubscriptionUpgradeAsync(subscriptionService);
        }
        catch (Exception ex)
        {
            Logger.LogError("SettingsWindow: upgrade flow failed", ex);
        }
        finally
        {
            UpgradeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Waits 15 seconds and then checks up to 10 times, with 3 seconds after each failed check. A
    /// full miss therefore takes 15 + 30 = 45 seconds plus the time of the checks before the manual
    /// refresh button appears.
    /// </summary>
    private async Task PollForSubscriptionUpgradeAsync(ISubscriptionService subscriptionService)
    {
        // Webhook can lag behind browser return. Wait ~15 s before polling.
        CheckoutStatusText.Text = Solmeto.Properties.Resources.Status_CheckingOut;
        CheckoutStatusText.Foreground = System.Windows.Media.Brushes.Gray;
        CheckoutStatusText.Visibility = System.Windows.Visibility.Visible;
        await Task.Delay(TimeSpan.FromSeconds(15));

        CheckoutStatusText.Text = Solmeto.Properties.Resources.Status_CheckingSubscription;
        const int attempts = 10;
        for (var i = 0; i < attempts; i++)
        {
            if (await CheckoutCoordinator.IsUpgradedAsync(subscriptionService))
            {
                CheckoutStatusText.Text = Solmeto.Properties.Resources.Status_Subscribed;
                CheckoutStatusText.Foreground = System.Windows.Media.Brushes.Green;
                // Reloads the account pane so the new tier and billing rows show without reopening
                // the window.
                RefreshAccountSection();
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(3));
        }

        CheckoutStatusText.Text = Solmeto.Properties.Resources.Status_DidntDetectUpgrade;
        CheckoutStatusText.Foreground = System.Windows.Media.Brushes.Gray;
        // After the polling runs out, the user can check again by hand through
        // RefreshSubscriptionButton_Click.
        RefreshSubscriptionButton.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Performs a single check. With no subscription service, the short-circuit makes the result
    /// false and the not-activated text is shown.
    /// </summary>
    private async void RefreshSubscriptionButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshSubscriptionButton.IsEnabled = false;
        CheckoutStatusText.Text = Solmeto.Properties.Resources.Status_Checking;
        CheckoutStatusText.Visibility = System.Windows.Visibility.Visible;

        var subscriptionService = ((App)App.Current).SubscriptionService;
        var refreshed = subscriptionService != null && await CheckoutCoordinator.IsUpgradedAsync(subscriptionService);
        if (refreshed)
        {
            CheckoutStatusText.Visibility = System.Windows.Visibility.Collapsed;
            RefreshSubscriptionButton.Visibility = System.Windows.Visibility.Collapsed;
            RefreshAccountSection();
        }
        else
        {
            CheckoutStatusText.Text = Solmeto.Properties.Resources.Status_NotActivated;
            RefreshSubscriptionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Disabled while the page session is opened, so repeated clicks do not open several sessions.
    /// </summary>
    private async void ManageSubscriptionLink_Click(object sender, RoutedEventArgs e)
    {
        ManageSubscriptionLink.IsEnabled = false;
        try
        {
            var subscriptionService = ((App)App.Current).SubscriptionService;
            if (subscriptionService == null) return;
            await CheckoutCoordinator.OpenWebSessionPageAsync(subscriptionService, Constants.AccountPageUrl);
        }
        catch (Exception ex)
        {
            Logger.LogError("SettingsWindow: manage subscription failed", ex);
        }
        finally
        {
            ManageSubscriptionLink.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens an external page through BrowserLauncher; the second argument is a label for that
    /// call.
    /// </summary>
    private void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        BrowserLauncher.Open("https://buymeacoffee.com/example-maker", "support page");
    }

    private void FeedbackButton_Click(object sender, RoutedEventArgs e)
    {
        BrowserLauncher.Open(Constants.FeedbackPageUrl, "feedback page");
    }

    private void HeaderAdLink_Click(object sender, RoutedEventArgs e)
    {
        BrowserLauncher.Open("https://buymeacoffee.com/example-maker", "header ad link");
    }

    /// <summary>
    /// Closing first triggers the Closed handlers, so an unsaved theme preview is reverted before
    /// sign-out proceeds.
    /// </summary>
    private void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
        ((App)App.Current).SignOut();
    }

    private void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // Modal and owned by this window, so it stays on top and blocks the settings until it is
        // closed.
        var dialog = new ChangePasswordDialog { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Unlike most controls, this toggle is saved at once. It reloads the settings file and changes
    /// only this property, so other unsaved edits in the window are not written. Save writes the
    /// same value again.
    /// </summary>
    private void RecordHistoryToggle_Changed(object sender, RoutedEventArgs e)
    {
        var s = _settingsUtils.GetSettingsOrDefault<SolmetoSettings>(SolmetoSettings.ModuleName);
        s.Properties.RecordTranslationHistory = RecordHistoryToggle.IsChecked == true;
        s.Save(_settingsUtils);
    }

    /// <summary>
    /// Same pattern as the manage link: disabled while the web session page opens, and failures are
    /// only logged.
    /// </summary>
    private async void ViewHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        ViewHistoryButton.IsEnabled = false;
        try
        {
            var subscriptionService = ((App)App.Current).SubscriptionService;
            if (subscriptionService == null) return;
            await CheckoutCoordinator.OpenWebSessionPageAsync(subscriptionService, Constants.HistoryPageUrl);
        }
        catch (Exception ex)
        {
            Logger.LogError("SettingsWindow: failed to open history page", ex);
        }
        finally
        {
            ViewHistoryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The timeout slider is usable only while auto-dismiss is allowed.
    /// </summary>
    private void NeverAutoDismissToggle_Changed(object sender, RoutedEventArgs e)
        => TimeoutRow.IsEnabled = NeverAutoDismissToggle.IsChecked != true;

    /// <summary>
    /// The codes are fixed; each name comes from CultureInfo in the current UI culture, for example
    /// "de" becomes German in an English UI. A code the runtime rejects is shown as the raw code.
    /// </summary>
    private void PopulateLanguageList()
    {
        var codes = new[] { "af", "sq", "ar", "zh-CN", "zh-TW", "cs", "da", "nl", "en", "fi", "fr", "de", "el", "hi", "hu", "id", "it", "ja",
                        "ko", "no", "fa", "pl", "pt", "ro", "ru", "sk", "es", "sv", "th", "tr", "uk", "vi" };

        // Sort by display name using the current culture, so names order as the user expects.
        var sorted = codes.Select(code =>
                              {
                                  try
                                  {
                                      return new LanguageItem(code, CultureInfo.GetCultureInfo(code).DisplayName);
                                  }
                                  catch
                                  {
                                      return new LanguageItem(code, code);
                                  }
                              })
                              .OrderBy(l => l.DisplayName, StringComparer.CurrentCulture)
                              .ToList();
        // The value path makes SelectedValue the language code, which Window_Loaded sets and Save
        // reads back.
        TargetLanguageCombo.ItemsSource = sorted;
        TargetLanguageCombo.DisplayMemberPath = nameof(LanguageItem.DisplayName);
        TargetLanguageCombo.SelectedValuePath = nameof(LanguageItem.Code);
    }

    /// <summary>
    /// Target-language option: language code plus the culture's display name.
    /// </summary>
    private sealed record LanguageItem(string Code, string DisplayName);

    /// <summary>
    /// With a key stored, the box shows a fixed mask with the change handler detached, so the mask
    /// does not mark the key as edited. Without a key, the box is cleared.
    /// </summary>
    private void RefreshApiKeyStatus()
    {
        ApiKeyStatus.Text = _apiKeyManager.HasKey() ? Solmeto.Properties.Resources.Status_KeySaved : Solmeto.Properties.Resources.Status_NoKey;

        if (_apiKeyManager.HasKey())
        {
            ApiKeyBox.PasswordChanged -= ApiKeyBox_PasswordChanged;
            ApiKeyBox.Password = "••••••••";
            ApiKeyBox.PasswordChanged += ApiKeyBox_PasswordChanged;
            _apiKeyDirty = false;
        }
        else
        {
            ApiKeyBox.Password = string.Empty;
        }
    }

    /// <summary>
    /// Any edit, including clearing the box, marks the key dirty and hides a stale test result.
    /// </summary>
    private void ApiKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _apiKeyDirty = true;
        TestResultText.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// The label may be null if the slider raises this event before the label exists. The cast
    /// truncates, so 12.7 shows as 12.
    /// </summary>
    private void TimeoutSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TimeoutLabel != null)
            TimeoutLabel.Text = $"{(int)e.NewValue} s";
    }

    /// <summary>
    /// Saves only real user input: an unedited box, blank text or the mask is ignored. On failure,
    /// the status line shows the error message.
    /// </summary>
    private void SaveKeyButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_apiKeyDirty) return;
        var key = ApiKeyBox.Password;
        if (string.IsNullOrWhiteSpace(key) || key == "••••••••") return;
        try
        {
            _apiKeyManager.SaveKey(key);
            RefreshApiKeyStatus();
            _apiKeyDirty = false;
        }
        catch (Exception ex)
        {
            Logger.LogError("SettingsWindow: failed to save API key", ex);
            ApiKeyStatus.Text = string.Format(Solmeto.Properties.Resources.Status_ErrorSavingKey, ex.Message);
        }
    }

    /// <summary>
    /// After the delete, RefreshApiKeyStatus clears the box, which fires PasswordChanged, so the
    /// dirty flag is reset afterwards.
    /// </summary>
    private void DeleteKeyButton_Click(object sender, RoutedEventArgs e)
    {
        _apiKeyManager.DeleteKey();
        RefreshApiKeyStatus();
        _apiKeyDirty = false;
        TestResultText.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Runs when a stored key exists or the box holds text. It translates a fixed word into the
    /// selected target language, or "en" when none is selected, with a 10-second limit.
    /// </summary>
    private async void TestKeyButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_apiKeyManager.HasKey() && string.IsNullOrWhiteSpace(ApiKeyBox.Password))
        {
            TestResultText.Text = Solmeto.Properties.Resources.Status_NoKeyConfigured;
            TestResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
            TestResultText.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        TestResultText.Visibility = System.Windows.Visibility.Collapsed;
        TestSpinner.Visibility = System.Windows.Visibility.Visible;
        TestKeyButton.IsEnabled = false;

        try
        {
            using var svc = new GoogleTransService();
            var lang = TargetLanguageCombo.SelectedValue as string ?? "en";
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Inspect the result rather than relying on exceptions.
            var result = await svc.TranslateAsync("hello", lang, cts.Token);
            TestResultText.Text = result.IsSuccess ? "OK" : "Failed: " + result.ErrorMessage;
            TestResultText.Foreground = result.IsSuccess ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.OrangeRed;
        }
        catch (Exception ex)
        {
            TestResultText.Text = "Error: " + ex.Message;
            TestResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
            Logger.LogError("SettingsWindow: test translation failed", ex);
        }
        finally
        {
            TestSpinner.Visibility = System.Windows.Visibility.Collapsed;
            TestResultText.Visibility = System.Windows.Visibility.Visible;
            TestKeyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads a fresh copy of the settings, copies every control into it, updates startup
    /// registration, saves the file, applies the theme, stores a changed key, then closes or
    /// restarts.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var s = _settingsUtils.GetSettingsOrDefault<SolmetoSettings>(SolmetoSettings.ModuleName);
        var p = s.Properties;

        // Stopping first ends any unfinished recording, so only an accepted combination in
        // _pendingShortcut is saved.
        StopRecording();
        p.ActivationShortcut = _pendingShortcut;
        p.TranslationEnabled = TranslationEnabledToggle.IsChecked == true;
        p.AutoTranslateOnCapture = AutoTranslateToggle.IsChecked == true;
        p.ShowContextualTranslation = ShowContextualToggle.IsChecked == true;
        p.AutoCopyTranslationToClipboard = AutoCopyToggle.IsChecked == true;
        p.TargetTranslationLanguage = TargetLanguageCombo.SelectedValue as string
                                      ?? "en";
        p.NeverAutoDismissOverlay = NeverAutoDismissToggle.IsChecked == true;
        // The cast truncates before clamping, so a slider value of 12.7 is saved as 12.
        p.OverlayDismissTimeoutSeconds = Math.Clamp((int)TimeoutSlider.Value, 5, 60);
        var themeTag = (AppThemeCombo.SelectedItem as ComboBoxItem)?.Tag as string
                       ?? "System";
        p.AppTheme = themeTag;
        p.AppLanguage = (AppLanguageCombo.SelectedItem as ComboBoxItem)?.Tag as string
                        ?? string.Empty;
        p.StillImageModeEnabled = StillImageModeToggle.IsChecked == true;
        p.RecordTranslationHistory = RecordHistoryToggle.IsChecked == true;
        p.AutoCheckUpdates = AutoCheckUpdatesToggle.IsChecked == true;

        var runOnStartup = RunOnStartupToggle.IsChecked == true;
        p.RunOnStartup = runOnStartup;
        try
        {
            // A registration failure is only logged; RunOnStartup is still saved with the toggle's
            // value.
            if (runOnStartup)
                StartupRegistration.Register(Environment.ProcessPath);
            else
                StartupRegistration.Unregister();
        }
        catch (Exception ex)
        {
            Logger.LogError("SettingsWindow: failed to update startup registry entry", ex);
        }

        s.Save(_settingsUtils);

        // Applied explicitly because the window may not have previewed the final selection, for
        // example when the fallback item was chosen at load.
        App.ApplyAppTheme(themeTag);

        // Same guards as SaveKeyButton_Click, so an edited key is stored by Save without a
        // separate click.
        if (_apiKeyDirty)
        {
            var key = ApiKeyBox.Password;
            if (!string.IsNullOrWhiteSpace(key) && key != "••••••••")
            {
                try { _apiKeyManager.SaveKey(key); }
                catch (Exception ex) { Logger.LogError("SettingsWindow: failed to save API key on Save", ex); }
            }
        }

        // Set before a restart or Close, so the Closed handler does not revert the theme just
        // saved.
        _themeSaved = true;

        // A changed app language only takes effect after a restart.
        if (p.AppLanguage != App.CurrentAppLanguage
            && System.Windows.MessageBox.Show(
                Solmeto.Properties.Resources.AppLanguage_RestartPromptBody,
                Solmeto.Properties.Resources.AppLanguage_RestartPromptTitle,
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
        {
            // Returns without calling Close after starting the restart.
            App.RestartApp();
            return;
        }

        Close();
    }

    /// <summary>
    /// Each selection change previews its theme at once. A missing tag falls back to System, and
    /// the choice is persisted only by Save.
    /// </summary>
    private void AppThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => App.ApplyAppTheme((AppThemeCombo.SelectedItem as ComboBoxItem)?.Tag as string
                             ?? "System");

    /// <summary>
    /// Restores the load-time theme explicitly and sets _themeSaved, so the Closed handler does not
    /// apply it a second time.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        App.ApplyAppTheme(_originalTheme);
        _themeSaved = true;
        Close();
    }

    /// <summary>
    /// One button toggles between starting and stopping, and its caption is switched by
    /// StartRecording and StopRecording.
    /// </summary>
    private void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRecording)
        {
            StopRecording();
        }
        else
        {
            StartRecording();
        }
    }

    /// <summary>
    /// Stops any recording first so StopRecording does not overwrite the display, then resets to
    /// the default, which is saved only by Save.
    /// </summary>
    private void ResetShortcutButton_Click(object sender, RoutedEventArgs e)
    {
        StopRecording();
        _pendingShortcut = DefaultShortcut;
        ShortcutText.Text = _pendingShortcut;
    }

    /// <summary>
    /// Switches the display border to the recording style from the window resources and shows an
    /// ellipsis until a valid combination arrives.
    /// </summary>
    private void StartRecording()
    {
        _isRecording = true;
        RecordButton.Content = Solmeto.Properties.Resources.General_BtnStop;
        ShortcutHint.Visibility = System.Windows.Visibility.Visible;
        ShortcutValidationHint.Visibility = System.Windows.Visibility.Collapsed;
        ShortcutBorder.Style = (Style)Resources["ShortcutDisplayRecording"];
        ShortcutText.Text = "…";
    }

    /// <summary>
    /// Returns early when not recording, so Save and reset can call it without side effects.
    /// </summary>
    private void StopRecording()
    {
        if (!_isRecording)
            return;

        _isRecording = false;
        RecordButton.Content = Solmeto.Properties.Resources.General_BtnRecord;
        ShortcutHint.Visibility = System.Windows.Visibility.Collapsed;
        ShortcutValidationHint.Visibility = System.Windows.Visibility.Collapsed;
        ShortcutBorder.Style = (Style)Resources["ShortcutDisplay"];
        // Restores the display to _pendingShortcut, discarding the ellipsis or a rejected attempt.
        ShortcutText.Text = _pendingShortcut; // restore last confirmed shortcut
    }

    /// <summary>
    /// Applies keys pushed in while recording: orders the modifiers canonically,
    /// assigns _pendingShortcut and shows it in ShortcutText.
    /// </summary>
    private void ApplyRecordedKeys(List<string> sortedKeys)
    {
        // Keys pushed in while not recording are ignored, so outside callers cannot change the
        // shortcut at other times.
        if (!_isRecording)
            return;

        ShortcutValidationHint.Visibility = System.Windows.Visibility.Collapsed;
        // OrderBy is stable, so non-modifiers (order 99) keep their relative order at the end; for
        // example Shift, G, Ctrl becomes "Ctrl + Shift + G".
        _pendingShortcut = string.Join(" + ", sortedKeys.OrderBy(ModifierOrder));
        ShortcutText.Text = _pendingShortcut;
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only intercept key presses while actively recording a new shortcut.
        // Marking them handled keeps them from moving keyboard focus or reaching
        // the focused button's own handler.
        if (!_isRecording)
            return;

        // Every key is swallowed while recording, including ones rejected below.
        e.Handled = true;

        // A lone modifier press is not a shortcut yet.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A key pressed with Alt arrives as Key.System, with the real key in SystemKey, so the
        // check above uses SystemKey in that case. Pressing only a modifier leaves the display
        // unchanged and waits for the main key.
        if (key == Key.LeftCtrl || key == Key.RightCtrl ||
            key == Key.LeftAlt || key == Key.RightAlt ||
            key == Key.LeftShift || key == Key.RightShift ||
            key == Key.LWin || key == Key.RWin)
        {
            return;
        }

        // Keyboard.Modifiers supplies Ctrl, Alt and Shift; Win is also checked against the
        // physical key state below.
        var mods = System.Windows.Input.Keyboard.Modifiers;
        var heldModifiers = new List<string>();

        // Win: also check the physical state of both Win keys.
        var winHeld = (OSInterop.GetAsyncKeyState(0x5B) & 0x8000) != 0 ||
                      (OSInterop.GetAsyncKeyState(0x5C) & 0x8000) != 0;
        // The high bit (0x8000) of the GetAsyncKeyState result is set while the key is down, so
        // either source marks Win as held.
        if (mods.HasFlag(ModifierKeys.Windows) || winHeld)
        {
            heldModifiers.Add("Win");
        }

        if (mods.HasFlag(ModifierKeys.Control))
        {
            heldModifiers.Add("Ctrl");
        }

        if (mods.HasFlag(ModifierKeys.Alt))
        {
            heldModifiers.Add("Alt");
        }

        if (mods.HasFlag(ModifierKeys.Shift))
        {
            heldModifiers.Add("Shift");
        }

        // A key without any modifier is rejected: the hint is shown and _pendingShortcut keeps its
        // previous value.
        if (heldModifiers.Count == 0)
        {
            ShortcutValidationHint.Text = Solmeto.Properties.Resources.General_ShortcutValidation;
            ShortcutValidationHint.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        ShortcutValidationHint.Visibility = System.Windows.Visibility.Collapsed;

        // Name of the pressed key from its virtual-key code.
        var kbKey = Helper.GetKeyName((uint)KeyInterop.VirtualKeyFromKey(key));
        var raw = heldModifiers.Concat(new[] { kbKey }).ToList();
        // Only one non-modifier is in the list, so sorting by ModifierOrder puts the modifiers
        // first in canonical order; for example Shift, Win, G becomes "Win + Shift + G".
        raw.Sort((a, b) => ModifierOrder(a).CompareTo(ModifierOrder(b)));

        // The new shortcut is only pending; recording stays active until Stop, Save or reset, and
        // a later combination replaces this one.
        _pendingShortcut = string.Join(" + ", raw);
        ShortcutText.Text = _pendingShortcut;
    }

}
