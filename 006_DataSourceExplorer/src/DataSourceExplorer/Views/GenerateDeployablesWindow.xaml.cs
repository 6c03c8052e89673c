using System.Windows;
using AppUpdates;
using DataSourceExplorer.Services;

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

    /// <summary>Tests the destination through the connector the destination's type resolves to.</summary>
    private async void TestDestinationConnection_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { SelectedDestinationPreset: { } preset } viewModel)
            return;
        var connectionString = viewModel.DestinationConnectionString;
        await viewModel.SetDestinationConnectionTestResultAsync(async () =>
        {
            var connector = new ConnectorRegistry().Resolve(DataSourceRegistry.GetDataSourceType(preset.TargetSystem), connectionString);
            if (connector is null)
                return (false, "No connector handles this destination.");
            return (await connector.TestConnectionAsync(connectionString), null);
        });
    }
}
