/*
 * Drives the file settings manager through saving and loading JSON settings, where each call
 * returns a message and an empty string means success. The application settings here are latest at
 * 2.0, while the user settings and the list are latest at 1.2. Conversions use StepConverter and
 * Settings, imported from UserSettingsConversionManagerTests, and their effect is read back as the
 * Steps list. xUnit builds a new instance per test, so each test writes into its own fresh
 * directory.
 */
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.SettingsManager;
using static Tests.SoftwareCommon.UserSettingsConversionManagerTests;

namespace Tests.SoftwareCommon;

public class FileSettingsManagerTests
{
    public class AppSettings : IApplicationSettings
    {
        /// <summary>
        /// Defaulting to the latest version lets a plain new instance save. Any other Version makes
        /// IsLatestVersion false, and the manager then refuses the object.
        /// </summary>
        public string Version { get; set; } = "2.0";
        public int ThreadCount { get; set; }
        public string? LastDirectory { get; set; }
        public bool IsLatestVersion() => Version == "2.0";
    }

    public class HistorySettings : IUserSettings
    {
        public string Version { get; set; } = "";
        public List<string> Steps { get; set; } = [];
        public bool IsLatestVersion() => Version == "1.2";
    }

    public class RecentDirectory : UserSettingsItem
    {
        public string Path { get; set; } = "";
    }

    public class RecentDirectories : IUserSettingsList<RecentDirectory>
    {
        public string Version { get; set; } = "1.2";
        public List<RecentDirectory> Items { get; set; } = [];
        public bool IsLatestVersion() => Version == "1.2";
    }

    private readonly FileSettingsManager _manager = new();
    /// <summary>
    /// A directory per test instance means the file counts asserted below see only this test's
    /// files.
    /// </summary>
    private readonly string _directory = TestEnvironment.NewDirectory();
    private string FilePath => Path.Combine(_directory, "AppSettings.json");

    /// <summary>
    /// A fresh conversion manager per call, with steps to 1.1 and then 1.2. The expected Steps of
    /// 1.1 then 1.2 show they run in that order.
    /// </summary>
    private static UserSettingsConversionManager Converters() => new([new StepConverter("1.1"), new StepConverter("1.2")]);

    [Fact]
    public void SavedSettingsLoadBackTheSame()
    {
        Assert.Equal("", _manager.SaveSettings(FilePath, new AppSettings { ThreadCount = 3, LastDirectory = "/data" }));

        Assert.Equal("", _manager.LoadSettings(FilePath, out AppSettings loaded));
        Assert.Equal(3, loaded.ThreadCount);
        Assert.Equal("/data", loaded.LastDirectory);
    }

    [Fact]
    public void MissingSettingIsAnErrorUnlessIgnored_AndMissingOrMalformedFilesAreErrors()
    {
        // LastDirectory is absent from the text, not null, and the strict load reports it by name.
        File.WriteAllText(FilePath, "{\"Version\": \"2.0\", \"ThreadCount\": 4}");

        Assert.Contains("LastDirectory", _manager.LoadSettings(FilePath, out AppSettings _));
        Assert.Equal("", _manager.LoadSettings(FilePath, out AppSettings loaded, ignoreMissingSettings: true));
        Assert.Equal(4, loaded.ThreadCount);

        // A missing file and malformed JSON stay errors even with ignoreMissingSettings, which
        // forgives only absent properties.
        Assert.NotEqual("", _manager.LoadSettings(Path.Combine(_directory, "none.json"), out AppSettings _));
        File.WriteAllText(FilePath, "{ broken");
        Assert.NotEqual("", _manager.LoadSettings(FilePath, out AppSettings _, ignoreMissingSettings: true));
    }

