/*
 * Checks that the settings conversion manager runs the converters above a directory's current
 * version in ascending order, and commits only if every step succeeds. The converter here reads
 * and writes version.txt in the directory and leaves one marker file per step. The constructor
 * starts each test's directory at 1.0.
 */
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;

namespace Tests.SoftwareCommon;

public class SettingsConversionManagerTests
{
    /// <summary>
    /// Moves the directory's version.txt to its target version and adds a file for the step.
    /// </summary>
    private sealed class StepConverter(string targetVersion, string? error = null) : ISettingsConverter
    {
        public Version TargetVersion { get; } = Version.Parse(targetVersion);

        public string Convert(string settingsDirectory, ILogManager? logManager = null)
        {
            File.WriteAllText(Path.Combine(settingsDirectory, "version.txt"), TargetVersion.ToString());
            File.WriteAllText(Path.Combine(settingsDirectory, $"step{TargetVersion}.txt"), "");
            // An empty string reports success; any other text is the step's error.
            return error ?? string.Empty;
        }

        public Version GetVersion(string settingsDirectory) =>
            Version.Parse(File.ReadAllText(Path.Combine(settingsDirectory, "version.txt")));
    }

    private readonly string _parent = TestEnvironment.NewDirectory();
    private string SettingsDirectory => Path.Combine(_parent, "Settings");

    /// <summary>
    /// Sorted names keep the assertions independent of the file system's listing order.
    /// </summary>
    private string[] Files() => Directory.GetFiles(SettingsDirectory).Select(Path.GetFileName).Order().ToArray()!;

    public SettingsConversionManagerTests()
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(Path.Combine(SettingsDirectory, "version.txt"), "1.0");
    }

    [Fact]
    public void TwoStepsConvertTheDirectory()
    {
        // The converters come out of order and include 1.0, which the directory already has. Only
        // 1.1 and 1.2 run, in that order, so no step1.0.txt appears.
        var manager = new SettingsConversionManager([new StepConverter("1.2"), new StepConverter("1.1"), new StepConverter("1.0")]);

        Assert.Equal("", manager.Convert(SettingsDirectory));

        Assert.Equal(["step1.1.txt", "step1.2.txt", "version.txt"], Files());
        Assert.Equal("1.2", File.ReadAllText(Path.Combine(SettingsDirectory, "version.txt")));
        // Afterwards the parent holds only Settings: no working copy is left beside it.
        Assert.Equal([SettingsDirectory], Directory.GetDirectories(_parent));
    }

    [Fact]
    public void FailingStepLeavesTheDirectoryUntouchedAndNoCopyBehind()
    {
        // Step 1.1 succeeds and 1.2 fails. Its message is returned, and the directory keeps only
        // version.txt at 1.0 with no step1.1 marker, so the first step is undone too.
        var manager = new SettingsConversionManager([new StepConverter("1.1"), new StepConverter("1.2", "cannot convert")]);

        Assert.Equal("cannot convert", manager.Convert(SettingsDirectory));

        Assert.Equal(["version.txt"], Files());
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(SettingsDirectory, "version.txt")));
        Assert.Equal([SettingsDirectory], Directory.GetDirectories(_parent));
    }
}
