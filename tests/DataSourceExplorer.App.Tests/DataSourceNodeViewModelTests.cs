/*
 * Checks that a tree node's view model keeps the model's children in step when children are added
 * or replaced, and that classification and endpoint status updates reach its properties and its
 * change notifications.
 */
namespace DataSourceExplorer.App.Tests;

public class DataSourceNodeViewModelTests
{
    /// <summary>
    /// Nodes default to SQLite tables; the root passes the DataSource kind so it counts as a data
    /// source.
    /// </summary>
    private static DataSourceNode Node(string name, string kind = NodeKinds.Table) => new() { DisplayName = name, Type = DataSourceType.SQLite, Kind = kind };

    [Fact]
    public void Children_follow_the_model_when_added_replaced_and_reclassified()
    {
        var model = Node("shop.db", NodeKinds.DataSource);
        model.Children.Add(Node("orders"));
        // The custom flag is stored as the text of bool.TrueString.
        model.Properties[AppTextKeys.IsCustom] = bool.TrueString;
        var root = new DataSourceNodeViewModel(model, null);
        var raised = new List<string?>();
        root.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        Assert.True(root.IsCustomDataSource && root.IsDataSource);
        root.AddChild(Node("customers"));
        Assert.Equal(["orders", "customers"], root.Children.Select(c => c.DisplayName));
        // AddChild changes the model too, not only the view model's list.
        Assert.Equal(2, model.Children.Count);
        Assert.Same(root, root.Children[0].Parent);

        root.SetChildren([Node("Columns", NodeKinds.GroupColumns)]);
        Assert.Equal("Columns", Assert.Single(root.Children).DisplayName);
        // SetChildren replaces the model's children as well, leaving 1.
        Assert.Single(model.Children);

        root.UpdateClassification(DataSourceType.PostgreSql, "PostgreSql 127.0.0.1:5432", "detected");
        Assert.Equal((DataSourceType.PostgreSql, "PostgreSql 127.0.0.1:5432"), (root.Type, root.Subtitle));
        // Passing a check time sets the last-checked flag along with the status; clearing resets
        // both.
        root.SetLocalEndpointStatus(AppTextKeys.Connected, "port open", DateTimeOffset.UnixEpoch);
        Assert.True(root.HasLocalEndpointStatus && root.HasLocalEndpointLastChecked);
        root.ClearLocalEndpointStatus();
        Assert.False(root.HasLocalEndpointStatus || root.HasLocalEndpointLastChecked);
        Assert.Contains(nameof(DataSourceNodeViewModel.Type), raised);
    }
}
