using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Solmeto.Services.Auth;
using ManagedCommon;

namespace Solmeto.Services.Auth.Remote;

/// <summary>
/// HTTP + Credential-Locker implementation of IAuthService. POSTs to /api/auth/login,
/// stores the token and profile in Windows Credential Locker, and offers them back out
/// on subsequent calls while the token's exp claim is still in the future.
/// </summary>
public sealed class RemoteAuthService : IAuthService
{
    /// <summary>
    /// One shared client for all calls; 15 seconds bounds every request.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Register response wraps the result with an optional token and profile alongside it.
    /// </summary>
    private sealed class RegisterApiResponse
    {
        public RegistrationResult? Registration { get; init; }

        public string? Token { get; init; }

        public UserProfile? Profile { get; init; }
    }

    /// <summary>
    /// Token and profile each live under a fixed username, so at most one signed-in account is
    /// stored.
    /// </summary>
    private const string TokenResource = "Glean_AuthToken";
    private const string ProfileResource = "Glean_UserProfile";
    private const string VaultKey = "current";

    /// <summary>
    /// Environment variables override the built-in endpoints; the config service builds its URL
    /// from ApiBase too.
    /// </summary>
    internal static readonly string ApiBase =
        Environment.GetEnvironmentVariable("GLEAN_API_URL") ?? "https://api.translator.example";
    internal static readonly string WebsiteBase =
        Environment.GetEnvironmentVariable("GLEAN_WEBSITE_URL") ?? "https://translator.example";

