using ClosedXML.Excel;
using DataSourceExplorer.Services;

namespace DataSourceExplorer.App.Tests;

/// <summary>The main window's jobs through its view model, on a folder source and on workspace files.</summary>
public class MainViewModelTests
{
    private static DataSourceNodeViewModel AddSource(MainViewModel vm, string name, DataSourceType type, string connectionString)
    {
        var source = new DataSourceNodeViewModel(new DataSourceNode { DisplayName = name, Type = type, Kind = NodeKinds.DataSource, ConnectionString = connectionString }, null);
        vm.RootNodes.Add(source);
        return source;
    }

    [Fact]
    public async Task A_source_is_tested_and_its_selected_fields_reach_the_catalog_and_the_output_data()
    {
        var work = Directory.CreateTempSubdirectory("dse-main").FullName;
        File.WriteAllText(Path.Combine(work, "orders.csv"), "id,customer,total\n1,Ann,10.5\n2,\"Bo, Jr.\",20\n3,Cy,30\n");
        var name = "shop-" + Guid.NewGuid().ToString("N");
        var vm = new MainViewModel();
        // A folder added as a custom source by its bare path, its type chosen as the custom source window saves it.
        var source = AddSource(vm, name, DataSourceType.Unknown, work);
        source.Model.Properties[AppTextKeys.CustomSourceId] = "folder";
        source.Model.Properties[AppTextKeys.ConfiguredType] = nameof(DataSourceType.FileSystem);
        vm.SelectedNode = source;
        await ((AsyncRelayCommand)vm.DetectCustomDataSourceTypeCommand).ExecuteAsync();
        Assert.Equal((DataSourceType.FileSystem, "folder:" + work), (source.Type, source.ConnectionString));
        // Editing the source reads its chosen type back under the custom source window's own name (the window is WPF).
        Assert.Equal(nameof(DataSourceType.FileSystem), source.Model.Properties["CustomSourceConfiguredType"]);

        await ((AsyncRelayCommand)vm.TestConnectionCommand).ExecuteAsync();
        Assert.Equal(AppTextKeys.Connected, source.LocalEndpointStatus);
        // Expanding a listed table starts its column load past the "click to view structure" child; the load then yields to
        // WPF's dispatcher, which cannot load here, so the test sees that child replaced by the loading one.
        var listed = new DataSourceNodeViewModel(new DataSourceNode { DisplayName = "orders.csv", Type = DataSourceType.FileSystem, Kind = NodeKinds.Table, Children = { new DataSourceNode { DisplayName = "structure", Type = DataSourceType.Unknown, Kind = Localization.ResourceStrings.QueryKind } } }, source);
        await vm.ExpandNodeAsync(listed);
        Assert.NotEqual(Localization.ResourceStrings.QueryKind, Assert.Single(listed.Children).Kind);
        // Loading tables and the preview pass through the workbook-lock prompt, a WPF message box, so the test takes the
        // table and its columns from the connector itself and selects them as the columns grid does.
        var connector = new ConnectorRegistry().Resolve(DataSourceType.FileSystem, source.ConnectionString!)!;
        vm.SelectedTable = Assert.Single(await connector.ListTablesAsync(source.ConnectionString!), table => table.Name == "orders.csv");
        var columns = await connector.ListColumnsAsync(source.ConnectionString!, vm.SelectedTable);
        vm.SetCatalogSelectionForCurrentObject(columns.Where(column => column.Name != "id").ToList());
        // Choosing the table again empties the columns grid, which then reports an empty selection for it: its fields stay.
        var orders = vm.SelectedTable;
        vm.SelectedTableColumns.CollectionChanged += (_, _) => { if (vm.SelectedTableColumns.Count == 0) vm.SetCatalogSelectionForCurrentObject([]); };
        vm.SelectedTable = null;
        vm.SelectedTable = orders;
        Assert.Equal(["customer", "total"], vm.DataCatalogEntries.Where(entry => entry.DataSourceName == name).Select(entry => entry.SelectedFieldOrDocument).Order());
        var catalogCsv = Path.Combine(work, "catalog.csv");
        TabularExport.WriteCsv(vm.BuildCatalogTable(), catalogCsv);
        Assert.Contains(File.ReadAllLines(catalogCsv), line => line.Contains(name) && line.Contains("customer"));

        vm.OutputMaxRowsPerObject = 2;
        await vm.EnsureOutputDataLoadedAsync();
        var rows = vm.OutputDataView!.Cast<System.Data.DataRowView>().Where(row => (string)row["SourceName"] == name).ToList();
        Assert.Equal(4, rows.Count);
        Assert.Contains(rows, row => (string)row["ColumnName"] == "customer" && (int)row["Row"] == 2 && (string)row["Value"] == "Bo, Jr.");
        var outputXlsx = Path.Combine(work, "output.xlsx");
        TabularExport.WriteXlsx(vm.BuildOutputDataTable(), outputXlsx, "OutputData");
        using var workbook = new XLWorkbook(outputXlsx);
        Assert.Contains(workbook.Worksheet("OutputData").RowsUsed(), row => row.Cells().Any(cell => cell.GetString() == "Bo, Jr."));
    }

