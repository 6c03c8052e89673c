/*
 * Adapts a parameterless action and an optional enable predicate to WPF's ICommand. Execute logs
 * each run, and any exception is logged and handed to the support error reporter with the main
 * window as owner, so it never reaches the caller.
 */
using System;
using System.Windows.Input;
using DataSourceExplorer.Services;
namespace DataSourceExplorer;

/// <summary>
/// MVVM-обёртка над делегатами для команд интерфейса.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action executeAction;
    private readonly Func<bool>? canExecuteFunc;
    private readonly string commandName;

    /// <summary>
    /// A null or whitespace name becomes "Command", which tags every log entry and the error
    /// dialog's title.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null, string? name = null)
    { executeAction = execute; canExecuteFunc = canExecute; commandName = string.IsNullOrWhiteSpace(name) ? "Command" : name; }
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// The parameter is ignored, and without a predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecuteFunc?.Invoke() ?? true;
    public void Execute(object? parameter)
    {
        AppLog.Trace("RelayCommand", "Execute started", commandName);
        try
        {
            executeAction();
            AppLog.Info("RelayCommand", "Execute completed", commandName);
        }
        catch (Exception ex)
        {
            AppLog.Error("RelayCommand", ex, "Execute failed", commandName);
            SupportErrorReporter.Instance.ShowErrorAndOfferAsync(ex, "Команда " + commandName, System.Windows.Application.Current?.MainWindow);
        }
        finally { AppLog.Trace("RelayCommand", "Execute finished", commandName); }
    }
    /// <summary>
    /// The event is not tied to CommandManager, so bound controls re-check CanExecute only when
    /// this is called after the predicate's inputs change.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
