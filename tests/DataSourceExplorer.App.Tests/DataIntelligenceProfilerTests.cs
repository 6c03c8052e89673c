/*
 * Runs the AI advisor's profiler over small trees of sources and checks the counts, connectors,
 * overlaps, proposed architecture and migration steps it reports. Folder builds a temporary
 * directory of one-line CSV files and wraps it as a file-system source whose connection string
 * starts with folder:, so fields are read through the file connector. The second test instead
 * passes a source with no connection string whose column nodes are already loaded.
 */
using DataSourceExplorer.AI;
using DataSourceExplorer.Services;

namespace DataSourceExplorer.App.Tests;

/// <summary>The AI advisor's own analysis, which needs no AI provider, over two folders of CSV files.</summary>
public class DataIntelligenceProfilerTests
{
    /// <summary>
    /// Each file holds only its header line, so an object's fields are exactly that header's
    /// comma-separated names; the view model gets no parent.
    /// </summary>
    private static DataSourceNodeViewModel Folder(string name, params (string File, string Header)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("dse-ai").FullName;
        foreach (var (file, header) in files) File.WriteAllText(Path.Combine(folder, file), header + "\n");
        return new DataSourceNodeViewModel(new DataSourceNode { DisplayName = name, Type = DataSourceType.FileSystem, ConnectionString = "folder:" + folder }, null);
    }

    [Fact]
    public async Task Sources_are_profiled_through_their_connectors_and_overlapping_objects_found()
    {
        var crm = Folder("CRM", ("customers.csv", "id,name,email"), ("orders.csv", "order_id,customer_id,total"));
        var shop = Folder("Shop", ("customer.csv", "id,name,phone"));
        shop.Model.Kind = "Instance"; // a discovered node with a connection string counts as a source, as in the tree
        var progress = new List<int>();

        // The null entry is passed on purpose, and the counts below show it adds no source.
        var result = await new DataIntelligenceProfiler(new ConnectorRegistry())
            .AnalyzeAsync([crm, shop, null], new Progress<int>(progress.Add).AsAiProgress());

        // Two sources holding 2 and 1 files of 3 columns each give 2 sources, 3 objects and 3 × 3
        // = 9 fields.
        Assert.Equal((2, 3, 9), (result.SourceCount, result.ObjectCount, result.FieldCount));
        Assert.Equal("File System (recursive object browser)", result.Sources[0].ConnectorName);
        var overlap = Assert.Single(result.Overlaps);
        // customers.csv and customer.csv share id and name and differ only in email against phone;
        // orders.csv pairs with neither.
        Assert.Equal(("CRM", "customers.csv", "Shop", "customer.csv"), (overlap.SourceA, overlap.ObjectA, overlap.SourceB, overlap.ObjectB));
        Assert.InRange(overlap.Score, 0.54, 1);
        Assert.Equal("Lakehouse", result.Architecture.LogicalModel);
        Assert.Equal([1, 2], result.Architecture.Destinations.Select(d => d.Rank));
        Assert.Contains(result.MigrationSteps, s => s.StartsWith("Resolve 1 highest-confidence overlap"));
    }

    [Fact]
    public async Task A_source_with_no_connection_is_profiled_with_the_flags_its_loaded_columns_carry()
    {
        // Column nodes as the main window writes them when a table's columns load: Nullable, PK and FK as Yes or No.
        DataSourceNode Column(string name, string nullable, string pk, string fk) => new()
            { DisplayName = name, Type = DataSourceType.PostgreSql, Kind = "Column", Properties = { ["DataType"] = "int", ["Nullable"] = nullable, ["PK"] = pk, ["FK"] = fk } };
        // The columns sit in a group under the table, and the source has no connection string, so
        // their flags can come only from these properties.
        var columns = new DataSourceNode { DisplayName = "Columns", Type = DataSourceType.PostgreSql, Kind = "ColumnGroup", Children = { Column("id", "No", "Yes", "No"), Column("customer_id", "Yes", "No", "Yes") } };
        var orders = new DataSourceNode { DisplayName = "orders", Type = DataSourceType.PostgreSql, Kind = NodeKinds.Table, Children = { columns } };
        var sales = new DataSourceNodeViewModel(new DataSourceNode { DisplayName = "Sales", Type = DataSourceType.PostgreSql, Children = { orders } }, null);

        var result = await new DataIntelligenceProfiler(new ConnectorRegistry()).AnalyzeAsync([sales]);

        var fields = Assert.Single(Assert.Single(result.Sources).Objects).Fields;
        // Yes maps to true and No to false: id is a non-nullable primary key, customer_id a
        // nullable foreign key.
        Assert.Equal([(false, true, false), (true, false, true)], fields.Select(f => (f.IsNullable, f.IsPrimaryKey, f.IsForeignKey)));
    }
}

/// <summary>
/// Lets a plain percent reporter stand in for the profiler's AiProgress reporter, forwarding only
/// Percent.
/// </summary>
internal static class ProgressExtensions
{
    public static IProgress<AiProgress> AsAiProgress(this IProgress<int> percent) => new Progress<AiProgress>(p => percent.Report(p.Percent));
}
