/*
 * Describes a list of user-settings entries with a settable selection, plus commands named for
 * creating, deleting, moving, loading and saving settings; what each command does, and how it uses
 * SelectedItem, is left to implementers.
 */
using SoftwareCommon.UI.Core;
using System.Collections.Generic;

namespace SoftwareCommon.UI.UserSettings.ListBox
{
    public interface IUserSettingsListBoxViewModel
    {
        IEnumerable<IUserSettingsItemViewModel> Items { get; }
        IUserSettingsItemViewModel SelectedItem { get; set; }
        ViewModelCommand NewSettingsCommand { get; }
        ViewModelCommand DeleteSettingsCommand { get; }
        ViewModelCommand MoveSettingsUpCommand { get; }
        ViewModelCommand MoveSettingsDownCommand { get; }
        ViewModelCommand LoadSettingsCommand { get; }
        ViewModelCommand SaveSettingsCommand { get; }
    }
}
