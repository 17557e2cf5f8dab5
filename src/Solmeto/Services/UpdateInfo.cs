namespace Solmeto.Services;

/// <summary>
/// A newer app version offered by the backend, and where to download it.
/// </summary>
public sealed record UpdateInfo(string Version, string DownloadUrl);
