using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>Progress of a deployable generation and deployment, with its log and cancel.</summary>
public partial class PublishProgressWindow : Window
{
    public PublishProgressWindow()
    {
        InitializeComponent();
    }
}
