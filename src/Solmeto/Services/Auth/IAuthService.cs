namespace Solmeto.Services.Auth;

/// <summary>
/// Account operations for the current user. Every member is async and takes an optional
/// CancellationToken that defaults to none.
/// </summary>
public interface IAuthService
{
    Task<RegistrationResult> RegisterAsync(
        string email, string password, string displayName,
        CancellationToken ct = default);

    Task<LoginResult> LoginAsync(
        string email, string password,
        CancellationToken ct = default);

    Task LogoutAsync(CancellationToken ct = default);
    Task<bool> IsAuthenticatedAsync(CancellationToken ct = default);

    /// <summary>Returns the current authenticated user's profile from the API.</summary>
    Task<UserProfile> GetCurrentUserAsync(CancellationToken ct = default);

    /// <summary>Update the current user's display name on the server.</summary>
    Task<UserProfile> UpdateProfileAsync(
        string displayName,
        CancellationToken ct = default);

    /// <summary>Change the account password.</summary>
    Task<bool> ChangePasswordAsync(
        string currentPassword,
        string newPassword,
        CancellationToken ct = default);

    /// <summary>Permanently delete the account.</summary>
    Task<bool> DeleteAccountAsync(CancellationToken ct = default);
}
