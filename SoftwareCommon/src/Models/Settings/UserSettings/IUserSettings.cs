namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// Settings the user edits while working, kept in a file of their own.
/// </summary>
public interface IUserSettings : ISettings
{
}
