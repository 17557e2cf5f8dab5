namespace Solmeto.Services.Auth;

/// <summary>
/// None is the default, so successful and two-factor results report it.
/// </summary>
public enum LoginErrorType
{
    None,
    InvalidCredentials,
    AccountLocked,
    EmailNotConfirmed,
    ServiceError,
}
public enum RegistrationErrorType
{
    None,
    EmailExists,
    InvalidEmail,
    WeakPassword,
    ServiceError
}
