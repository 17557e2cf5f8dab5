using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Solmeto.Services.Auth.Remote;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// The browser sign-in against the stand-in: the website's form and the welcome window's poll,
/// then the token and profile kept by RemoteAuthService, and the account pane's profile calls.
/// </summary>
public class RemoteAuthTests
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Registers through the <c>/register?state=</c> form the welcome window opens, reads the token
    /// from the callback it polls, and stores token and profile as OnTokenReceived does.
    /// </summary>
    internal static async Task<string> SignInNewUserAsync()
    {
        RemoteAuthService.ClearAll();
        var email = $"user-{Guid.NewGuid():N}@example.com";
        var state = Guid.NewGuid().ToString("N");
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = "Secret123",
            ["displayName"] = "Ada",
        });
        (await Http.PostAsync($"{RemoteAuthService.WebsiteBase}/register?state={state}", form)).EnsureSuccessStatusCode();
        var callback = await Http.GetFromJsonAsync<JsonElement>($"{RemoteAuthService.ApiBase}/api/auth/callback?state={state}");

        RemoteAuthService.StoreToken(callback.GetProperty("token").GetString()!);
        RemoteAuthService.StoreProfile((await new RemoteAuthService().GetCurrentUserAsync())!);
        return email;
    }

    [Fact]
    public async Task BrowserSignInStoresTokenAndProfileThenAccountCallsWork()
    {
        var email = await SignInNewUserAsync();
        var auth = new RemoteAuthService();

        Assert.True(await auth.IsAuthenticatedAsync());
        Assert.Equal(email, RemoteAuthService.GetStoredProfile()!.Email);
        Assert.Equal("Ada", RemoteAuthService.GetStoredProfile()!.DisplayName);

        var renamed = await auth.UpdateProfileAsync("Grace");
        Assert.Equal("Grace", renamed!.DisplayName);
        Assert.Equal("Grace", RemoteAuthService.GetStoredProfile()!.DisplayName);

        Assert.False(await auth.ChangePasswordAsync("Wrong1234", "Newer1234"));
        Assert.True(await auth.ChangePasswordAsync("Secret123", "Newer1234"));
        RemoteAuthService.ClearAll();
    }

    [Fact]
    public async Task ExpiredStoredTokenCountsAsNone()
    {
        RemoteAuthService.ClearAll();
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var exp = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds();
        RemoteAuthService.StoreToken($"{Part("{\"alg\":\"HS256\"}")}.{Part($"{{\"sub\":\"u\",\"exp\":{exp}}}")}.sig");

        Assert.Null(RemoteAuthService.GetStoredToken());
        Assert.False(await new RemoteAuthService().IsAuthenticatedAsync());
        RemoteAuthService.ClearAll();
    }
}
