using System.Windows.Input;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// A command that runs the given action and can always execute.
/// </summary>
public class ViewModelCommand(Action execute) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
