/*
 * Code-behind for a dialog whose state lives in the GenerateDeployablesViewModel set as its
 * DataContext. The dialog closes with true only when the view model's CanGenerate allows it. The
 * password box is copied into the view model by hand, and the destination test runs through the
 * owning window's MainViewModel.
 */
using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>The deployables dialog: input, platforms, destination route and deployment.</summary>
public partial class GenerateDeployablesWindow : Window
{
    public GenerateDeployablesWindow()
    {
        InitializeComponent();
    }

    private GenerateDeployablesViewModel? ViewModel => DataContext as GenerateDeployablesViewModel;

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.CanGenerate == true)
            DialogResult = true;
    }

    private void DestinationPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            viewModel.DestinationPassword = DestinationPasswordBox.Password;
    }

    /// <summary>Tests the destination, from its connection string or its parts, through the main window's destination test.</summary>
    private async void TestDestinationConnection_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless a destination preset is selected and the owner window's DataContext
        // is a MainViewModel.
        if (ViewModel is not { SelectedDestinationPreset: { } preset } viewModel || Owner?.DataContext is not MainViewModel main)
            return;
        await viewModel.SetDestinationConnectionTestResultAsync(async () =>
        {
            var (success, message) = await main.TestTargetDestinationConnectionAsync(preset.TargetSystem, viewModel.DestinationConnectionString, viewModel.DestinationInstanceName,
                viewModel.DestinationHost, viewModel.DestinationPort, viewModel.DestinationDatabase, viewModel.DestinationUsername, viewModel.DestinationPassword);
            // A successful test passes null instead of the message, so only a failure hands text
            // to the view model.
            return (success, success ? null : message);
        });
    }
}
