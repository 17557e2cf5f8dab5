/*
 * Sends each recorded translation to a remote history endpoint as an authenticated JSON POST, away
 * from the caller's thread. Record hands PostAsync to the thread pool and returns at once.
 * PostAsync reads the stored token, builds the request against the shared API base address and
 * sends it through one static HttpClient.
 */
using System.Net.Http.Json;

namespace Solmeto.Services.History;

/// <summary>
/// Posts translation history entries to the cloud backend.
/// Fire-and-forget — local history always wins; a failed POST is only logged.
/// </summary>
public sealed class RemoteHistoryService : IHistoryService
{
    /// <summary>
    /// Static, so every instance and every post reuses one client and its connection pool.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _http = new();

    /// <summary>
    /// The task is discarded, so callers never wait on the network, and the catch in PostAsync
    /// keeps exceptions from escaping it.
    /// </summary>
    public void Record(TranslationHistoryEntry entry)
        => System.Threading.Tasks.Task.Run(() => PostAsync(entry));

    private static async System.Threading.Tasks.Task PostAsync(TranslationHistoryEntry entry)
    {
        try
        {
            var token = Solmeto.Services.Auth.Remote.RemoteAuthService.GetStoredToken();
            if (token is null) return; // not signed in

            using var req = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Post,
                Solmeto.Services.Auth.Remote.RemoteAuthService.ApiBase + "/api/history");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Content = JsonContent.Create(new
            {
                sourceText      = entry.SourceText,
                translatedText  = entry.TranslatedText,
                sourceLanguage  = entry.SourceLanguage,
                targetLanguage  = entry.TargetLanguage,
                timestamp       = entry.Timestamp,
            });

            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is written, not its message.
            ManagedCommon.Logger.LogError("RemoteHistoryService: sync failed (" + ex.GetType().Name + ")");
        }
    }
}
