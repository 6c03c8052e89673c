using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>Edits a data source's connection string in place; Cancel leaves it as it was.</summary>
public partial class EditConnectionWindow : Window
{
    private readonly DataSourceNodeViewModel node;

    public EditConnectionWindow(DataSourceNodeViewModel node)
    {
        InitializeComponent();
        this.node = node;
        Title = node.DisplayName;
        SourceTextBlock.Text = $"{node.DisplayName} ({node.Type})";
        ConnectionStringTextBox.Text = node.ConnectionString ?? string.Empty;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        node.ConnectionString = ConnectionStringTextBox.Text.Trim();
        DialogResult = true;
    }
}
