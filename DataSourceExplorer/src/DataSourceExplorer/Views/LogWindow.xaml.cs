using System.Windows;
using System.Windows.Threading;
using DataSourceExplorer.Services;

namespace DataSourceExplorer.Views;

/// <summary>
/// The application log as it is written: the window moves pending lines into the store's list
/// twice a second and shows that list, newest at the bottom.
/// </summary>
public partial class LogWindow : Window
{
    private readonly DispatcherTimer flushTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public LogWindow()
    {
        InitializeComponent();
        InMemoryLogStore.Instance.FlushPending();
        EntriesListBox.ItemsSource = InMemoryLogStore.Instance.Entries;
        LogFilePathTextBlock.Text = AppLog.LogFilePath;
        flushTimer.Tick += (_, _) =>
        {
            if (InMemoryLogStore.Instance.FlushPending())
                EntriesListBox.ScrollIntoView(InMemoryLogStore.Instance.Entries[^1]);
        };
        flushTimer.Start();
        Closed += (_, _) => flushTimer.Stop();
    }
}
