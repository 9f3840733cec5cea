/*
 * Describes one user-settings entry: a display name, change notification, dirty tracking, and
 * flags that gate deleting, editing and renaming it.
 */
using SoftwareCommon.Models.Core;
using System.ComponentModel;

namespace SoftwareCommon.UI.UserSettings
{
    public interface IUserSettingsItemViewModel : INotifyPropertyChanged, IDirtiable
    {
        string Name { get; }

        bool CanDelete { get; }

        bool CanEdit { get; }

        bool CanRename { get; }

    }
}
