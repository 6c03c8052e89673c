/*
 * Tests the command and log plumbing. AsyncRelayCommand disables itself while its task runs and
 * logs a failed task, and awaiting the run does not throw. InMemoryLogStore keeps a bounded list
 * whose pending lines are flushed on demand. RelayCommand<T> hands its predicate the default value
 * when the parameter is of another type. The first test writes to the shared
 * InMemoryLogStore.Instance and to the app log file.
 */
using DataSourceExplorer.Services;

namespace DataSourceExplorer.App.Tests;

public class CommandTests
{
    [Fact]
    public async Task An_async_command_is_disabled_while_it_runs_and_logs_a_failure()
    {
        var release = new TaskCompletionSource();
        var changes = 0;
        var command = new AsyncRelayCommand(() => release.Task, null, "Probe");
        command.CanExecuteChanged += (_, _) => changes++;

        var run = command.ExecuteAsync();
        Assert.False(command.CanExecute(null));
        release.SetException(new InvalidOperationException("probe exploded"));
        await run;

        Assert.True(command.CanExecute(null));
        // CanExecuteChanged fires once when the run starts and once when it ends, 2 in all.
        Assert.Equal(2, changes);
        InMemoryLogStore.Instance.FlushPending();
        Assert.Contains(InMemoryLogStore.Instance.Entries, line => line.Contains("[ERROR] AsyncRelayCommand: Execute failed") && line.Contains("probe exploded") && line.Contains("Probe"));
        Assert.Contains("probe exploded", File.ReadAllText(AppLog.LogFilePath));
    }

    [Fact]
    public void A_full_log_still_reports_new_lines_so_the_log_window_scrolls_to_them()
    {
        var store = new InMemoryLogStore();
        // 5001 lines go into a store that keeps 5000. The first flush reports them, and a second
        // flush with nothing new reports false.
        for (var i = 0; i <= 5000; i++) store.Add("line " + i);
        Assert.True(store.FlushPending());
        Assert.False(store.FlushPending());

        store.Add("newest");
        // At the cap, adding one line drops the oldest, yet the flush still reports a change.
        Assert.True(store.FlushPending());
        Assert.Equal(5000, store.Entries.Count);
        Assert.Equal("newest", store.Entries[^1]);
    }

    [Fact]
    public void Can_execute_follows_the_predicate_and_a_wrong_parameter_type_arrives_as_default()
    {
        var enabled = false;
        Assert.False(new AsyncRelayCommand(() => Task.CompletedTask, () => enabled).CanExecute(null));
        enabled = true;
        Assert.True(new AsyncRelayCommand(() => Task.CompletedTask, () => enabled).CanExecute(null));

        string? seen = "unset";
        var typed = new RelayCommand<string>(_ => { }, p => { seen = p; return p is not null; });
        Assert.True(typed.CanExecute("x"));
        // 42 is not a string, so the predicate receives null and returns false.
        Assert.False(typed.CanExecute(42));
        Assert.Null(seen);
    }
}
