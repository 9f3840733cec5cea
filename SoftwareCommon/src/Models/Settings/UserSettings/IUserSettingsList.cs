namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// User settings holding a list of items; the settings manager fills Items from the file.
/// </summary>
public interface IUserSettingsList<T> : IUserSettings where T : UserSettingsItem
{
    List<T> Items { get; }
}
