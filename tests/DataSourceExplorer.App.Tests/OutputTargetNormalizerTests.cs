using System.Collections.ObjectModel;
using AppUpdates;
using Localization;

namespace DataSourceExplorer.App.Tests;

public class OutputTargetNormalizerTests
{
    [Fact]
    public void A_normalized_copy_gets_defaults_drops_null_entries_and_resolves_object_types()
    {
        var source = new OutputTargetDefinition
        {
            Name = " ",
            TargetSystem = ResourceStrings.Ed(),
            Objects = new ObservableCollection<OutputTargetObjectDefinition>
            {
                null!,
                new() { Name = "", ObjectType = ResourceStrings.cc().ToUpperInvariant(), Mappings = new ObservableCollection<OutputTargetFieldMapping> { null!, new() } },
                new() { Name = "Orders", ObjectType = "no such type" }
            },
            Relationships = new ObservableCollection<OutputTargetRelationshipDefinition> { null!, new() { FromObject = "Orders" } }
        };

        var normalized = OutputTargetNormalizer.NormalizeTarget(source);

        Assert.Equal("New Target", normalized.Name);
        Assert.False(string.IsNullOrWhiteSpace(normalized.Id));
        Assert.Equal([("NewObject", ResourceStrings.cc(), 1), ("Orders", ResourceStrings.CP(), 0)],
            normalized.Objects.Select(o => (o.Name, o.ObjectType, o.Mappings.Count)));
        var relationship = Assert.Single(normalized.Relationships);
        Assert.NotSame(source.Relationships[1], relationship);
        Assert.Equal("Warehouse", OutputTargetNormalizer.NormalizeTarget(new OutputTargetDefinition { TargetSystem = "" }).TargetSystem);
    }
}
