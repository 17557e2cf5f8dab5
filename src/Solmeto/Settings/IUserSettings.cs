namespace Solmeto.Settings
{
    /// <summary>Defines the contract for application-wide user preferences and settings.</summary>
    public interface IUserSettings
    {
        /// <summary>Gets the text-capture keyboard shortcut used to trigger translation.</summary>
        SettingItem<string> ActivationShortcut { get; }
        
        /// <summary>Gets the UI display language identifier (e.g. "system", "en").</summary>
        SettingItem<string> AppLanguage { get; }
        
        /// <summary>Gets the preferred language code for translations.</summary>
        SettingItem<string> PreferredLanguage { get; }
        
        /// <summary>Gets a value indicating whether the translation service is enabled.</summary>
        SettingItem<bool> TranslationEnabled { get; }

        /// <summary>Gets the default target language used when starting a translation.</summary>
        SettingItem<string> TargetTranslationLanguage { get; }
        
        /// <summary>Gets a value indicating whether to automatically translate text on capture.</summary>
        SettingItem<bool> AutoTranslateOnCapture { get; }
        
        /// <summary>Gets a value indicating whether to display contextual translation suggestions.</summary>
        SettingItem<bool> ShowContextualTranslation { get; }

        /// <summary>Gets the timeout duration (in seconds) for automatically dismissing the translation overlay.</summary>
        SettingItem<int> OverlayDismissTimeoutSeconds { get; }

        /// <summary>Gets a value indicating whether to prevent the translation overlay from auto-dismissing.</summary>
        SettingItem<bool> NeverAutoDismissOverlay { get; }

        /// <summary>Gets a value indicating whether to automatically copy the translated text to the clipboard after completion.</summary>
        SettingItem<bool> AutoCopyTranslationToClipboard { get; }

        /// <summary>Gets the user interface theme ("light", "dark", or "auto").</summary>
        SettingItem<string> AppTheme { get; }

        /// <summary>Gets a value indicating whether the application automatically launches at startup.</summary>
        SettingItem<bool> RunOnStartup { get; }

        /// <summary>Gets a value indicating whether Still Image Translate Mode is enabled.</summary>
        SettingItem<bool> StillImageModeEnabled { get; }

        /// <summary>Gets a value indicating whether to persist translation history locally.</summary>
        SettingItem<bool> RecordTranslationHistory { get; }

        /// <summary>Gets a value indicating whether to check for updates automatically.</summary>
        SettingItem<bool> AutoCheckUpdates { get; }

        /// <summary>Gets a value indicating whether the onboarding guide has been shown.</summary>
        SettingItem<bool> OnboardingGuideShown { get; }

        /// <summary>Returns true when a DeepL API key has been stored for the current account.</summary>
        bool HasTranslationApiKey { get; }
    }
}
