using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>What a deployable generation produced: its steps and the packages to open or run.</summary>
public partial class DeployableGenerationSummaryWindow : Window
{
    public DeployableGenerationSummaryWindow()
    {
        InitializeComponent();
    }
}
