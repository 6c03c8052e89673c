using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>Shows the lab guide in the interface language; reloads it when the language changes.</summary>
public partial class LabGuideWindow : Window
{
    private readonly LabGuideViewModel viewModel = new();

    public LabGuideWindow()
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Initialize();
        Closed += (_, _) => viewModel.Dispose();
    }
}
