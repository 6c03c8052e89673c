using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>The plugin files with their status and counts; enabling or disabling one applies after a restart.</summary>
public partial class PluginManagerWindow : Window
{
    public PluginManagerWindow(PluginCatalog catalog)
    {
        InitializeComponent();
        DataContext = new PluginManagerViewModel(catalog);
    }
}
