/*
 * Exercises the licence acceptance record kept as a JSON file under local application data. It
 * must read as not accepted when absent, unparsable, at version 0 or missing its key, and as
 * accepted after RememberEULAAccepted returns null.
 */
using SoftwareCommon.Utilities;

namespace Tests.SoftwareCommon;

public class EULAUtilsTests
{
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alrinor Microsystems", "Cyvonex", "EULASettings.json");

    [Fact]
    public void AcceptanceIsRememberedAndReadBack_AndABrokenOrOutdatedFileIsNotAccepted()
    {
        // Stops unless the settings path lies under the test root, so the delete below touches
        // only test files.
        Assert.StartsWith(TestEnvironment.Root, SettingsFile);
        if (File.Exists(SettingsFile))
        {
            File.Delete(SettingsFile);
        }

        Assert.False(EULAUtils.IsEULAAccepted());

        Assert.Null(EULAUtils.RememberEULAAccepted());
        Assert.True(EULAUtils.IsEULAAccepted());

        File.WriteAllText(SettingsFile, "{ not json");
        Assert.False(EULAUtils.IsEULAAccepted());

        File.WriteAllText(SettingsFile, "{\"EULAAcceptedVersion\": 0}");
        Assert.False(EULAUtils.IsEULAAccepted());

        File.WriteAllText(SettingsFile, "{\"OtherKey\": 1}");
        Assert.False(EULAUtils.IsEULAAccepted());
    }
}
