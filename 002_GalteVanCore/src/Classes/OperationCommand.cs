using System;
using System.Windows.Input;

namespace GalteVan.Core.Classes;

/// <summary>
/// A command that runs an action with the command parameter; it can always execute.
/// </summary>
public class OperationCommand : ICommand
{
    private readonly Action<object> _execute;

    public OperationCommand(Action<object> execute)
    {
        _execute = execute;
    }

    public event EventHandler CanExecuteChanged;

    public bool CanExecute(object parameter)
    {
        return true;
    }

    public void Execute(object parameter)
    {
        _execute(parameter);
    }
}
