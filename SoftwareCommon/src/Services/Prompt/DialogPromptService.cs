/*
 * Implements the prompt service with modal WPF message boxes and OpenFolderDialog, captioning each
 * box with the title given at construction.
 */
using System.Windows;
using Microsoft.Win32;

namespace SoftwareCommon.Services.Prompt;

/// <summary>
/// Prompts the user through WPF's message boxes and folder dialogs, each captioned with the title.
/// </summary>
public class DialogPromptService(string title) : IPromptService
{
    public void ShowInfo(string message) => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public void ShowWarning(string message) => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    public void ShowError(string message) => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>
    /// Any result other than Yes gives false.
    /// </summary>
    public bool AskYesNoQuestion(string question) =>
        MessageBox.Show(question, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public string RequestDirectory(string description, string? selectedPath = null)
    {
        // A null selectedPath becomes an empty InitialDirectory. A cancelled dialog returns null
        // despite the non-nullable return type, so callers must test for null.
        var dialog = new OpenFolderDialog { Title = description, InitialDirectory = selectedPath ?? string.Empty };
        return dialog.ShowDialog() == true ? dialog.FolderName : null!;
    }

    public string[] RequestDirectories(string description, string? selectedPath = null)
    {
        var dialog = new OpenFolderDialog { Title = description, InitialDirectory = selectedPath ?? string.Empty, Multiselect = true };
        // Cancelling returns an empty array rather than null.
        return dialog.ShowDialog() == true ? dialog.FolderNames : [];
    }
}
