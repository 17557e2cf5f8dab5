using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.PowerToys.Settings.UI.Library;
using Solmeto.Services.Auth.Remote;
using Logger = ManagedCommon.Logger;

namespace Solmeto.Services;

/// <summary>
/// Asks the backend for the latest app version and holds the update to offer, if any.
/// </summary>
public static class UpdateCheckService
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private static string? _dismissedVersion;

    /// <summary>The newer version found by the last check; null when there is none.</summary>
    public static UpdateInfo? AvailableUpdate { get; private set; }

    /// <summary>Raised when a check finds a newer version; read <see cref="AvailableUpdate"/> for it.</summary>
    public static event Action? UpdateAvailable;

    /// <summary>
    /// Asks <c>GET /api/updates/latest</c>. The automatic check (<paramref name="isManualCheck"/>
    /// false) runs only when the AutoCheckUpdates setting is on and skips a dismissed version; a
    /// manual check offers it again. A failure is logged and leaves no update.
    /// </summary>
    public static async Task CheckAsync(bool isManualCheck)
    {
        if (!isManualCheck && !SettingsUtils.Default.GetSettingsOrDefault<SolmetoSettings>(SolmetoSettings.ModuleName).Properties.AutoCheckUpdates)
        {
            return;
        }

        UpdateInfo? found = null;
        try
        {
            var latest = await Http.GetFromJsonAsync<LatestVersionResponse>($"{RemoteAuthService.ApiBase}/api/updates/latest", JsonOpts);
            var current = typeof(UpdateCheckService).Assembly.GetName().Version;
            if (latest is { Version: { } version, DownloadUrl: { Length: > 0 } downloadUrl }
                && Version.TryParse(version, out var offered)
                && (current is null || offered > current)
                && (isManualCheck || version != _dismissedVersion))
            {
                found = new UpdateInfo(version, downloadUrl);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"{nameof(UpdateCheckService)}.{nameof(CheckAsync)}", ex);
        }

        AvailableUpdate = found;
        if (found is not null)
        {
            UpdateAvailable?.Invoke();
        }
    }

    /// <summary>Hides the offered version for the rest of this run.</summary>
    public static void DismissCurrentUpdate()
    {
        _dismissedVersion = AvailableUpdate?.Version ?? _dismissedVersion;
        AvailableUpdate = null;
    }

    private sealed record LatestVersionResponse(string? Version, string? DownloadUrl);
}
