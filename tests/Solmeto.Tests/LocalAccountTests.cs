/*
 * Exercises the local account stack through LocalAuthService, wired from a user store, password
 * hasher and session service over a token service. Each test builds its own service and registers
 * under a fresh address, then checks registration rules, login with lockout, the session and
 * profile, logout, and a damaged user file. Registered accounts land in users.json under the
 * Solmeto settings folder, which the second test reads and rewrites directly. TokenService and
 * PasswordHasher are also checked on their own against altered and malformed input.
 */
using Solmeto.Services.Auth;
using Solmeto.Services.Auth.Local;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// The local dev accounts, joined as App joins them with SOLMETO_DEV_LOCAL_AUTH=1.
/// </summary>
public class LocalAccountTests
{
    /// <summary>
    /// Builds the whole chain the same way for every test, so no test depends on a service instance
    /// another test used.
    /// </summary>
    private static LocalAuthService CreateAuthService()
        => new(new LocalUserStore(), new PasswordHasher(), new LocalSessionService(new TokenService()));

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each call yields an address nothing
    /// has registered yet, and tests can share the persisted user file without clashing.
    /// </summary>
    private static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

    [Fact]
    public async Task RegisterLogInCheckSessionReadProfileAndLogOut()
    {
        var auth = CreateAuthService();
        var email = NewEmail();

        var registration = await auth.RegisterAsync(email, "Secret123", "Ada");
        Assert.True(registration.IsSuccess);

        var login = await auth.LoginAsync(email, "Secret123");
        Assert.True(login.IsSuccess);
        Assert.True(await auth.IsAuthenticatedAsync());

        var profile = await auth.GetCurrentUserAsync();
        Assert.Equal(email, profile!.Email);
        Assert.Equal("Ada", profile.DisplayName);
        // The id handed back at registration must be the one the logged-in profile carries.
        Assert.Equal(registration.UserId, profile.UserId);

        // After logout both the session check and the profile lookup must flip back to their
        // signed-out results.
        await auth.LogoutAsync();
        Assert.False(await auth.IsAuthenticatedAsync());
        Assert.Null(await auth.GetCurrentUserAsync());
    }

    [Fact]
    public async Task RegistrationOverAnUnreadableUserFileLeavesTheFileAsItWas()
    {
        var auth = CreateAuthService();
        var email = NewEmail();
        await auth.RegisterAsync(email, "Secret123", "A");
        var path = Path.Combine(ManagedCommon.Constants.SolmetoSettingsPath(), "users.json");
        var saved = File.ReadAllText(path);
        // Dropping the last two characters truncates the saved JSON so it no longer parses.
        File.WriteAllText(path, saved[..^2]);

        // Registering over the unreadable file must throw, and the next assert shows the file is
        // left byte for byte as it was, not replaced.
        await Assert.ThrowsAnyAsync<Exception>(() => auth.RegisterAsync(NewEmail(), "Secret123", "B"));
        Assert.Equal(saved[..^2], File.ReadAllText(path));

        // Restoring the saved text makes the first account usable again, so the truncation did not
        // lose it.
        File.WriteAllText(path, saved);
        Assert.True((await auth.LoginAsync(email, "Secret123")).IsSuccess);
    }

    [Fact]
    public async Task RegistrationRefusesInvalidEmailWeakPasswordAndTakenEmail()
    {
        var auth = CreateAuthService();
        var email = NewEmail();

        Assert.Equal(RegistrationErrorType.InvalidEmail, (await auth.RegisterAsync("not-an-email", "Secret123", "A")).Error);
        // "secret123" differs from the accepted "Secret123" only by the missing capital, and that
        // alone makes it weak.
        Assert.Equal(RegistrationErrorType.WeakPassword, (await auth.RegisterAsync(email, "secret123", "A")).Error);
        Assert.True((await auth.RegisterAsync(email, "Secret123", "A")).IsSuccess);
        // The upper-cased address is refused as taken, so registered addresses match without
        // regard to case.
        Assert.Equal(RegistrationErrorType.EmailAlreadyRegistered, (await auth.RegisterAsync(email.ToUpperInvariant(), "Secret123", "A")).Error);
    }

    [Fact]
    public async Task FiveWrongPasswordsLockTheAccountAndUnknownEmailLooksLikeAWrongPassword()
    {
        var auth = CreateAuthService();
        var email = NewEmail();
        await auth.RegisterAsync(email, "Secret123", "A");

        // An unknown address and a wrong password give the same error type and the same message,
        // so the reply does not show whether an address is registered.
        var unknown = await auth.LoginAsync(NewEmail(), "Secret123");
        var wrong = await auth.LoginAsync(email, "Wrong1234");
        Assert.Equal(LoginErrorType.InvalidCredentials, unknown.Error);
        Assert.Equal(wrong.ErrorMessage, unknown.ErrorMessage);

        // Four more failures on top of the one above make five, after which even the right
        // password is refused as locked.
        for (var i = 0; i < 4; i++)
        {
            await auth.LoginAsync(email, "Wrong1234");
        }

        Assert.Equal(LoginErrorType.AccountLocked, (await auth.LoginAsync(email, "Secret123")).Error);
    }

    [Fact]
    public void TokenValidationRefusesChangedPayloadAndMalformedTokens()
    {
        var tokens = new TokenService();
        // A token is three dot-separated parts; swapping in another token's payload while keeping
        // this header and signature must fail validation.
        var parts = tokens.Generate("user-1", "a@example.com").Split('.');
        var otherPayload = new TokenService().Generate("user-2", "b@example.com").Split('.')[1];
        Assert.Null(tokens.Validate($"{parts[0]}.{otherPayload}.{parts[2]}"));
        // Malformed tokens give null rather than throwing.
        Assert.Null(tokens.Validate("not-a-token"));
        Assert.Null(tokens.Validate("a.b.c"));
    }

    [Fact]
    public void PasswordHasherVerifiesItsOwnHashAndRejectsMalformedStoredHashes()
    {
        var hasher = new PasswordHasher();
        var stored = hasher.Hash("Secret123");

        Assert.True(hasher.Verify("Secret123", stored));
        Assert.False(hasher.Verify("Secret124", stored));
        // Stored hashes without a colon, or with non-base64 text around it, give false instead of
        // an exception.
        Assert.False(hasher.Verify("Secret123", "no-colon-here"));
        Assert.False(hasher.Verify("Secret123", "not base64!:also not"));
    }
}
