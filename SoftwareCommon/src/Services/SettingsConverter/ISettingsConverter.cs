using System;
using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
///     Implement as many ISettingsConverters as there are settings file versions in your application. Keep track
///     of which version is currently supported. For every conversion you need to create one converter, since this works by
///     going through each of the versions sequential.
///     If for example AppSettings.93.json is the current supported settings file and you change the format to be
///     incompatible with .93, you need to save (copy) the format of .93 (e.g. within the .Library) and create a converter
///     from ISettingsConverter to .93. Then update your AppSettings file to .94 and do not forget to increase the TargetVersion
///     for settings files to match that. Part settings that have no conversion may all be replaced with IsLatestVersion.
/// </summary>
public interface ISettingsConverter
{
    /// <summary>
    ///     Defines the version supported by this SettingsConverter, e.g. the version after converting.
    /// </summary>
    Version TargetVersion { get; }

    /// <summary>
    ///     Converts the settings file within the provided settingsDirectory. This parameter will already be set to pointing
    ///     at the temporary directory where a unique copy of the settings files is present. Once finished all files will be
    ///     either copied to the correct settings directory (only one to be converted within a list of items, multiple
    ///     possibly for a multi-file converter) or the temporary directory will be removed due to an error.
    /// </summary>
    string Convert(string settingsDirectory, ILogManager? logManager = null);

    /// <summary>
    /// Reads the version stored in the settings directory. Compare it with TargetVersion to decide
    /// whether this converter still applies. Converters run in sequence, one per version step, each
    /// taking the previous output, so a missing step leaves files at an older version.
    /// </summary>
    Version GetVersion(string settingsDirectory);
}
