namespace Solmeto.Services.Auth;

/// <summary>
/// The signed-in user's account details, as the server's JSON or the local store gives them.
/// </summary>
public sealed class UserProfile
{
    public string UserId { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string? DisplayName { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public string? Tier { get; init; }
}
