using Microsoft.PowerToys.Settings.UI.Library;
using Solmeto.Helpers;

namespace Solmeto.Settings
{
    /// <summary>
    /// The stored settings as <see cref="SettingItem{T}"/> values, reloaded when the settings file
    /// changes so that a saved shortcut reaches the keyboard monitor without a restart.
    /// </summary>
    public sealed class UserSettings : IUserSettings, IDisposable
    {
        /// <summary>
        /// A single save can raise more than one Changed event. The delay lets the write finish
        /// before the file is read.
        /// </summary>
        private const int ReloadDelayMilliseconds = 250;

        private readonly IThrottledActionInvoker _throttledActionInvoker;
        private readonly FileSystemWatcher? _watcher;
        private readonly ApiKeyManager _apiKeyManager = new();

        public UserSettings(IThrottledActionInvoker throttledActionInvoker)
        {
            _throttledActionInvoker = throttledActionInvoker;
            // Property initializers run before this body, so the items already exist when Load
            // fills them.
            Load();

            var path = SettingsUtils.SettingsFilePath(SolmetoSettings.ModuleName);
            try
            {
                // FileSystemWatcher throws for a folder that does not exist, so the folder is
                // created first.
                Directory.CreateDirectory(ManagedCommon.Constants.SolmetoSettingsPath());
                // The filter names only the settings file, so other files in the folder trigger no
                // reload.
                _watcher = new FileSystemWatcher(ManagedCommon.Constants.SolmetoSettingsPath(), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.FileName,
                    EnableRaisingEvents = true,
                };
                _watcher.Changed += (_, _) => _throttledActionInvoker.ScheduleAction(Load, ReloadDelayMilliseconds);
                // Created covers a settings file that first appears after start.
                _watcher.Created += (_, _) => _throttledActionInvoker.ScheduleAction(Load, ReloadDelayMilliseconds);
            }
            catch (Exception ex)
            {
                // If watching fails, the values loaded above stay as they are until the next
                // start, and _watcher stays null.
                ManagedCommon.Logger.LogError("UserSettings: failed to watch the settings file", ex);
            }
        }

        /// <summary>
        /// Items start with neutral values, not the SolmetoProperties defaults. The constructor's
        /// Load replaces them.
        /// </summary>
        public SettingItem<string> ActivationShortcut { get; } = new(string.Empty);

        public SettingItem<string> AppLanguage { get; } = new(string.Empty);

        public SettingItem<string> PreferredLanguage { get; } = new(string.Empty);

        public SettingItem<bool> TranslationEnabled { get; } = new(false);

        public SettingItem<string> TargetTranslationLanguage { get; } = new(string.Empty);

        public SettingItem<bool> AutoTranslateOnCapture { get; } = new(false);

        public SettingItem<bool> ShowContextualTranslation { get; } = new(false);

        public SettingItem<int> OverlayDismissTimeoutSeconds { get; } = new(0);

        public SettingItem<bool> NeverAutoDismissOverlay { get; } = new(false);

        public SettingItem<bool> AutoCopyTranslationToClipboard { get; } = new(false);

        public SettingItem<string> AppTheme { get; } = new(string.Empty);

        public SettingItem<bool> RunOnStartup { get; } = new(false);

        public SettingItem<bool> StillImageModeEnabled { get; } = new(false);

        public SettingItem<bool> RecordTranslationHistory { get; } = new(false);

        public SettingItem<bool> AutoCheckUpdates { get; } = new(false);

        public SettingItem<bool> OnboardingGuideShown { get; } = new(false);

        /// <summary>
        /// Asked on each read, not captured by Load.
        /// </summary>
        public bool HasTranslationApiKey => _apiKeyManager.HasKey();

        /// <summary>
        /// Copies the stored values into the existing items.
        /// </summary>
        private void Load()
        {
            var p = SettingsUtils.Default.GetSettingsOrDefault<SolmetoSettings>(SolmetoSettings.ModuleName).Properties;
            ActivationShortcut.Value = p.ActivationShortcut;
            AppLanguage.Value = p.AppLanguage ?? string.Empty;
            PreferredLanguage.Value = p.PreferredLanguage ?? string.Empty;
            TranslationEnabled.Value = p.TranslationEnabled;
            TargetTranslationLanguage.Value = p.TargetTranslationLanguage;
            AutoTranslateOnCapture.Value = p.AutoTranslateOnCapture;
            ShowContextualTranslation.Value = p.ShowContextualTranslation;
            OverlayDismissTimeoutSeconds.Value = p.OverlayDismissTimeoutSeconds;
            NeverAutoDismissOverlay.Value = p.NeverAutoDismissOverlay;
            AutoCopyTranslationToClipboard.Value = p.AutoCopyTranslationToClipboard;
            // Falls back to "System", matching the stored default.
            AppTheme.Value = p.AppTheme ?? "System";
            RunOnStartup.Value = p.RunOnStartup;
            StillImageModeEnabled.Value = p.StillImageModeEnabled;
            RecordTranslationHistory.Value = p.RecordTranslationHistory;
            AutoCheckUpdates.Value = p.AutoCheckUpdates;
            OnboardingGuideShown.Value = p.OnboardingGuideShown;
        }

        public void Dispose()
        {
            // Only stops watching. A reload that is already scheduled is not cancelled here.
            _watcher?.Dispose();
        }
    }
}
