using System.Windows.Input;

namespace TechKit.App.Shell;

/// <summary>
/// Runs a delegate as an ICommand. Bound controls ask CanExecute again only when
/// RaiseCanExecuteChanged is called.
/// </summary>
public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
