namespace SoftwareCommon.Models.Settings;

/// <summary>
///     Every application might want to access its version stored within the settings. This interface provides a means to
///     do so, even with parts of the applications that are not aware of the specific type of settings being used. Must be
///     implemented to be considered an application setting.
/// </summary>
public interface IApplicationSettings : ISettings
{
    /// <summary>
    ///     Version string of the current settings file. This may be altered by "IsLatestVersion" on loading, when the
    ///     settings file is not outdated.
    /// </summary>
    string Version { get; }
}
