using System.Text;
using Solmeto.Services.Auth;
using Solmeto.Services.Auth.Remote;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// Job 2, the service half of the browser sign-in: tokens and profiles kept by RemoteAuthService
/// against the stand-in backend.
/// </summary>
public class RemoteAuthTests
{
    internal static async Task<string> SignInNewUserAsync(string password = "Secret123")
    {
        RemoteAuthService.ClearAll();
        var email = $"user-{Guid.NewGuid():N}@example.com";
        var auth = new RemoteAuthService();
        Assert.True((await auth.RegisterAsync(email, password, "Ada")).IsSuccess);
        RemoteAuthService.ClearAll();
        Assert.True((await auth.LoginAsync(email, password)).IsSuccess);
        return email;
    }

    [Fact]
    public async Task LogInStoresTokenAndProfileThenProfileAndAccountCallsWork()
    {
        var email = await SignInNewUserAsync();
        var auth = new RemoteAuthService();

        Assert.NotNull(RemoteAuthService.GetStoredToken());
        Assert.True(await auth.IsAuthenticatedAsync());
        Assert.Equal(email, RemoteAuthService.GetStoredProfile()!.Email);

        RemoteAuthService.StoreProfile(null!);
        var fromServer = await auth.GetCurrentUserAsync();
        Assert.Equal(email, fromServer!.Email);
        Assert.Equal("Ada", fromServer.DisplayName);

        var renamed = await auth.UpdateProfileAsync("Grace");
        Assert.Equal("Grace", renamed!.DisplayName);
        Assert.Equal("Grace", RemoteAuthService.GetStoredProfile()!.DisplayName);

        Assert.False(await auth.ChangePasswordAsync("Wrong1234", "Newer1234"));
        Assert.True(await auth.ChangePasswordAsync("Secret123", "Newer1234"));

        await auth.LogoutAsync();
        RemoteAuthService.ClearAll();
        Assert.False(await auth.IsAuthenticatedAsync());
        Assert.True((await auth.LoginAsync(email, "Newer1234")).IsSuccess);
        Assert.True(await auth.DeleteAccountAsync());
        RemoteAuthService.ClearAll();
        Assert.False((await auth.LoginAsync(email, "Newer1234")).IsSuccess);
    }

    [Fact]
    public async Task WrongPasswordStoresNothingAndExpiredStoredTokenCountsAsNone()
    {
        var email = await SignInNewUserAsync();
        RemoteAuthService.ClearAll();

        var failed = await new RemoteAuthService().LoginAsync(email, "Wrong1234");
        Assert.False(failed.IsSuccess);
        Assert.Equal(LoginErrorType.InvalidCredentials, failed.Error);
        Assert.Null(RemoteAuthService.GetStoredToken());
        Assert.Null(RemoteAuthService.GetStoredProfile());

        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var exp = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds();
        RemoteAuthService.StoreToken($"{Part("{\"alg\":\"HS256\"}")}.{Part($"{{\"sub\":\"u\",\"exp\":{exp}}}")}.sig");
        Assert.Null(RemoteAuthService.GetStoredToken());
        Assert.False(await new RemoteAuthService().IsAuthenticatedAsync());
        RemoteAuthService.ClearAll();
    }

    [Fact]
    public async Task UnreachableServerAnswersCouldNotReachTheServer()
    {
        RemoteAuthService.ClearAll();
        LoginResult? result = null;
        await TestEnvironment.WhileServerIsDownAsync(async () =>
            result = await new RemoteAuthService().LoginAsync("a@example.com", "Secret123"));

        Assert.False(result!.IsSuccess);
        Assert.Equal(LoginErrorType.ServerError, result.Error);
        Assert.StartsWith("Could not reach the server", result.ErrorMessage);
    }
}
