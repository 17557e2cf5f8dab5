using System.Runtime.CompilerServices;
using GleanApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solmeto.Tests;

/// <summary>
/// Runs before any test: gives the app a temporary data folder and starts the stand-in backend on a
/// free loopback port, with the app's three addresses pointing at it before any of them is read.
/// </summary>
internal static class TestEnvironment
{
    public static GleanApiHost Server { get; private set; } = null!;

    public static string BaseUrl { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Start()
    {
        // LocalApplicationData follows XDG_DATA_HOME off Windows, and only once the folder exists.
        var dataHome = Directory.CreateTempSubdirectory("solmeto-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", dataHome);

        Server = GleanApiHost.StartAsync(settings: new Dictionary<string, string?> { ["LatestVersion"] = "99.0.0" })
            .GetAwaiter().GetResult();
        BaseUrl = Server.BaseUrl;
        Environment.SetEnvironmentVariable("GLEAN_API_URL", BaseUrl);
        Environment.SetEnvironmentVariable("GLEAN_WEBSITE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("GLEAN_TRANSLATE_URL", BaseUrl);
    }

    /// <summary>
    /// Stops the stand-in while <paramref name="action"/> runs, then starts a fresh one on the same
    /// address.
    /// </summary>
    public static async Task WhileServerIsDownAsync(Func<Task> action)
    {
        await Server.DisposeAsync();
        try
        {
            await action();
        }
        finally
        {
            Server = await GleanApiHost.StartAsync(BaseUrl, new Dictionary<string, string?> { ["LatestVersion"] = "99.0.0" });
        }
    }
}
