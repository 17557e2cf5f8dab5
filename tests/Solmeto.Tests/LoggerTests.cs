using ManagedCommon;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// The log every service writes its failures to (App points it at the data folder's Logs).
/// </summary>
public class LoggerTests
{
    [Fact]
    public void LinesWithTheExceptionGoToTheLogFolderAndNothingThrowsBeforeIt()
    {
        Logger.LogError("before the folder is set", new InvalidOperationException("early"));

        var folder = Path.Combine(Constants.SolmetoSettingsPath(), "Logs");
        Logger.InitializeLogger(folder);
        Logger.LogError("sync failed", new InvalidOperationException("boom"), "Caller");
        Logger.LogInfo("connected");

        var log = string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText));
        Assert.Contains("sync failed", log);
        Assert.Contains("boom", log);
        Assert.Contains("connected", log);
        Assert.DoesNotContain("early", log);
    }
}
