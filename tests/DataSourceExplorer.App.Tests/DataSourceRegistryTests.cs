/*
 * Checks how presets are looked up by name and alias and what each one gives for data source type,
 * badge, writer technology and allowed object types. Unknown names fall back to no preset, the
 * Generic type and the Gateway technology.
 */
using AppUpdates;
using Localization;

namespace DataSourceExplorer.App.Tests;

/// <summary>
/// The registry's names are hidden strings, so presets are addressed through the same accessors
/// the registry uses.
/// </summary>
public class DataSourceRegistryTests
{
    [Fact]
    public void Presets_are_found_by_name_or_alias_ignoring_case_and_punctuation()
    {
        var restApi = DataSourceRegistry.FindPreset(ResourceStrings.Ed());
        Assert.Equal(DataSourceType.RestApi, restApi.DataSourceType);
        // A leading blank, upper case and a trailing hyphen still find the very same instance.
        Assert.Same(restApi, DataSourceRegistry.FindPreset(" " + ResourceStrings.Ed().ToUpperInvariant() + "-"));
        // The alias reaches the same preset as the name.
        Assert.Same(restApi, DataSourceRegistry.FindPreset(ResourceStrings.fv()));
        Assert.Null(DataSourceRegistry.FindPreset("no such system"));
        Assert.Equal(DataSourceType.Generic, DataSourceRegistry.GetDataSourceType("no such system"));
        // For "  my-db 2" the test expects MY: leading blanks are dropped and the result is upper
        // case.
        Assert.Equal("MY", DataSourceRegistry.GetBadge("  my-db 2"));
    }

    [Fact]
    public void Object_types_and_writer_technology_follow_the_preset()
    {
        Assert.Equal(DestinationWriterTechnology.Native, DataSourceRegistry.GetProfile(ResourceStrings.eD()).Technology);
        Assert.Equal(DestinationWriterTechnology.Odbc, DataSourceRegistry.GetProfile(ResourceStrings.eL()).Technology);
        Assert.Equal(DestinationWriterTechnology.Gateway, DataSourceRegistry.GetProfile("no such system").Technology);

        // Relational targets are limited to tables; the REST preset keeps its second type.
        Assert.Equal([ResourceStrings.CP()], DataSourceRegistry.GetAllowedObjectTypes(ResourceStrings.eL()));
        // This alias belongs to the same preset as the name used in the first test, so it sees
        // both object types.
        Assert.Equal([ResourceStrings.CP(), ResourceStrings.cc()], DataSourceRegistry.GetAllowedObjectTypes(ResourceStrings.fv()));
        // An object type given in upper case is still supported.
        Assert.True(DataSourceRegistry.SupportsObjectType(ResourceStrings.Ed(), ResourceStrings.cc().ToUpperInvariant()));
    }
}
