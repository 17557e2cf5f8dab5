/*
 * Implements account registration, password login with a lockout, logout and current-user queries
 * on top of a JSON user store and a session service. Registration checks the email shape and
 * password strength, rejects an email already present, and stores a new record with a hashed
 * password. Login looks up the record, refuses it while a lockout is in force, and counts failed
 * password checks on the record. On success it clears those counters and asks the session service
 * for a token. Logout, the authentication check and the current-user lookup all start from the
 * session service's current user or token, so they depend on an earlier successful login.
 */
using System.Text.RegularExpressions;
using Windows.Security.Credentials;

namespace Solmeto.Services.Auth.Local;

/// <summary>
/// Dev-mode auth stub. Registers accounts into the local store, hands out tokens through the
/// session service, and locks accounts after repeated failed logins. Does NOT talk to any
/// remote endpoint — intended to be replaced by RemoteAuthService.
/// </summary>
internal sealed class LocalAuthService : IAuthService
{
    /// <summary>
    /// Five consecutive failed password checks set a lockout; the count survives between calls
    /// because it is saved on the record.
    /// </summary>
    private const int MaxFailedAttempts = 5;
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
    private static readonly Regex EmailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private readonly LocalUserStore _store;
    private readonly PasswordHasher _hasher;
    private readonly ISessionService _sessions;

    public LocalAuthService(LocalUserStore store, PasswordHasher hasher, ISessionService sessions)
    {
        _store = store;
        _hasher = hasher;
        _sessions = sessions;
    }

    public async Task<RegistrationResult> RegisterAsync(string email, string password, string displayName, CancellationToken ct = default)
    {
        if (!EmailRegex.IsMatch(email))
        {
            return RegistrationResult.Failure(RegistrationErrorType.InvalidEmail, "Invalid email address.");
        }

        if (!IsStrongPassword(password))
        {
            return RegistrationResult.Failure(RegistrationErrorType.WeakPassword, "Password must be at least 8 characters and contain an uppercase letter, lowercase letter, and digit.");
        }

        var existing = await _store.FindByEmailAsync(email, ct).ConfigureAwait(false);
        if (existing != null)
        {
            return RegistrationResult.Failure(RegistrationErrorType.EmailAlreadyRegistered, "An account with this email already exists.");
        }

        // The email is stored lowercased, the id is a 32-hex-digit GUID without dashes, and the
        // plain password reaches only the hasher.
        var record = new LocalUserRecord
        {
            UserId = Guid.NewGuid().ToString("N"),
            Email = email.ToLowerInvariant(),
            DisplayName = displayName,
            PasswordHash = _hasher.Hash(password),
            CreatedAt = DateTimeOffset.UtcNow,
            Tier = "Free",
        };

        await _store.AddAsync(record, ct).ConfigureAwait(false);
        return RegistrationResult.Success(record.UserId);
    }

    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // An unknown email gets the same error type and message as a wrong password, so the reply
        // does not reveal which of the two was wrong.
        var record = await _store.FindByEmailAsync(email, ct).ConfigureAwait(false);
        if (record == null)
        {
            return LoginResult.Failure(LoginErrorType.InvalidCredentials, "Invalid email or password.");
        }

        // A lockout time already in the past is ignored here without being cleared; only a later
        // successful login resets it.
        if (record.LockoutUntil.HasValue && record.LockoutUntil.Value > DateTimeOffset.UtcNow)
        {
            return LoginResult.Failure(LoginErrorType.AccountLocked, "Account is temporarily locked. Please try again later.");
        }

        if (!_hasher.Verify(password, record.PasswordHash))
        {
            // The count is reset only on success, so after a lockout ends it still holds 5 or
            // more, and one further wrong password sets a new 15-minute lockout at once.
            record.FailedLoginAttempts++;
            if (record.FailedLoginAttempts >= MaxFailedAttempts)
            {
                record.LockoutUntil = DateTimeOffset.UtcNow.Add(LockoutDuration);
            }

            // Saving before returning keeps the incremented count and any new lockout; without it
            // the next attempt would start from the old values.
            await _store.UpdateAsync(record, ct).ConfigureAwait(false);
            return LoginResult.Failure(LoginErrorType.InvalidCredentials, "Invalid email or password.");
        }

        // Clearing both fields on success means a later failure starts counting from zero again.
        record.FailedLoginAttempts = 0;
        record.LockoutUntil = null;
        await _store.UpdateAsync(record, ct).ConfigureAwait(false);

        // The session is created only after the reset record is saved, so a token is never issued
        // while the stored counters still show failures.
        var (authToken, expiresAt) = await _sessions.CreateSessionAsync(record.UserId, record.Email, ct).ConfigureAwait(false);
        return LoginResult.Success(authToken, MapToProfile(record));
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Logout removes every stored session of the current user rather than a single token; with
        // no current user it does nothing.
        var userId = await _sessions.GetCurrentUserIdAsync(ct).ConfigureAwait(false);
        if (userId != null)
        {
            await _sessions.RevokeAllUserSessionsAsync(userId, ct).ConfigureAwait(false);
        }
    }

    public async Task<bool> IsAuthenticatedAsync(CancellationToken ct = default)
    {
        // A missing token counts as not authenticated without asking the validator.
        var token = await _sessions.GetCurrentTokenAsync(ct).ConfigureAwait(false);
        if (token == null)
        {
            return false;
        }

        return await _sessions.ValidateSessionAsync(token, ct).ConfigureAwait(false);
    }

    public async Task<UserProfile?> GetCurrentUserAsync(CancellationToken ct = default)
    {
        var userId = await _sessions.GetCurrentUserIdAsync(ct).ConfigureAwait(false);
        if (userId == null)
        {
            return null;
        }

        // A current user id with no record left in the store yields null, the same as having no
        // session.
        var record = await _store.FindByIdAsync(userId, ct).ConfigureAwait(false);
        return record == null ? null : MapToProfile(record);
    }

    public Task<UserProfile> UpdateProfileAsync(string displayName, CancellationToken ct = default)
        => throw new NotSupportedException("LocalAuthService is a dev stub. Use RemoteAuthService.");

    public Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
        => throw new NotSupportedException("LocalAuthService is a dev stub. Use RemoteAuthService.");

    public Task<bool> DeleteAccountAsync(CancellationToken ct = default)
        => throw new NotSupportedException("LocalAuthService is a dev stub. Use RemoteAuthService.");

    private static bool IsStrongPassword(string password)
    {
        // The checks use char categories, so non-ASCII letters and digits count too; for example
        // "Passw0rd" passes and "password1" fails for lack of an uppercase letter.
        return password.Length >= 8
            && password.Any(char.IsUpper)
            && password.Any(char.IsLower)
            && password.Any(char.IsDigit);
    }

    /// <summary>
    /// Copies only the public fields; the hash, failed-attempt count and lockout stay inside the
    /// record.
    /// </summary>
    private static UserProfile MapToProfile(LocalUserRecord record) => new()
    {
        UserId = record.UserId,
        Email = record.Email,
        DisplayName = record.DisplayName,
        CreatedAt = record.CreatedAt,
        Tier = record.Tier,
    };
}