    [Fact]
    public void Buttons_and_texts_hear_when_the_selection_or_the_output_columns_change()
    {
        var vm = new MainViewModel();
        var heard = new List<string>();
        vm.PropertyChanged += (_, e) => heard.Add(e.PropertyName!);
        vm.RunSampleQueryCommand.CanExecuteChanged += (_, _) => heard.Add("RunSampleQuery");
        vm.ShowAllOutputColumnsCommand.CanExecuteChanged += (_, _) => heard.Add("ShowAll");

        vm.SelectedNode = AddSource(vm, "shop", DataSourceType.FileSystem, "folder:/nowhere");
        Assert.Subset(heard.ToHashSet(), new HashSet<string> { "DatasourcePreview", "LastConnectionSuccessText", "LocalEndpointRefreshScopeStatusText" });
        heard.Clear();
        vm.SelectedTable = new TableInfo { Name = "orders.csv" };
        Assert.False(vm.ShowAllOutputColumnsCommand.CanExecute(null));
        // Each column hidden by its check box (Hide all does the same; its command passes a WPF message box on failure).
        foreach (var column in vm.OutputDataColumns)
            column.IsVisible = false;

        Assert.True(vm.ShowAllOutputColumnsCommand.CanExecute(null));
        Assert.Subset(heard.ToHashSet(), new HashSet<string> { "RunSampleQuery", "ShowAll" });
    }

    [Theory]
    [InlineData("workspace.json")]
    [InlineData("workspace.xml")]
    public void A_saved_workspace_reopens_with_its_tree_targets_and_history(string fileName)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("dse-workspace").FullName, fileName);
        var name = "orders-" + Guid.NewGuid().ToString("N");
        var vm = new MainViewModel();
        AddSource(vm, name, DataSourceType.PostgreSql, "Host=db1;Database=orders").Model.Properties["Owner"] = "sales";
        vm.OutputTargets.Add(new OutputTargetDefinition { Name = "Warehouse", Objects = { new OutputTargetObjectDefinition { Name = "Orders", ObjectType = "Table", Mappings = { new OutputTargetFieldMapping { DataSourceName = name, SourceFieldOrDocument = "id", TargetField = "order_id" } } } } });
        vm.TargetHistory.Add(name);
        Assert.True(vm.SaveWorkspaceTo(path));

        var reopened = new MainViewModel();
        Assert.True(reopened.LoadWorkspaceFrom(path));
        var source = Assert.Single(reopened.RootNodes, node => node.DisplayName == name);
        Assert.Equal(("Host=db1;Database=orders", DataSourceType.PostgreSql, "sales"), (source.ConnectionString, source.Type, source.Model.Properties["owner"]));
        Assert.Equal("order_id", Assert.Single(reopened.OutputTargets).Objects[0].Mappings[0].TargetField);
        Assert.Contains(name, reopened.TargetHistory);
        Assert.Equal((path, false), (reopened.CurrentWorkspacePath, reopened.HasUnsavedWorkspaceChanges));
        // Saved in turn under two more names, the three workspaces lead the recent list, newest first.
        var (second, third) = (path + ".2" + Path.GetExtension(path), path + ".3" + Path.GetExtension(path));
        Assert.True(reopened.SaveWorkspaceTo(second) && reopened.SaveWorkspaceTo(third));
        Assert.Equal([third, second, path], reopened.RecentWorkspaces.Take(3).Select(item => item.FullPath));
    }
}
