using System.Windows.Input;
using DataSourceExplorer.Services;

namespace DataSourceExplorer;

/// <summary>
/// A command that runs an asynchronous delegate. It cannot execute again while a run is in
/// progress; a failed run is logged and the command becomes available again.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> executeAction;
    private readonly Func<bool>? canExecuteFunc;
    private readonly string commandName;
    private bool isRunning;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null, string? name = null)
    { executeAction = execute; canExecuteFunc = canExecute; commandName = string.IsNullOrWhiteSpace(name) ? "Command" : name; }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !isRunning && (canExecuteFunc?.Invoke() ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync();

    public async Task ExecuteAsync()
    {
        if (!CanExecute(null)) return;
        isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await executeAction();
            AppLog.Info("AsyncRelayCommand", "Execute completed", commandName);
        }
        catch (Exception ex)
        {
            AppLog.Error("AsyncRelayCommand", ex, "Execute failed", commandName);
        }
        finally
        {
            isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
