using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
/// Brings a user settings JSON text up to date through the chain of user settings converters.
/// </summary>
public class UserSettingsConversionManager(IReadOnlyList<IUserSettingsConverter> converters)
{
    /// <summary>
    /// Runs, in TargetVersion order, each converter whose TargetVersion is newer than the version
    /// of the text it receives. Returns "" on success, otherwise the error of the failing step.
    /// </summary>
    public string Convert(string jsonSettings, out string convertedJsonSettings, ILogManager? logManager = null)
    {
        convertedJsonSettings = jsonSettings;

        foreach (var converter in converters.OrderBy(c => c.TargetVersion))
        {
            if (converter.GetVersion(convertedJsonSettings) >= converter.TargetVersion)
            {
                continue;
            }

            logManager?.Info($"Converting user settings to version {converter.TargetVersion}.");
            var error = converter.Convert(convertedJsonSettings, out var stepResult, logManager);
            if (!string.IsNullOrEmpty(error))
            {
                convertedJsonSettings = jsonSettings;
                return error;
            }

            convertedJsonSettings = stepResult;
        }

        return string.Empty;
    }
}
