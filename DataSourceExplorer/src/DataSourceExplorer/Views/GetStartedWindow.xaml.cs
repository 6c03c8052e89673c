/*
 * Get Started window whose checkbox mirrors the persisted show-on-startup preference and which can
 * open the Settings dialog.
 */
using AppUpdates;
using DataSourceExplorer.Services;
using System.Windows;

namespace DataSourceExplorer.Views;

public partial class GetStartedWindow : Window
{
    public GetStartedWindow()
    {
        InitializeComponent();
        // The stored value is read on Loaded, not in the constructor.
        Loaded += (_, __) => ShowOnStartupCheckBox.IsChecked = LayoutSettingsStore.ReadShowGetStarted();
    }

    private void ShowOnStartupCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Each click saves at once, so closing the window needs no extra save.
        LayoutSettingsStore.SaveShowGetStarted(ShowOnStartupCheckBox.IsChecked == true);
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Settings opens modally over the main window; any failure is logged and shown here
            // rather than thrown on.
            var settings = new SettingsWindow { Owner = Application.Current?.MainWindow };
            settings.ShowDialog();
        }
        catch (Exception ex)
        {
            AppLog.Error("GetStartedWindow", ex, "Failed to open Settings from Get Started.");
            MessageBox.Show(this, ex.Message, LocalizationManager.Instance["SettingsWindowTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
