using System.Windows.Input;

namespace Welbetor.ViewModels;

/// <summary>
/// A command that runs the method it was made with; it can always run.
/// </summary>
public class DelegateCommand(Action<object> execute) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute(parameter!);
}
