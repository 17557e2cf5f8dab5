/*
 * Carries the outcome of a registration: Success sets IsSuccess and the new UserId with Error left
 * at None, while Failure records a reason and message and leaves UserId null.
 */
namespace Solmeto.Services.Auth;

public sealed class RegistrationResult
{
    public bool IsSuccess { get; init; }
    public string? UserId { get; init; }
    public string? ErrorMessage { get; init; }
    public RegistrationErrorType Error { get; init; }

    public static RegistrationResult Success(string userId) => new()
    {
        IsSuccess = true,
        UserId = userId
    };

    public static RegistrationResult Failure(RegistrationErrorType error, string message) => new()
    {
        IsSuccess = false,
        Error = error,
        ErrorMessage = message
    };
}
