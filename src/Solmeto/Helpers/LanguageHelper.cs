using Windows.Globalization;

namespace Solmeto.Helpers
{
    /// <summary>
    /// Provides helper methods for language-specific operations.
    /// </summary>
    internal static class LanguageHelper
    {
        /// <summary>
        /// Checks if the language has space in between words.
        /// </summary>
        /// <param name="selectedLanguage">The selected language.</param>
        public static bool IsLanguageSpaceJoining(Language selectedLanguage)
        {
            // Chinese tags match by prefix (zh-Hans, zh-TW), but Japanese only as exact "ja", so
            // "ja-JP" counts as space-joining.
            if (selectedLanguage.LanguageTag.StartsWith("zh", StringComparison.InvariantCultureIgnoreCase) ||
                selectedLanguage.LanguageTag.Equals("ja", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
    }
}
