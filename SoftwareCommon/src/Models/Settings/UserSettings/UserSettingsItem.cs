namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// Base of the items kept in an IUserSettingsList.
/// </summary>
public abstract class UserSettingsItem
{
}
