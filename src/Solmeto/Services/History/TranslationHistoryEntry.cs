using System;

namespace Solmeto.Services.History;

/// <summary>
/// One recorded translation; every text field defaults to empty rather than null.
/// </summary>
public sealed class TranslationHistoryEntry
{
    public DateTimeOffset Timestamp { get; init; }
    public string SourceText { get; init; } = string.Empty;
    public string TranslatedText { get; init; } = string.Empty;
    public string SourceLanguage { get; init; } = string.Empty;
    public string TargetLanguage { get; init; } = string.Empty;
}
