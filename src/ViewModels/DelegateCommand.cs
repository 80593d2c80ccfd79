using System.Windows.Input;

namespace ShadowBoardDesigner.ViewModels;

/// <summary>The ICommand behind the view model's commands: runs the action with the command parameter.</summary>
public sealed class DelegateCommand(Action<object?> execute) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute(parameter);
}
