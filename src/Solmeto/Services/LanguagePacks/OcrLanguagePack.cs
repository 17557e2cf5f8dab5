namespace Solmeto.Services.LanguagePacks;

/// <summary>
/// One OCR language pack that can be installed and removed on demand.
/// EstimatedMB is the catalog's download estimate, used as the pre-flight disk-space floor
/// before the UAC prompt.
/// </summary>
public sealed record OcrLanguagePack(string Tag, string DisplayName, int EstimatedMB);

/// <summary>
/// Install progress based on completed languages, not bytes.
/// Percent is the helper's own figure for the current pack, clamped to 0..100.
/// </summary>
public readonly record struct PackProgress(int Index, int Total, string? Tag, int Percent);

/// <summary>
/// Failed lists tags from pending that the run did not finish; unsafe tags dropped beforehand never
/// appear.
/// </summary>
public sealed class InstallResult
{
    public InstallOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public IReadOnlyList<string> Installed { get; init; } = [];
    public IReadOnlyList<string> Failed { get; init; } = [];

    public bool AnyFailed => Failed.Count > 0;
}

/// <summary>
/// Removed and Failed together cover every tag that was installed when the call began.
/// </summary>
public sealed class UninstallResult
{
    public UninstallOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public IReadOnlyList<string> Removed { get; init; } = [];
    public IReadOnlyList<string> Failed { get; init; } = [];

    public bool AnyFailed => Failed.Count > 0;
}
