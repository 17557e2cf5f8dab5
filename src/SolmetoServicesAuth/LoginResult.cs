/*
 * Carries the outcome of a login attempt; each of the three factory methods fills one consistent
 * set of the init-only properties.
 */
namespace Solmeto.Services.Auth;

public sealed class LoginResult
{
    public bool IsSuccess { get; init; }
    public string? AuthToken { get; init; }
    public UserProfile? Profile { get; init; }
    public string? ErrorMessage { get; init; }
    public LoginErrorType Error { get; init; }
    public bool RequiresTwoFactor { get; init; }
    public string? PendingToken { get; init; }

    public static LoginResult Success(string token, UserProfile profile) => new()
    {
        IsSuccess = true,
        AuthToken = token,
        Profile = profile
    };

    public static LoginResult Failure(LoginErrorType error, string message) => new()
    {
        IsSuccess = false,
        Error = error,
        ErrorMessage = message
    };

    /// <summary>
    /// IsSuccess is false but Error stays None here, so a non-success result is a real failure only
    /// when RequiresTwoFactor is false.
    /// </summary>
    public static LoginResult TwoFactorRequired(string pendingToken) => new()
    {
        IsSuccess = false,
        RequiresTwoFactor = true,
        PendingToken = pendingToken
    };
}
