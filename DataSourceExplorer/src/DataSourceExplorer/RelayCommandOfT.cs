/*
 * Adapts a typed delegate and an optional predicate to WPF's ICommand, converting the untyped
 * parameter to T before calling either. Each execution is traced at start and finish, and logged
 * on completion or failure. Exceptions thrown by the action are shown in a localized error box
 * instead of reaching the caller.
 */
using System.Windows;
using System.Windows.Input;
using DataSourceExplorer.Services;
using Developer_Environment;

namespace DataSourceExplorer;

/// <summary>
/// Provides a command implementation that executes a delegate against a strongly typed parameter.
/// </summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;
    private readonly string _commandName;
    /// <summary>
    /// Backs CanExecuteChanged directly, with no hook into CommandManager.RequerySuggested, so
    /// subscribers are notified only when RaiseCanExecuteChanged is called.
    /// </summary>
    private EventHandler? _canExecuteChanged;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null, string? name = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        // Falls back to the type's name, RelayCommand, so every log entry carries a label.
        _commandName = string.IsNullOrWhiteSpace(name) ? nameof(RelayCommand<T>) : name;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => _canExecuteChanged += value;
        remove => _canExecuteChanged -= value;
    }

    public bool CanExecute(object? parameter)
    {
        if (_canExecute is null)
        {
            return true;
        }

        // A parameter that is null or not a T becomes default(T). That is null for reference
        // types, or 0 for int when a binding passes the string "5", so predicates must handle it.
        T? typedParameter = parameter is T value ? value : default;
        return _canExecute(typedParameter);
    }

    public void Execute(object? parameter)
    {
        AppLog.Trace(nameof(RelayCommand<T>), ESBConstants.TraceExecuteStart, _commandName);
        try
        {
            T? typedParameter = parameter is T value ? value : default;
            _execute(typedParameter);
            // If the action only starts a task and returns, this logs completion at hand-off
            // rather than when the task finishes. Failures after that point are not caught here.
            AppLog.Info(nameof(RelayCommand<T>), ESBConstants.TraceExecuteCompleted, _commandName);
        }
        catch (Exception exception)
        {
            AppLog.Error(nameof(RelayCommand<T>), exception, ESBConstants.TraceCommandFailed, _commandName);
            MessageBox.Show(
                exception.Message,
                LocalizationManager.Instance[ESB.Msg_Error],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            AppLog.Trace(nameof(RelayCommand<T>), ESBConstants.TraceExecuteFinished, _commandName);
        }
    }

    public void RaiseCanExecuteChanged()
        => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
}
