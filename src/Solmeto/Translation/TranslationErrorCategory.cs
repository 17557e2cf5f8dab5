namespace Solmeto.Translation
{
    /// <summary>
    /// Categorises translation errors.
    /// Locale-independent: the UI layer selects the appropriate resource key using the type alone.
    /// </summary>
    internal enum TranslationErrorCategory
    {
        /// <summary>Temporary condition — worth offering retry.</summary>
        Transient,

        /// <summary>The source text was rejected by the model, not infrastructure.</summary>
        Input,

        /// <summary>Background service could not be reached.</summary>
        Service,

        /// <summary>Unrecognized failure.</summary>
        Unknown
    }
}
