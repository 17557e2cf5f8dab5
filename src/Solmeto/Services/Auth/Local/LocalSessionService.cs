/*
 * Keeps sessions in the Windows PasswordVault: one credential per user under the session resource,
 * holding that user's token, and one pointer credential whose password is the current user's id.
 * Creating a session replaces both, so a user has at most one stored token and the most recent
 * login becomes current. Revocation removes the user's session credential and clears the pointer
 * only when it names that user. Token lookup goes through the pointer and then the user's session
 * credential. Whether a token is valid is decided by the token service alone.
 */
using Windows.Security.Credentials;

namespace Solmeto.Services.Auth.Local;

/// <summary>
/// Dev session store backed by PasswordVault. Holds a single "current" user pointer plus
/// one vault credential per active session so that tokens can be looked up later.
/// </summary>
internal sealed class LocalSessionService : ISessionService
{
    private const string SessionResource = "Solmeto_Session";
    private const string CurrentUserResource = "Solmeto_CurrentUser";
    private const string CurrentUserKey = "current";
    private readonly TokenService _tokenService;

    public LocalSessionService(TokenService tokenService)
    {
        _tokenService = tokenService;
    }

    public Task<(string Token, DateTimeOffset ExpiresAt)> CreateSessionAsync(string userId, string email, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var token = _tokenService.Generate(userId, email);
        // The expiry handed to callers is one hour from now; it is not stored in the vault and is
        // not consulted by ValidateSessionAsync.
        var expiresAt = DateTimeOffset.UtcNow.AddHours(1);

        var vault = new PasswordVault();
        // Removing first keeps one credential per user under this resource, so a second login
        // replaces the earlier token.
        RemoveIfExists(vault, SessionResource, userId);
        vault.Add(new PasswordCredential(SessionResource, userId, token));

        // The pointer is overwritten on every login, so whoever logged in last is the current
        // user.
        RemoveIfExists(vault, CurrentUserResource, CurrentUserKey);
        vault.Add(new PasswordCredential(CurrentUserResource, CurrentUserKey, userId));

        return Task.FromResult((token, expiresAt));
    }

    public Task<bool> ValidateSessionAsync(string authToken, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Validity rests solely on the token service's check; the vault is not consulted.
        return Task.FromResult(_tokenService.Validate(authToken) != null);
    }

    public Task RevokeSessionAsync(string authToken, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // A token the token service rejects yields no claims to find the user by, so nothing is
        // removed.
        var claims = _tokenService.Validate(authToken);
        if (claims == null)
        {
            return Task.CompletedTask;
        }

        var vault = new PasswordVault();
        RemoveIfExists(vault, SessionResource, claims.UserId);
        // The pointer is cleared only when it names the revoked user, so revoking another user's
        // session leaves the current login in place.
        if (ReadCurrentUserId(vault) == claims.UserId)
        {
            RemoveIfExists(vault, CurrentUserResource, CurrentUserKey);
        }

        return Task.CompletedTask;
    }

    public Task RevokeAllUserSessionsAsync(string userId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var vault = new PasswordVault();
        RemoveIfExists(vault, SessionResource, userId);
        if (ReadCurrentUserId(vault) == userId)
        {
            RemoveIfExists(vault, CurrentUserResource, CurrentUserKey);
        }

        return Task.CompletedTask;
    }

    public Task<string?> GetCurrentUserIdAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(ReadCurrentUserId(new PasswordVault()));
    }

    public Task<string?> GetCurrentTokenAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var vault = new PasswordVault();
        var userId = ReadCurrentUserId(vault);
        if (userId == null)
        {
            return Task.FromResult<string?>(null);
        }

        try
        {
            // The pointer can name a user whose session credential was already removed; that
            // failed lookup returns null.
            var credential = vault.Retrieve(SessionResource, userId);
            credential.RetrievePassword();
            return Task.FromResult<string?>(credential.Password);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return Task.FromResult<string?>(null);
        }
    }

    /// <summary>
    /// Any vault lookup that throws COMException, including an absent entry, is reported as no
    /// current user.
    /// </summary>
    private static string? ReadCurrentUserId(PasswordVault vault)
    {
        try
        {
            var credential = vault.Retrieve(CurrentUserResource, CurrentUserKey);
            credential.RetrievePassword();
            return credential.Password;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    private static void RemoveIfExists(PasswordVault vault, string resource, string username)
    {
        try
        {
            var credential = vault.Retrieve(resource, username);
            vault.Remove(credential);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Not present — nothing to remove.
        }
    }
}
