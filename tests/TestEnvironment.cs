using System.Runtime.CompilerServices;

namespace Tests;

/// <summary>
/// Points the user's data folder (LocalApplicationData on Linux) at a temporary folder before any
/// test runs, so no test reads or writes the real user's files.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"SoftwareSuiteTests-{Environment.ProcessId}");

    [ModuleInitializer]
    internal static void UseTemporaryUserFolders()
    {
        var userData = Path.Combine(Root, "UserData");
        Directory.CreateDirectory(userData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", userData);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    /// <summary>
    /// A new empty folder under the temporary root.
    /// </summary>
    public static string NewDirectory()
    {
        var directory = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }
}
