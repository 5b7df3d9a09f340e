/*
 * Adapts delegates to ICommand. Every constructor funnels into the Action<object?> and
 * Predicate<object?> pair, so the parameterless forms simply ignore the command parameter. With no
 * predicate, the command is always executable. CanExecuteChanged forwards subscriptions to WPF's
 * CommandManager.RequerySuggested, so bound controls re-check CanExecute whenever WPF requeries,
 * rather than on an explicit raise from this class.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BeldaLin.App.ViewModels;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action execute) : this(_ => execute(), null) { }
    public RelayCommand(Action execute, Func<bool> canExecute) : this(_ => execute(), canExecute != null ? (Predicate<object?>)(_ => canExecute()) : null) { }

    // Support for modern async IPC/Core tasks
    public RelayCommand(Func<Task> executeAsync, Func<bool>? canExecute = null) : this(
        async (_) => await executeAsync(),
        canExecute != null ? (Predicate<object?>)(_ => canExecute()) : null)
    { }

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
}
