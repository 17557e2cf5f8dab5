/*
 * Failure reasons for login and registration results, where None is the zero value and means no
 * error.
 */
namespace Solmeto.Services.Auth;

public enum LoginErrorType
{
    None,
    InvalidCredentials,
    AccountLocked,
    EmailNotConfirmed,
    ServerError,
}
public enum RegistrationErrorType
{
    None,
    EmailAlreadyRegistered,
    InvalidEmail,
    WeakPassword,
    ServerError
}
