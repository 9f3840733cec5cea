using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;

namespace SoftwareCommon.Services.SettingsManager;

/// <summary>
/// Each method returns string.Empty on success and error text otherwise, so check the result before
/// using an out value. LoadUserSettingsList fills the list the caller passes in instead of
/// returning a new one. The conversion manager and log manager may be null. ignoreMissingSettings
/// defaults to false. With keepOld, SaveSettings creates a new unique file on each change and keeps
/// the existing files.
/// </summary>
public interface ISettingsManager
{
    /// <summary>
    ///     Load non-User-Settings such as AppSettings, IAppSetting based settings can be saved and loaded by this method.
    /// </summary>
    /// <returns>error text or string.Empty when successful</returns>
    string LoadSettings<T>(string filePath, out T settings, bool ignoreMissingSettings = false) where T : ISettings;

    /// <summary>
    ///     Saves the local settings items to the specified file path. Keep original means, that on every change a new unique
    ///     file will be created and existing files are kept. Typically used for AppSettings, since those should not change
    ///     frequently. This method will also check for latest version and again return an error if true.
    /// </summary>
    /// <returns>error text or string.Empty when successful</returns>
    string SaveSettings<T>(string filePath, T settings, bool keepOld = false) where T : ISettings;

    /// <summary>
    ///     Load UserSettings such as TabSettings or HistorySettings based on the IUserSettings interface. Converters keep
    ///     track of old settings format versions that still supported. New versions need a converter from the old ones (and
    ///     possibly an updated IsLatestVersion method to check for x number of old versions and abort if older). Note:
    ///     Different UserSettings may only interconnect through the ISettingsConverter on conversion, not directly.
    ///     Note2: Latest settings nevers receive a backup copy (it has not been changed, why it would it receive a new
    ///     backup).
    /// </summary>
    /// <returns>error text or string.Empty when successful</returns>
    string LoadUserSettings<T>(string filePath, out T settings,
        UserSettingsConversionManager? conversionManager = null, ILogManager? logManager = null,
        bool ignoreMissingSettings = false) where T : IUserSettings;

    /// <summary>
    ///     Lists are loaded here with value types, not UserSettingsItems - conversion from string works for UserSettingsItem
    ///     conversions, therefore the item can either receive its values directly, or it can create a new UserSettingsItem
    ///     behind the scenes and use it to pass the current item to a new settings class. Note: Different UserSettings may
    ///     only
    ///     interconnect through the ISettingsConverter on conversion, not directly.
    /// </summary>
    /// <returns>error text or string.Empty when successful</returns>
    string LoadUserSettingsList<T>(string filePath, IUserSettingsList<T> userSettingsList,
        UserSettingsConversionManager? conversionManager = null, ILogManager? logManager = null,
        bool ignoreMissingSettings = false) where T : UserSettingsItem;
}
