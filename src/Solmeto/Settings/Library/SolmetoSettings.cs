namespace Microsoft.PowerToys.Settings.UI.Library
{
    /// <summary>
    /// The app's stored settings, kept under the module name "Solmeto".
    /// </summary>
    public sealed class SolmetoSettings
    {
        /// <summary>
        /// Settings are saved and read under this name. Renaming it leaves a stored file behind and
        /// starts from defaults.
        /// </summary>
        public const string ModuleName = "Solmeto";

        public SolmetoProperties Properties { get; set; } = new();

        public void Save(SettingsUtils settingsUtils) => settingsUtils.SaveSettings(this, ModuleName);
    }

    /// <summary>
    /// Each stored setting, with the default a fresh install starts from.
    /// </summary>
    public sealed class SolmetoProperties
    {
        public string ActivationShortcut { get; set; } = "Win + Shift + G";

        /// <summary>
        /// UserSettings reads null and empty alike as empty for both languages.
        /// </summary>
        public string? AppLanguage { get; set; } = string.Empty;

        public string? PreferredLanguage { get; set; }

        public bool TranslationEnabled { get; set; } = true;

        public string TargetTranslationLanguage { get; set; } = "en";

        public bool AutoTranslateOnCapture { get; set; } = true;

        public bool ShowContextualTranslation { get; set; }

        public int OverlayDismissTimeoutSeconds { get; set; } = 30;

        public bool NeverAutoDismissOverlay { get; set; }

        public bool AutoCopyTranslationToClipboard { get; set; }

        /// <summary>
        /// A null theme is read as "System", the same as this default.
        /// </summary>
        public string? AppTheme { get; set; } = "System";

        public bool RunOnStartup { get; set; }

        public bool StillImageModeEnabled { get; set; }

        public bool RecordTranslationHistory { get; set; }

        public bool AutoCheckUpdates { get; set; } = true;

        public bool OnboardingGuideShown { get; set; }
    }
}
