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

    [ModuleInitializer]
    internal static void Start()
    {
        // LocalApplicationData follows XDG_DATA_HOME off Windows, and only once the folder exists.
        var dataHome = Directory.CreateTempSubdirectory("solmeto-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", dataHome);

        Server = GleanApiHost.StartAsync(settings: new Dictionary<string, string?> { ["LatestVersion"] = "99.0.0" })
            .GetAwaiter().GetResult();
        var baseUrl = Server.BaseUrl;
        Environment.SetEnvironmentVariable("GLEAN_API_URL", baseUrl);
        Environment.SetEnvironmentVariable("GLEAN_WEBSITE_URL", baseUrl);
        Environment.SetEnvironmentVariable("GLEAN_TRANSLATE_URL", baseUrl);
    }
}
