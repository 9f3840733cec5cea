using System;
using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
///     Implement as many UserSettingsConverters as there are (relevant) settingsfile versions in your application.
///     Keep track of which version is currently supported. For every conversion you need to create one converter, since
///     this works by going through each of the versions sequential.
/// </summary>
public interface IUserSettingsConverter
{
    /// <summary>
    ///     Defines the version supported by this SettingsConverter, e.g. the version after converting.
    /// </summary>
    Version TargetVersion { get; }

    /// <summary>
    ///     Converts the provided input json (serialized UserSettings object or IUserSettingsList object) to the desired
    ///     target types and outputs it as a new json. Return "" if successful or the error description if not.
    ///     This method is typically overriden to provide additional info to the user if requested (using sub-functions
    ///     Convert(, out)).
    /// </summary>
    /// <returns>success? (return "" if successful or the error description if not)</returns>
    string Convert(string jsonSettings, out string convertedJsonSettings, ILogManager? logManager = null);

    /// <summary>
    ///     Retrieves the version stored within the UserSettings json provided.
    /// </summary>
    /// <param name="jsonSettings">Serialized json object of IUserSettings or IUserSettingsList type</param>
    /// <returns>The version stored within the provided json.</returns>
    Version GetVersion(string jsonSettings);
}
