/*
 * Checks that UserSettingsConversionManager chains settings converters by target version, starting
 * from the version it reads from the text. StepConverter writes its target version into the text
 * and appends it to Steps. The Steps array therefore records which converters ran and in what
 * order. Settings builds a starting text at a given version with an empty Steps array.
 */
using System.Text.Json.Nodes;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;

namespace Tests.SoftwareCommon;

public class UserSettingsConversionManagerTests
{
    /// <summary>
    /// Moves a {"Version": ..., "Steps": [...]} text to its target version and records the step.
    /// </summary>
    internal sealed class StepConverter(string targetVersion, string? error = null) : IUserSettingsConverter
    {
        public Version TargetVersion { get; } = Version.Parse(targetVersion);

        public string Convert(string jsonSettings, out string convertedJsonSettings, ILogManager? logManager = null)
        {
            var json = JsonNode.Parse(jsonSettings)!;
            json["Version"] = TargetVersion.ToString();
            json["Steps"]!.AsArray().Add(TargetVersion.ToString());
            convertedJsonSettings = json.ToJsonString();
            // A null error becomes the empty string, which the tests treat as success.
            return error ?? string.Empty;
        }

        public Version GetVersion(string jsonSettings) => Version.Parse((string)JsonNode.Parse(jsonSettings)!["Version"]!);
    }

    internal static string Settings(string version) => $"{{\"Version\":\"{version}\",\"Steps\":[]}}";

    [Fact]
    public void ConvertersRunInTargetVersionOrderFromTheTextsVersion()
    {
        // The converters are passed out of order, and the 1.0 one matches the text's own version.
        var manager = new UserSettingsConversionManager([new StepConverter("1.2"), new StepConverter("1.0"), new StepConverter("1.1")]);

        Assert.Equal(string.Empty, manager.Convert(Settings("1.0"), out var converted));

        var json = JsonNode.Parse(converted)!;
        Assert.Equal("1.2", (string)json["Version"]!);
        // Only converters with a target above 1.0 ran, in ascending order: 1.1, then 1.2.
        Assert.Equal(["1.1", "1.2"], json["Steps"]!.AsArray().Select(step => (string)step!));
    }

    [Fact]
    public void TextAtTheNewestVersionIsLeftAsItIs()
    {
        var manager = new UserSettingsConversionManager([new StepConverter("1.1")]);

        Assert.Equal(string.Empty, manager.Convert(Settings("1.1"), out var converted));
        // No converter targets a version above 1.1, so the output is exactly the input text.
        Assert.Equal(Settings("1.1"), converted);
    }

    [Fact]
    public void AConvertersErrorIsReturnedAndStopsTheChain()
    {
        var manager = new UserSettingsConversionManager([new StepConverter("1.1", "step failed"), new StepConverter("1.2")]);

        Assert.Equal("step failed", manager.Convert(Settings("1.0"), out var converted));
        // The 1.1 converter did produce a converted text, but the manager returns the original
        // input and never runs the 1.2 converter.
        Assert.Equal(Settings("1.0"), converted);
    }
}
