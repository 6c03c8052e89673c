using Mode = DataSourceExplorer.OutputTargetComposerViewModel.DuplicateHandlingMode;

namespace DataSourceExplorer.App.Tests;

/// <summary>The composer's duplicate handling and validation over data-catalog fields.</summary>
public class OutputTargetComposerTests
{
    private static MainViewModel.DataCatalogEntry Field(string name, string source = "shop") => new()
    {
        DataSourceType = nameof(DataSourceType.FileSystem), DataSourceName = source, TableOrDocument = "orders", SelectedFieldOrDocument = name, FieldName = name,
        DataType = "TEXT", Key = new MainViewModel.TableKey(DataSourceType.FileSystem, source, "TABLE", string.Empty, "orders")
    };

    [Fact]
    public void Duplicate_fields_are_skipped_renamed_or_replaced_and_a_clash_blocks_saving()
    {
        var composer = new OutputTargetComposerViewModel([Field("customer"), Field("total")], []);
        var target = Assert.Single(composer.Targets);
        var orders = composer.SelectedTargetObject!;
        var customer = composer.AvailableFields.Where(field => field.FieldOrDocument == "customer").ToList();

        Assert.Equal(2, composer.AddMappings(composer.AvailableFields, orders, Mode.Skip));
        Assert.Equal(0, composer.AddMappings(customer, orders, Mode.Skip));
        Assert.Equal(1, composer.AddMappings(customer, orders, Mode.Rename));
        Assert.Equal(["customer", "customer_2", "total"], orders.Mappings.Select(mapping => mapping.TargetField).Order());
        Assert.Equal(1, composer.AddMappings(customer, orders, Mode.Replace));
        Assert.Equal(["customer", "total"], orders.Mappings.Select(mapping => mapping.TargetField).Order());
        Assert.True(composer.CanSave, string.Join("; ", composer.ValidationIssues));

        orders.Mappings.Single(mapping => mapping.TargetField == "total").TargetField = "customer";
        composer.RefreshValidation();
        Assert.False(composer.CanSave);
        Assert.Contains(composer.ValidationIssues, issue => issue.Contains("\"customer\" more than once"));

        composer.RemoveSelectedObject();
        composer.RefreshValidation();
        Assert.Contains(composer.ValidationIssues, issue => issue.Contains("has no objects"));
        Assert.Equal(target.Name, composer.GetOutputTargetsSnapshot().Single().Name);

        // Going back to the target left without objects leaves no object of the other target selected.
        composer.AddTarget();
        composer.SelectedTarget = target;
        Assert.Null(composer.SelectedTargetObject);

        // The same table and field from two data sources map into one object once the second's target field is renamed.
        var twoSources = new OutputTargetComposerViewModel([Field("id"), Field("id", "west")], []);
        var merged = twoSources.SelectedTargetObject!;
        Assert.Equal(2, twoSources.AddMappings(twoSources.AvailableFields, merged, Mode.Skip));
        merged.Mappings[1].TargetField = "west_id";
        twoSources.RefreshValidation();
        Assert.True(twoSources.CanSave, string.Join("; ", twoSources.ValidationIssues));
    }
}
