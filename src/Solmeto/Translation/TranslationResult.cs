namespace Solmeto.Translation
{
    /// <summary>
    /// The outcome of one translation request: the translated text on success, or an error message.
    /// </summary>
    public sealed class TranslationResult
    {
        private TranslationResult()
        {
        }

        public bool IsSuccess { get; private init; }

        public string? TranslatedText { get; private init; }

        /// <summary>The source language the service detected; empty when it named none.</summary>
        public string DetectedSourceLanguage { get; private init; } = string.Empty;

        public string TargetLanguage { get; private init; } = string.Empty;

        public string? ErrorMessage { get; private init; }

        /// <summary>True when the request was refused because the daily plan limit is reached.</summary>
        public bool IsQuotaExceeded { get; private init; }

        /// <summary>A successful translation.</summary>
        public static TranslationResult Success(string translatedText, string detectedSourceLanguage, string targetLanguage) => new()
        {
            IsSuccess = true,
            TranslatedText = translatedText,
            DetectedSourceLanguage = detectedSourceLanguage,
            TargetLanguage = targetLanguage,
        };

        /// <summary>A failed translation carrying the message shown to the user.</summary>
        public static TranslationResult Failure(string message) => new()
        {
            ErrorMessage = message,
        };

        /// <summary>A refusal because the plan's daily translation limit is reached.</summary>
        public static TranslationResult QuotaExceeded() => new()
        {
            ErrorMessage = "Daily translation limit reached.",
            IsQuotaExceeded = true,
        };
    }
}
