/*
 * Shows one data source node with its display name as the title. The grid lists Type, Kind and the
 * connection string first, with an empty connection string shown for null, then the node's own
 * properties sorted by key, ignoring case.
 */
using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>A node's name, type, kind, connection and properties.</summary>
public partial class DetailsWindow : Window
{
    public DetailsWindow(DataSourceNode node)
    {
        InitializeComponent();
        Title = node.DisplayName;
        DataContext = node;
        PropertiesGrid.ItemsSource = new[]
        {
            new KeyValuePair<string, string>(nameof(node.Type), node.Type.ToString()),
            new KeyValuePair<string, string>(nameof(node.Kind), node.Kind),
            new KeyValuePair<string, string>(nameof(node.ConnectionString), node.ConnectionString ?? string.Empty)
        }.Concat(node.Properties.OrderBy(property => property.Key, StringComparer.OrdinalIgnoreCase)).ToList();
    }
}
