using System;
using System.Windows.Input;

namespace DA.WPF;

/// <summary>
/// A command made of a predicate, which WPF asks again whenever it re-queries commands, and an action.
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Predicate<T> change;
    private readonly Action<T> execute;

    /// <param name="change">Whether the command can run for the parameter; null means always.</param>
    public RelayCommand(Predicate<T> change, Action<T> execute)
    {
        this.change = change;
        this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    // A predicate that throws, or a parameter that is not a T, counts as enabled.
    public bool CanExecute(object parameter)
    {
        try { return change == null || change((T)parameter); }
        catch { return true; }
    }

    public void Execute(object parameter) => execute((T)parameter);
}
