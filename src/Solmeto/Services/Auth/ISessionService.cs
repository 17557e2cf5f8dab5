using System;
using System.Threading;
using System.Threading.Tasks;

namespace Solmeto.Services.Auth
{
    /// <summary>
    /// Manages session lifecycle using a server-issued opaque random token.
    /// Implementations store the token in Windows Credential Manager and
    /// contact the Solmeto server to verify it on a configurable interval.
    /// </summary>
    public interface ISessionService
    {
        /// <summary>
        /// Generates a random token, stores it in Credential Manager, and returns
        /// the token with the expected server expiry time. Does not make a network call.
        /// </summary>
        Task<(string Token, DateTimeOffset ExpiresAt)> CreateSessionAsync(
            string userId, string email, CancellationToken ct = default);

        /// <summary>
        /// Calls the server to verify the token is valid and not expired.
        /// Updates the cached timestamp on success; clears the cache on failure.
        /// </summary>
        Task<bool> ValidateSessionAsync(string authToken, CancellationToken ct = default);

        /// <summary>
        /// Best-effort server-side revocation; always removes the local credential.
        /// </summary>
        Task RevokeSessionAsync(string authToken, CancellationToken ct = default);

        /// <summary>
        /// Revokes all sessions for a user. Call on sign-in to enforce single-device.
        /// </summary>
        Task RevokeAllUserSessionsAsync(string userId, CancellationToken ct = default);

        /// <summary>Returns the current user's ID.</summary>
        Task<string> GetCurrentUserIdAsync(CancellationToken ct = default);

        /// <summary>Returns the stored session token (opaque random string).</summary>
        Task<string> GetCurrentTokenAsync(CancellationToken ct = default);
    }
}
