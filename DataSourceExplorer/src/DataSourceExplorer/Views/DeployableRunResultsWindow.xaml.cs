using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>The files a deployable run wrote, with a preview of each.</summary>
public partial class DeployableRunResultsWindow : Window
{
    public DeployableRunResultsWindow()
    {
        InitializeComponent();
    }
}
