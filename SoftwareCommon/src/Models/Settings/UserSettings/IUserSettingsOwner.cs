/*
 * Contract for objects that own user settings and report unsaved changes. They save these settings
 * to a directory and can freeze or unfreeze them.
 */
namespace SoftwareCommon.Models.Settings.UserSettings;

public interface IUserSettingsOwner
{
    bool HasPendingChanges { get; }

    string SaveUserSettings(string directory);

    void FreezeUserSettings();

    void UnfreezeUserSettings();
}
