using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Solmeto.Services.Auth.Remote;
using ManagedCommon;

namespace Solmeto.Services.Config;

/// <summary>
/// Server-driven configuration fetched from <c>GET /api/config</c> and cached locally.
/// </summary>
public sealed record AppConfig(bool MonetizationEnabled)
{
    public static AppConfig Default { get; } = new(false);
}

/// <summary>
/// Fetches the server config flag and keeps a local JSON copy; every path logs and falls back
/// instead of throwing.
/// </summary>
public static class AppConfigService
{
    /// <summary>
    /// Short timeout so a slow server does not hold up startup; the caller falls back to the cache.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    private static string CachePath => Path.Combine(Constants.SolmetoSettingsPath(), "config.json");

    /// <summary>
    /// Returns the default (flag off) when the file is missing, unreadable or holds JSON null.
    /// </summary>
    public static AppConfig LoadCached()
    {
        try
        {
            if (!File.Exists(CachePath))
            {
                return AppConfig.Default;
            }

            var json = File.ReadAllText(CachePath);
            return JsonSerializer.Deserialize<AppConfig>(json) ?? AppConfig.Default;
        }
        catch (Exception ex)
        {
            Logger.LogError("AppConfigService.LoadCached", ex);
            return AppConfig.Default;
        }
    }

    /// <summary>
    /// Failures are only logged, so a failed write leaves the previous cache in place.
    /// </summary>
    public static void SaveCache(AppConfig config)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllText(CachePath, JsonSerializer.Serialize(config));
        }
        catch (Exception ex)
        {
            Logger.LogError("AppConfigService.SaveCache", ex);
        }
    }

    /// <summary>
    /// Returns null, never the default, when the server answer is unusable, so callers can tell "no
    /// answer" from "flag off".
    /// </summary>
    public static async Task<AppConfig?> FetchAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.GetAsync($"{RemoteAuthService.ApiBase}/api/config", ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // Only a real JSON boolean counts; a string "true" or a missing key yields null.
            if (doc.RootElement.TryGetProperty("monetizationEnabled", out var monet) &&
                (monet.ValueKind == JsonValueKind.True || monet.ValueKind == JsonValueKind.False))
            {
                return new AppConfig(monet.GetBoolean());
            }

            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Logger.LogError("AppConfigService.FetchAsync", ex);
            return null;
        }
    }
}
