namespace SoftwareCommon.Services.Prompt
{
    /// <summary>
    ///     Used to prompt the user for information, must be provided by the Application so that it supports the UI Framework
    ///     used (Core.WPF etc.)
    /// </summary>
    public interface IPromptService
    {
        /// <summary>
        ///     Shows an Information Message
        /// </summary>
        /// <param name="message">Message that should be shown to the user</param>
        void ShowInfo(string message);

        /// <summary>
        ///     Shows an Warning Message
        /// </summary>
        /// <param name="message">Message that should be shown to the user</param>
        void ShowWarning(string message);

        /// <summary>
        ///     Shows an Error Message
        /// </summary>
        /// <param name="message">Message that should be shown to the user</param>
        void ShowError(string message);

        /// <summary>
        ///     Shows a question and returns the Yes / No choice made by the user
        /// </summary>
        /// <param name="question">Question that should be presented</param>
        /// <returns>true is returned if the user selects yes</returns>
        bool AskYesNoQuestion(string question);

        /// <summary>
        ///     Returns a Path of the selected directory, null if the user cancelled the request
        /// </summary>
        /// <param name="description">
        ///     Description for what the directory is needed - like Select input directory or Target
        ///     directory
        /// </param>
        /// <param name="selectedPath">
        ///     Optional default path (which should typically be shown and is then returned if the user
        ///     just presses enter or ok)
        /// </param>
        string RequestDirectory(string description, string? selectedPath = null);

        /// <summary>
        ///     Returns a list of multi selected paths of directories chosen by the user selects ok, empty string[] if the user
        ///     cancels the request, single path selections can be made returning string[1].
        /// </summary>
        /// <param name="description">
        ///     Description for what the directory is needed - like Select input directories (multi select)
        ///     or Select list of paths
        /// </param>
        /// <param name="selectedPath">
        ///     Optional default path (which should typically be shown and is then returned if the user
        ///     just presses enter or ok)
        /// </param>
        string[] RequestDirectories(string description, string? selectedPath = null);
    }
}
