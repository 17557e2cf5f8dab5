namespace Solmeto.Services.History;

/// <summary>
/// Abstraction for persisting translation history entries locally.
/// </summary>
public interface IHistoryService
{
    /// <summary>
    /// Records a translation entry to local history storage.
    /// Runs fire-and-forget; does not throw on failure.
    /// </summary>
    void Record(TranslationHistoryEntry entry);
}