    [Fact]
    public void KeepOldKeepsTheEarlierFileOnlyWhenTheContentChanged()
    {
        // Saving the same content twice with keepOld leaves one file: nothing earlier is kept when
        // nothing changed.
        _manager.SaveSettings(FilePath, new AppSettings { ThreadCount = 1 }, keepOld: true);
        _manager.SaveSettings(FilePath, new AppSettings { ThreadCount = 1 }, keepOld: true);
        Assert.Single(Directory.GetFiles(_directory));

        _manager.SaveSettings(FilePath, new AppSettings { ThreadCount = 2 }, keepOld: true);
        _manager.SaveSettings(FilePath, new AppSettings { ThreadCount = 3 }, keepOld: true);

        // Each changing save keeps the previous content in a separate file beside FilePath. After
        // saves of 1, 2 and 3, the kept files hold 1 and 2 and FilePath holds 3. The text checks
        // assume the saved JSON has a space after each colon.
        var kept = Directory.GetFiles(_directory).Where(f => f != FilePath).Select(File.ReadAllText).ToList();
        Assert.Equal(2, kept.Count);
        Assert.Contains(kept, text => text.Contains("\"ThreadCount\": 1"));
        Assert.Contains(kept, text => text.Contains("\"ThreadCount\": 2"));
        Assert.Contains("\"ThreadCount\": 3", File.ReadAllText(FilePath));
    }

    [Fact]
    public void OutdatedSettingsAreNeitherLoadedNorSaved()
    {
        File.WriteAllText(FilePath, "{\"Version\": \"1.0\", \"ThreadCount\": 4, \"LastDirectory\": null}");
        Assert.Contains("latest version", _manager.LoadSettings(FilePath, out AppSettings _));

        // Saving an outdated object is refused before the file is touched, so the 1.0 text written
        // above is still there.
        Assert.Contains("latest version", _manager.SaveSettings(FilePath, new AppSettings { Version = "1.0" }));
        Assert.Contains("\"Version\": \"1.0\"", File.ReadAllText(FilePath));
    }

    [Fact]
    public void ConvertedUserSettingsGetOneBackupAndAreWrittenBack_LatestOnesGetNone()
    {
        var filePath = Path.Combine(_directory, "History.json");
        File.WriteAllText(filePath, Settings("1.0"));

        // Loading 1.0 with converters runs both steps. The untouched original is kept as
        // History.backup.json next to the file, and the converted 1.2 content is written back to
        // History.json.
        Assert.Equal("", _manager.LoadUserSettings(filePath, out HistorySettings loaded, Converters()));
        Assert.Equal(["1.1", "1.2"], loaded.Steps);
        Assert.Equal(Settings("1.0"), File.ReadAllText(Path.Combine(_directory, "History.backup.json")));
        Assert.Contains("\"1.2\"", File.ReadAllText(filePath));

        // The second load finds 1.2 and converts nothing, so no further backup appears: just the
        // file and its one backup remain.
        Assert.Equal("", _manager.LoadUserSettings(filePath, out HistorySettings _, Converters()));
        Assert.Equal(2, Directory.GetFiles(_directory).Length);

        // Without converters an outdated file is an error.
        File.WriteAllText(filePath, Settings("1.0"));
        Assert.Contains("latest version", _manager.LoadUserSettings(filePath, out HistorySettings _));
    }

    [Fact]
    public void ListIsFilledIntoTheCallersList()
    {
        var filePath = Path.Combine(_directory, "Recent.json");
        File.WriteAllText(filePath, "{\"Version\": \"1.2\", \"Items\": [{\"Path\": \"/a\"}, {\"Path\": \"/b\"}]}");
        var list = new RecentDirectories { Items = [new RecentDirectory { Path = "/old" }] };
        var items = list.Items;

        // The manager refills the caller's own Items list instead of assigning a new one. The /old
        // entry is gone, yet the reference is unchanged.
        Assert.Equal("", _manager.LoadUserSettingsList(filePath, list, Converters()));

        Assert.Same(items, list.Items);
        Assert.Equal(["/a", "/b"], list.Items.Select(item => item.Path));
    }
}
