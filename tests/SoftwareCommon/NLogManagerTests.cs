/*
 * Checks that the log manager routes each level range to its own monthly file in the given
 * directory. Warn shares the Info file, so five messages across five levels produce four files.
 */
using SoftwareCommon.Services.LogManager;

namespace Tests.SoftwareCommon;

public class NLogManagerTests
{
    [Fact]
    public void EachLevelRangeLandsInItsOwnFile()
    {
        var directory = Path.Combine(TestEnvironment.NewDirectory(), "Logs");
        var logManager = new NLogManager(directory);

        logManager.Debug("debug message");
        logManager.Info("info message");
        logManager.Warn("warn message");
        logManager.Error("error message", new InvalidOperationException("broken state"));
        logManager.Fatal("fatal message");

        // File names begin with the current local year and month.
        var month = DateTime.Now.ToString("yyyy-MM");
        string Log(string level) => File.ReadAllText(Path.Combine(directory, $"{month}_{level}.log"));
        Assert.Equal(4, Directory.GetFiles(directory).Length);
        Assert.Contains("| DEBUG | debug message", Log("Debug"));
        Assert.Contains("| INFO | info message", Log("Info"));
        // Warn goes only to the Info file. Each line shows the level in capitals between bars.
        Assert.Contains("| WARN | warn message", Log("Info"));
        Assert.DoesNotContain("warn", Log("Debug") + Log("Error") + Log("Fatal"));
        Assert.Contains("error message", Log("Error"));
        // The exception's message is written together with the error text.
        Assert.Contains("broken state", Log("Error"));
        Assert.Contains("| FATAL | fatal message", Log("Fatal"));
        Assert.DoesNotContain("fatal", Log("Error"));
    }
}
