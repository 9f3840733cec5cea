namespace SoftwareCommon.Models.Settings;

/// <summary>
/// Settings that the settings manager loads and saves.
/// </summary>
public interface ISettings
{
    /// <summary>
    /// Whether these settings are in the format of the application's current version. Outdated
    /// settings are neither loaded nor saved; a converter brings them up to date first.
    /// </summary>
    bool IsLatestVersion();
}