    /// <summary>
    /// Returns null when no token is stored or it is locally expired; the stored entry is not
    /// removed.
    /// </summary>
    public static string? GetStoredToken()
    {
        var vault = new Windows.Security.Credentials.PasswordVault();
        try
        {
            var credential = vault.Retrieve(TokenResource, VaultKey);
            credential.RetrievePassword();
            return IsTokenExpired(credential.Password) ? null : credential.Password;
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// The vault rejects duplicate entries, so the old one is removed first.
    /// </summary>
    public static void StoreToken(string token)
    {
        var vault = new Windows.Security.Credentials.PasswordVault();
        RemoveIfExists(vault, TokenResource, VaultKey);
        vault.Add(new Windows.Security.Credentials.PasswordCredential(TokenResource, VaultKey, token));
    }

    /// <summary>
    /// A null profile just clears the stored one.
    /// </summary>
    public static void StoreProfile(UserProfile profile)
    {
        var vault = new Windows.Security.Credentials.PasswordVault();
        RemoveIfExists(vault, ProfileResource, VaultKey);
        if (profile is not null)
        {
            var json = JsonSerializer.Serialize(profile);
            vault.Add(new Windows.Security.Credentials.PasswordCredential(ProfileResource, VaultKey, json));
        }
    }

    /// <summary>
    /// Malformed JSON here is not a COMException and will escape to the caller.
    /// </summary>
    public static UserProfile? GetStoredProfile()
    {
        var vault = new Windows.Security.Credentials.PasswordVault();
        try
        {
            var credential = vault.Retrieve(ProfileResource, VaultKey);
            credential.RetrievePassword();
            return JsonSerializer.Deserialize<UserProfile>(credential.Password, JsonOpts);
        }
        catch (COMException)
        {
            return null;
        }
    }

    public static void ClearAll()
    {
        var vault = new Windows.Security.Credentials.PasswordVault();
        RemoveIfExists(vault, TokenResource, VaultKey);
        RemoveIfExists(vault, ProfileResource, VaultKey);
    }

    /// <summary>
    /// The body is parsed regardless of HTTP status, so server error payloads map to LoginResult
    /// too.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        try
        {
            var resp = await Http.PostAsJsonAsync($"{ApiBase}/api/auth/login", new { email, password }, ct);
            var result = await resp.Content.ReadFromJsonAsync<LoginResult>(JsonOpts, ct);
            if (result is null)
            {
                return LoginResult.Failure(LoginErrorType.ServerError, "Invalid server response.");
            }

            // Credentials are stored only when the server reports success and sends a token.
            if (result.IsSuccess && result.AuthToken is not null)
            {
                StoreToken(result.AuthToken);
                StoreProfile(result.Profile!);
            }

            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError("RemoteAuthService.LoginAsync", ex);
            return LoginResult.Failure(LoginErrorType.ServerError, "Could not reach the server. Check your connection and try again.");
        }
    }

    public async Task<RegistrationResult> RegisterAsync(string email, string password, string displayName, CancellationToken ct = default)
    {
        try
        {
            var resp = await Http.PostAsJsonAsync($"{ApiBase}/api/auth/register", new { email, password, displayName }, ct);
            // A missing Registration part means the response is treated as invalid even if a token
            // came back.
            var response = await resp.Content.ReadFromJsonAsync<RegisterApiResponse>(JsonOpts, ct);
            if (response?.Registration is null)
            {
                return RegistrationResult.Failure(RegistrationErrorType.ServerError, "Invalid server response.");
            }

            if (response.Registration.IsSuccess && response.Token is not null)
            {
                StoreToken(response.Token);
                StoreProfile(response.Profile!);
            }

            return response.Registration;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError("RemoteAuthService.RegisterAsync", ex);
            return RegistrationResult.Failure(RegistrationErrorType.ServerError, "Could not reach the server. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Only tells the server; stored token and profile stay until ClearAll is called.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        var token = GetStoredToken();
        if (token is null)
        {
            // Nothing to revoke without a valid stored token, so no request is sent.
            return;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}/api/auth/logout");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            await Http.SendAsync(req, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError("RemoteAuthService.LogoutAsync", ex);
        }
    }

    /// <summary>
    /// A purely local check: a present, unexpired token, with no server round-trip.
    /// </summary>
    public Task<bool> IsAuthenticatedAsync(CancellationToken ct = default) =>
        Task.FromResult(GetStoredToken() is not null);

    /// <summary>
    /// A cached profile is returned even when the token has expired; the server is asked only when
    /// nothing is cached.
    /// </summary>
    public async Task<UserProfile?> GetCurrentUserAsync(CancellationToken ct = default)
    {
        var cached = GetStoredProfile();
        if (cached is not null)
        {
            return cached;
        }

        var token = GetStoredToken();
        if (token is null)
        {
            return null;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBase}/api/auth/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await Http.SendAsync(req, ct);
            // Any non-success status returns null without clearing stored credentials.
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var profile = await resp.Content.ReadFromJsonAsync<UserProfile>(JsonOpts, ct);
            if (profile is not null)
            {
                StoreProfile(profile);
            }

            return profile;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError("RemoteAuthService.GetCurrentUserAsync", ex);
            return null;
        }
    }

    /// <summary>
    /// Returns null when signed out or the server refuses; the cache is updated only on success.
    /// </summary>
    public async Task<UserProfile?> UpdateProfileAsync(string displayName, CancellationToken ct = default)
    {
        var token = GetStoredToken();
        if (token is null)
        {
            return null;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Patch, $"{ApiBase}/api/auth/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = JsonContent.Create(new { displayName });
            var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var updated = await resp.Content.ReadFromJsonAsync<UserProfile>(JsonOpts, ct);
            if (updated is not null)
            {
                StoreProfile(updated);
            }

            return updated;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError("RemoteAuthService.UpdateProfileAsync", ex);
            return null;
        }
    }

    /// <summary>
    /// True only for a success status; the stored token is left unchanged.
    /// </summary>
    public async Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var token = GetStoredToken();
        if (token is null)
        {
            return false;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}/api/auth/change-password");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = JsonContent.Create(new { currentPassword, newPassword });
            var resp = await Http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError("RemoteAuthService.ChangePasswordAsync", ex);
            return false;
        }
    }

    /// <summary>
    /// Stored credentials are not cleared here, even on success.
    /// </summary>
    public async Task<bool> DeleteAccountAsync(CancellationToken ct = default)
    {
        var token = GetStoredToken();
        if (token is null)
        {
            return false;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete, $"{ApiBase}/api/auth/account");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await Http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError("RemoteAuthService.DeleteAccountAsync", ex);
            return false;
        }
    }

    // Local expiry check that avoids a network round-trip.
    private static bool IsTokenExpired(string token)
    {
        // Anything not shaped like a JWT counts as expired.
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return true;
        }

        try
        {
            var payloadBytes = Base64Url.Decode(parts[1]);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));
            var exp = doc.RootElement.GetProperty("exp").GetInt64();
            // Expires at exp itself, one second earlier than TokenService.Validate treats it.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= exp;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Retrieve throws COMException when the entry is absent, which is swallowed so removal is
    /// idempotent.
    /// </summary>
    private static void RemoveIfExists(Windows.Security.Credentials.PasswordVault vault, string resource, string username)
    {
        try
        {
            vault.Remove(vault.Retrieve(resource, username));
        }
        catch (COMException)
        {
        }
    }
}
