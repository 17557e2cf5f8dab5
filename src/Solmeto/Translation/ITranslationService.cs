namespace Solmeto.Translation
{
    /// <summary>Defines the contract for text translation services.</summary>
    public interface ITranslationService
    {
        /// <summary>Gets the display name of the translation service provider.</summary>
        string ServiceName { get; }

        /// <summary>Checks whether the translation service is active and requirements (like API keys) are met.</summary>
        Task<bool> IsAvailableAsync();

        /// <summary>Translates the provided text into the specified target language.</summary>
        /// <param name="text">The source text to translate.</param>
        /// <param name="targetLanguageCode">The target language code (e.g. "EN", "JA").</param>
        /// <param name="cancellationToken">Optional token to cancel the translation request.</param>
        /// <returns>A result representing success with translated text or an error message.</returns>
        Task<TranslationResult> TranslateAsync(string text, string targetLanguageCode, CancellationToken cancellationToken = default);
    }
}
